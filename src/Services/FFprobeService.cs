/*
 * Runs ffprobe on a video and returns its format and stream metadata as JSON, together with the
 * probe's stderr. Each analysis first runs a quick probe with small limits, and runs a deeper one
 * only when the quick output has neither a non-empty streams array nor a format object. Calls
 * whose token cannot be cancelled share one stored task per full path, and that result stays owned
 * by the cache until RemoveFromCache or ClearCache disposes it. Calls with a cancellable token
 * probe afresh, and the caller owns the result.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PSTCompress.Services;

public sealed class FFprobeService
{
    private readonly string _ffprobe;
    /// <summary>
    /// Keys are full paths compared ignoring case, so different spellings of one Windows path share
    /// an entry. The value is the task rather than its result, so callers that arrive while a probe
    /// runs await that same probe. A task that faults stays stored and gives the same exception
    /// until it is removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<FFprobeResult>> _analysisCache = new(StringComparer.OrdinalIgnoreCase);

    public FFprobeService(string ffmpegFolder)
    {
        _ffprobe = System.IO.Path.Combine(ffmpegFolder, "ffprobe.exe");

        // The path is checked once here, so a missing ffprobe.exe fails construction rather than
        // each probe.
        if (!System.IO.File.Exists(_ffprobe))
        {
            throw new System.IO.FileNotFoundException("ffprobe.exe was not found.", _ffprobe);
        }
    }

    public async Task<double?> GetDurationSecondsAsync(
        string file,
        CancellationToken cancellationToken = default)
    {
        // Any failure other than cancellation, such as a missing file or a process that cannot
        // start, ends in null rather than an exception.
        try
        {
            FFprobeResult result = await AnalyzeWithDiagnosticsAsync(file, cancellationToken).ConfigureAwait(false);
            // A result probed for a cancellable call is not cached, so it is released here.
            using FFprobeResult? uncached = cancellationToken.CanBeCanceled ? result : null;

            if (result.Json.RootElement.TryGetProperty("format", out JsonElement format) &&
                format.TryGetProperty("duration", out JsonElement durationElement))
            {
                // ffprobe prints the duration as a JSON string such as "12.480000". The other
                // branch also accepts a bare number.
                string? durationText = durationElement.ValueKind == JsonValueKind.String
                    ? durationElement.GetString()
                    : durationElement.ToString();

                // Invariant culture keeps the dot as the decimal separator whatever the machine's
                // locale. A value like "N/A" fails to parse and gives null.
                if (double.TryParse(durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                {
                    return seconds;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        return null;
    }

    public async Task<JsonDocument> AnalyzeAsync(
        string file,
        CancellationToken cancellationToken = default)
    {
        FFprobeResult result = await AnalyzeWithDiagnosticsAsync(file, cancellationToken).ConfigureAwait(false);
        using FFprobeResult? uncached = cancellationToken.CanBeCanceled ? result : null;
        // Returns a separate document so the caller can dispose it without disposing the cached
        // copy, or the uncached result once copied.
        return JsonDocument.Parse(result.Json.RootElement.GetRawText());
    }

    /// <summary>
    /// With a token that cannot be cancelled this returns the cached instance, which callers must
    /// not dispose. With a cancellable token the caller must dispose the result.
    /// </summary>
    public Task<FFprobeResult> AnalyzeWithDiagnosticsAsync(
        string file,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(file))
        {
            throw new ArgumentException("A video path is required.", nameof(file));
        }

        // Normalising to a full path lets relative and absolute spellings of one file reach the
        // same cache entry.
        string fullPath = System.IO.Path.GetFullPath(file);

        if (!System.IO.File.Exists(fullPath))
        {
            throw new System.IO.FileNotFoundException("The selected video file was not found.", fullPath);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The cached probe runs with CancellationToken.None, so no single caller can cancel work
        // that other callers share.
        if (!cancellationToken.CanBeCanceled)
        {
            return _analysisCache.GetOrAdd(fullPath, path => AnalyzeInternalAsync(path, CancellationToken.None));
        }

        return AnalyzeInternalAsync(fullPath, cancellationToken);
    }

    private async Task<FFprobeResult> AnalyzeInternalAsync(
        string file,
        CancellationToken cancellationToken)
    {
        FFprobeResult fastResult = await RunProbeAsync(file, fastProbe: true, cancellationToken).ConfigureAwait(false);

        if (HasUsefulMetadata(fastResult.Json))
        {
            return fastResult;
        }

        // The empty quick result is released before the deeper probe replaces it.
        fastResult.Dispose();

        return await RunProbeAsync(file, fastProbe: false, cancellationToken).ConfigureAwait(false);
    }

    private async Task<FFprobeResult> RunProbeAsync(
        string file,
        bool fastProbe,
        CancellationToken cancellationToken)
    {
        // -probesize is in bytes and -analyzeduration in microseconds. The quick pass therefore
        // reads about 5 MB or 1 s of media, and the deep pass about 50 MB or 10 s.
        string probeArguments = fastProbe
            ? "-probesize 5M -analyzeduration 1M "
            : "-probesize 50M -analyzeduration 10M ";

        var psi = new ProcessStartInfo
        {
            FileName = _ffprobe,
            Arguments =
                "-hide_banner -v error " +
                probeArguments +
                "-fflags +ignidx+genpts " +
                "-print_format json " +
                "-show_format -show_streams " +
                $"\"{file}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using Process process = Process.Start(psi) ??
                                throw new InvalidOperationException("Unable to start ffprobe.");

        // A cancel kills ffprobe and anything it started, so the pending reads and the wait below
        // finish.
        CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        });

        try
        {
            // Both pipes are read at the same time. Reading one to its end first could leave
            // ffprobe blocked on the other's full buffer.
            Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();

            await Task.WhenAll(stdoutTask, stderrTask, process.WaitForExitAsync(cancellationToken)).ConfigureAwait(false);

            // This covers a cancel that arrives after all three tasks have already finished.
            cancellationToken.ThrowIfCancellationRequested();

            string stdout = await stdoutTask.ConfigureAwait(false);
            string? stderr = await stderrTask.ConfigureAwait(false);
            // Empty or malformed output still gives a result holding an empty object. The quick
            // pass treats that as not useful and probes again.
            JsonDocument json = ParseJsonSafely(stdout);

            return new FFprobeResult
            {
                Json = json,
                StdErr = stderr ?? string.Empty,
                IsFastProbe = fastProbe
            };
        }
        finally
        {
            cancellationRegistration.Dispose();
        }
    }

    private static bool HasUsefulMetadata(JsonDocument document)
    {
        JsonElement root = document.RootElement;
        bool hasStreams = root.TryGetProperty("streams", out JsonElement streams) &&
                           streams.ValueKind == JsonValueKind.Array &&
                           streams.GetArrayLength() > 0;
        bool hasFormat = root.TryGetProperty("format", out JsonElement format) &&
                          format.ValueKind == JsonValueKind.Object;

        return hasStreams || hasFormat;
    }

    private static JsonDocument ParseJsonSafely(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return JsonDocument.Parse("{}");
        }

        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{}");
        }
    }

    public void ClearCache()
    {
        // Only results that already exist are disposed. Tasks still running are dropped from the
        // map, and their results are left to whoever awaits them.
        foreach (Task<FFprobeResult> task in _analysisCache.Values)
        {
            if (task.IsCompletedSuccessfully)
            {
                task.Result.Dispose();
            }
        }

        _analysisCache.Clear();
    }

    public void RemoveFromCache(string file)
    {
        // The path is normalised the same way as on insertion, so the key matches.
        string fullPath = System.IO.Path.GetFullPath(file);

        if (_analysisCache.TryRemove(fullPath, out Task<FFprobeResult>? task) &&
            task.IsCompletedSuccessfully)
        {
            task.Result.Dispose();
        }
    }
}
