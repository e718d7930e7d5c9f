namespace LanviVan.Core;

// Pendiente (issue 7).
public sealed class BlockPageServer
{
    public event Action<string, bool>? Blocked;
    public bool Running { get; private set; }
    public void Start(CancellationToken ct) { }
    public void Stop() { }
}
