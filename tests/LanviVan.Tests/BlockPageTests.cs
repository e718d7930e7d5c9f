using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVan.Tests;

public class BlockPageTests
{
    // Abre una conexión TLS con ese nombre (SNI); la página la corta tras leer el ClientHello.
    private static async Task Tls(IPAddress address, string host)
    {
        using var tcp = new TcpClient(address.AddressFamily);
        await tcp.ConnectAsync(address, 443);
        using var ssl = new SslStream(tcp.GetStream());
        // Any exception passes because the handshake is never meant to complete; the ten-second
        // limit keeps a stalled handshake from hanging the test.
        await Assert.ThrowsAnyAsync<Exception>(() => ssl.AuthenticateAsClientAsync(host).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private static async Task<HttpResponseMessage> Get(string host)
    {
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.2/");
        req.Headers.Host = host;
        return await http.SendAsync(req);
    }

    [Fact]
    public async Task Agent_HttpAndTlsVisits_ShowPageAndReachBlockedList()
    {
        using var agent = new AgentFactory(s => s.WebProtection = true);
        // Both domains start blocked; bueno.example is allowed later to show that allowing a
        // domain takes it out of the hosts file.
        File.WriteAllLines(Path.Combine(agent.Paths.Lists, "web-malware.txt"), ["malo.example", "bueno.example"]);
        var api = agent.Api();
        var page = agent.Services.GetRequiredService<BlockPageServer>();
        Assert.True(await TestEnv.WaitUntil(() => page.Running));
        var seen = new List<(string, bool)>();
        // The handler may run on server threads, so the list is locked on both add and read.
        page.Blocked += (d, https) => { lock (seen) seen.Add((d, https)); };

        // This name is not in the list and comes mixed-case with a port; the checks below show it
        // reported lower-cased and without the port.
        var res = await Get("Malo-Prueba.example.com:8080");
        Assert.True(res.Headers.Contains("X-Technical-Antivirus"));
        Assert.Contains("malo-prueba.example.com", await res.Content.ReadAsStringAsync());
        // This visit goes over IPv6 loopback, so the page must also listen there on 443.
        await Tls(IPAddress.IPv6Loopback, "otro-malo.example.net");

        Assert.True(await TestEnv.WaitUntil(() => { lock (seen) return seen.Count == 2; }));
        // The HTTP visit is reported with false and the TLS visit with true, in that order.
        Assert.Equal([("malo-prueba.example.com", false), ("otro-malo.example.net", true)], seen);
        var blocked = await api.GetStringAsync("/api/web/blocked");
        Assert.Contains("malo-prueba.example.com", blocked);
        Assert.Contains("otro-malo.example.net", blocked);

        // Un dominio permitido con la protección ya activa sale del hosts en la siguiente revisión (cada minuto).
        Assert.True(await TestEnv.WaitUntil(() => File.ReadAllText(agent.HostsPath).Contains("127.0.0.2 bueno.example"), 60));
        agent.Services.GetRequiredService<SettingsStore>().Update(s => s.WebAllowedDomains = ["bueno.example"]);
        // The 75-second limit exceeds the one-minute revision so at least one revision runs after
        // the update, while malo.example must remain.
        Assert.True(await TestEnv.WaitUntil(() => !File.ReadAllText(agent.HostsPath).Contains("bueno.example"), 75));
        Assert.Contains("127.0.0.2 malo.example", File.ReadAllText(agent.HostsPath));
    }

    [Fact]
    public async Task VisitsWithoutSiteName_GetPageButRaiseNothing()
    {
        // Built directly with a null logger and no agent, so only the page is exercised; Stop in
        // finally releases its ports for other tests.
        var page = new BlockPageServer(NullLogger<BlockPageServer>.Instance);
        var raised = 0;
        page.Blocked += (_, _) => raised++;
        page.Start(CancellationToken.None);
        try
        {
            // A bare IP as Host carries no site name, so the page is still served but Blocked
            // stays silent.
            var res = await Get("127.0.0.2");
            Assert.True(res.Headers.Contains("X-Technical-Antivirus"));
            await Tls(IPAddress.Parse("127.0.0.2"), "127.0.0.2");   // sin SNI: .NET no lo envía para una IP
            Assert.Equal(0, raised);
        }
        finally { page.Stop(); }
    }

    [Fact]
    public async Task PortTaken_NotRunning_StopThenStartFreesAndRetakesPorts()
    {
        var page = new BlockPageServer(NullLogger<BlockPageServer>.Instance);
        var other = TcpListener.Create(80);   // otro programa en el puerto 80 (IPv4 e IPv6)
        other.Start();
        // Start must not throw when port 80 is taken; it leaves Running false instead.
        try { page.Start(CancellationToken.None); Assert.False(page.Running); }
        finally { other.Stop(); page.Stop(); }

        using var cts = new CancellationTokenSource();
        // The same instance starts again once the other listener is gone, so a failed start leaves
        // it restartable.
        page.Start(cts.Token);
        Assert.True(page.Running);
        cts.Cancel();   // el agente se detiene: se sueltan los puertos
        // Running is false right after Cancel without calling Stop, so cancelling the start token
        // is enough to shut the server down.
        Assert.False(page.Running);
        using var tcp = new TcpClient();
        // A refused connection proves the listener is really closed, not just flagged as stopped.
        await Assert.ThrowsAsync<SocketException>(() => tcp.ConnectAsync("127.0.0.2", 80));
    }
}
