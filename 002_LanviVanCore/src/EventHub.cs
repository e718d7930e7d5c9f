using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace LanviVan.Core;

/// <summary>
/// Reparte los eventos del agente a quien escucha /api/stream. Cada suscriptor tiene su propia
/// cola acotada: un cliente lento pierde sus eventos más viejos y nunca frena a quien publica.
/// </summary>
public sealed class EventHub
{
    private const int QueueSize = 256;
    private readonly List<Channel<AgentEvent>> _subscribers = [];

    public void Publish(AgentEvent ev)
    {
        lock (_subscribers)
            foreach (var s in _subscribers) s.Writer.TryWrite(ev);
    }

    /// <summary>Eventos publicados desde ahora hasta que se cancela <paramref name="ct"/>.</summary>
    public async IAsyncEnumerable<AgentEvent> Subscribe([EnumeratorCancellation] CancellationToken ct)
    {
        var queue = Channel.CreateBounded<AgentEvent>(new BoundedChannelOptions(QueueSize)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        lock (_subscribers) _subscribers.Add(queue);
        try
        {
            while (await queue.Reader.WaitToReadAsync(ct))
                while (queue.Reader.TryRead(out var ev)) yield return ev;
        }
        finally
        {
            lock (_subscribers) _subscribers.Remove(queue);
        }
    }
}
