namespace LanviVan.Core;

// Pendiente (issue 4).
public sealed class RecentRescanner(FileScanner scanner, HistoryStore history)
{
    public void Request(CancellationToken ct) { }
}
