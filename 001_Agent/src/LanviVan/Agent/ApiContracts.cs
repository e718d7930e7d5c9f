/*
 * Record types carrying the data of scan, file-path and restore requests.
 */
using LanviVan.Core;

namespace LanviVan.Agent;

public sealed record ScanRequest(ScanSource Kind, List<string> Paths);
public sealed record FileRequest(string Path);
public sealed record RestoreRequest(bool Allow);
public sealed record RestoreVersionRequest(long VersionId);
