/*
 * Checks the agent's HTTP API through the AgentFactory host: who may call /api/status, the
 * server-sent event stream at /api/stream, and how EventHub treats a subscriber that falls behind.
 * The first two tests go through HttpClient against the hosted agent; the third drives EventHub
 * directly through its async enumerator.
 */
using System.Net;
using System.Text;
using LanviVan.Core;

namespace LanviVan.Tests;

public class ApiTests
{
    [Fact]
    public async Task AccessControl_TokenAndHostAreChecked_OptionsPasses()
    {
        using var agent = new AgentFactory();
        var anon = agent.CreateClient();
        // A client without the token is refused both when no token is sent and when a wrong one is
        // given in the query string.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/status?token=mal")).StatusCode);

        var api = agent.Api();
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/status")).StatusCode);
        // The anonymous client succeeds once the real token is in the query string, so the query
        // parameter is an accepted alternative to however Api() sends it.
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/api/status?token=" + agent.Token)).StatusCode);

        using var evil = new HttpRequestMessage(HttpMethod.Get, "/api/status");
        // Even an authorized client gets 421 when the Host header names another site, so a valid
        // token alone does not pass.
        evil.Headers.Host = "evil.example";
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await api.SendAsync(evil)).StatusCode);

        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/status");
        // An OPTIONS preflight carries no token, so the only requirement is that it is not
        // answered as unauthorized.
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await anon.SendAsync(preflight)).StatusCode);
    }

    [Fact]
    public async Task Stream_SendsConnectedThenPublishedEvents()
    {
        using var agent = new AgentFactory();
        var anon = agent.CreateClient();
        // ResponseHeadersRead returns once headers arrive, so the endless stream can be read line
        // by line instead of being buffered to its end.
        using var res = await anon.GetAsync("/api/stream?token=" + agent.Token, HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", res.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync());
        Assert.Equal(": conectado", await reader.ReadLineAsync());

        var hub = (EventHub)agent.Services.GetService(typeof(EventHub))!;
        hub.Publish(new AgentEvent("prueba", "hola"));
        string? line;
        // Lines before the data line are skipped; the ten-second wait turns a missing event into a
        // failure instead of a hang.
        do line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        while (line is not null && !line.StartsWith("data:"));
        Assert.Contains("\"type\":\"prueba\"", line);
        Assert.Contains("\"message\":\"hola\"", line);
    }

    [Fact]
    public async Task EventHub_SlowSubscriberLosesOldestAndPublisherNeverBlocks()
    {
        var hub = new EventHub();
        using var cts = new CancellationTokenSource();
        var e = hub.Subscribe(cts.Token).GetAsyncEnumerator();
        var first = e.MoveNextAsync();        // se suscribe y espera
        hub.Publish(new AgentEvent("t", "0"));
        Assert.True(await first);
        // Publishing a thousand events with nobody reading must return; the test would stall here
        // if Publish waited for room.
        for (var i = 1; i <= 1000; i++) hub.Publish(new AgentEvent("t", i.ToString()));
        Assert.True(await e.MoveNextAsync());
        Assert.NotEqual("1", e.Current.Message);   // los más viejos se perdieron
        cts.Cancel();
        // After cancelling, draining the enumerator must end in an OperationCanceledException
        // rather than a normal end of stream.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => { while (await e.MoveNextAsync()) { } });
    }
}
