using System;
using System.Text.Json;

namespace PSTCompress.Services;

/// <summary>
/// Owns its JsonDocument so it can be disposed eagerly, releasing the buffer.
/// </summary>
public sealed class FFprobeResult : IDisposable
{
    /// <summary>
    /// Defaults to an empty object so Dispose always has a document to release.
    /// </summary>
    public JsonDocument Json { get; init; } = JsonDocument.Parse("{}");
    public string StdErr { get; init; } = string.Empty;
    public bool IsFastProbe { get; init; }

    public void Dispose() => Json.Dispose();
}
