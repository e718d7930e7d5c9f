namespace LanviVan.Core;

public sealed record EngineStatus(bool Online, string Version, DateTimeOffset? SignatureDate);

public sealed class EngineManager
{
    public event Action? SignaturesChanged;
    public string EngineDir => "";
    public EngineStatus Status() => new(false, "", null);
    public Task RunAsync(CancellationToken ct) => Task.CompletedTask;
    public Task<string> UpdateAsync(bool manual, CancellationToken ct) => Task.FromResult("");
    public void Stop() { }
}
