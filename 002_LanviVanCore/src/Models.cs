/*
 * Immutable records carry scan outcomes, logged detections, scan job summaries, quarantined files
 * and agent events through the core. Detection, ScanJobRecord and QuarantineItem pin each property
 * to a snake_case JSON name, so their JSON differs from the C# names; FileScanResult and
 * AgentEvent use default names.
 */
using System;
using System.Text.Json.Serialization;

namespace LanviVan.Core;

/// <summary>
/// QuarantineId defaults to null when a caller omits it.
/// </summary>
public sealed record FileScanResult(
    string Path,
    ScanVerdict Verdict,
    string? Signature,
    string? Error,
    long Size,
    ScanSource Source,
    DateTimeOffset Time,
    string? QuarantineId = null);

public sealed record Detection(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("signature")] string? Signature,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("action")] string? Action,
    [property: JsonPropertyName("source")] ScanSource Source,
    [property: JsonPropertyName("quarantine_id")] string? QuarantineId);

/// <summary>
/// Unlike Started, Finished is nullable, so a record can be built without an end time.
/// </summary>
public sealed record ScanJobRecord(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kind")] ScanSource Kind,
    [property: JsonPropertyName("started")] DateTimeOffset Started,
    [property: JsonPropertyName("finished")] DateTimeOffset? Finished,
    [property: JsonPropertyName("files_scanned")] long FilesScanned,
    [property: JsonPropertyName("threats")] long Threats,
    [property: JsonPropertyName("errors")] long Errors,
    [property: JsonPropertyName("status")] string? Status);

public sealed record QuarantineItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("original_path")] string? OriginalPath,
    [property: JsonPropertyName("signature")] string? Signature,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("time")] DateTimeOffset Time);

public sealed record AgentEvent(string Type, string Message, object? Data = null)
{
    /// <summary>
    /// Time is taken from the local clock, with its offset, when the event is constructed. Being
    /// init-only, it can be replaced in an object initializer, and record equality still compares
    /// it.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;
}
