/*
 * Runs ffmpeg once over the input and writes repaired plus the input's extension into a new
 * working folder, choosing stream copy or re-encoding from the health label. The arguments are
 * built in a fixed order: global flags, error-tolerant input options, input, optional maps,
 * codecs, deep error limit, demo limit and output. Progress comes from ffmpeg's -progress lines on
 * stdout as a share of the known or probed duration. A result counts only if ffmpeg exits with 0
 * and ffprobe finds a positive duration in a non-empty file. Otherwise, and on any error, the
 * folder is deleted and null is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PSTCompress.loggers;

namespace PSTCompress.Services;

/// <summary>
/// Repairs a video with ffmpeg into a new working folder. "Major Corrupt" gets the deep repair
/// (decode through the damage and re-encode); any other health gets the standard repair (stream
/// copy with regenerated timestamps). Every failure returns null.
/// </summary>
public class VideoRepairService
{
    /// <summary>
    /// Demo runs stop after this many seconds of output, and progress is then measured against it.
    /// </summary>
    private const int DemoSeconds = 30;

    // Containers that take H.264/AAC. Any other extension is re-encoded with its muxer's default
    // encoders, which always suit it.
    private static readonly HashSet<string> H264Containers = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".3gp", ".3g2", ".f4v", ".flv",
        ".ts", ".tp", ".m2ts", ".m2t", ".mts"
    };

    private readonly string _ffmpeg;
    private readonly FFprobeService _ffprobe;

    public VideoRepairService(string ffmpegFolder)
    {
        _ffmpeg = Path.Combine(ffmpegFolder, "ffmpeg.exe");
        // ffmpeg is required here, unlike untrunc in the reference repair, so a missing exe fails
        // construction at once.
        if (!File.Exists(_ffmpeg))
            throw new FileNotFoundException("ffmpeg.exe not found.", _ffmpeg);

        _ffprobe = new FFprobeService(ffmpegFolder);
    }

    public async Task<string?> RepairAsync(
        string inputFile,
        string health,
        double? durationSeconds,
        IProgress<int> progress,
        CancellationToken cancellationToken,
        bool isDemo)
    {
        // Only an exact match, ignoring case, selects deep repair; null or any other label gives
        // the standard stream copy.
        bool deep = string.Equals(health, "Major Corrupt", StringComparison.OrdinalIgnoreCase);
        string extension = Path.GetExtension(inputFile);
        // A file without an extension gets .mp4, so deep repair of it encodes H.264/AAC into
        // repaired.mp4.
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".mp4";

        string folder = WorkingFolder.Create();
        string output = Path.Combine(folder, "repaired" + extension);
        Process? process = null;

        try
        {
            // A duration from the caller wins, otherwise ffprobe is asked, and if that also gives
            // null the total is 0, which turns percentages off.
            double total = durationSeconds ?? await _ffprobe.GetDurationSecondsAsync(inputFile, cancellationToken) ?? 0;
            // For example, a 120 s input gives 30, a 12 s input keeps 12, and an unknown length
            // gives 30.
            if (isDemo)
                total = total > 0 ? Math.Min(total, DemoSeconds) : DemoSeconds;

            // ignore_err and +discardcorrupt keep reading past bad packets, and +genpts rebuilds
            // missing timestamps. The ? on each map takes whatever video and audio exist without
            // failing when one kind is absent, and other streams are left out.
            var arguments = new List<string>
            {
                "-y", "-hide_banner", "-v", "error", "-nostats", "-progress", "pipe:1",
                "-err_detect", "ignore_err", "-fflags", "+genpts+discardcorrupt",
                "-i", inputFile, "-map", "0:v?", "-map", "0:a?"
            };

            // Deep repair into an extension outside the set adds no codec options, so ffmpeg
            // re-encodes with that muxer's defaults.
            if (!deep)
                arguments.AddRange(new[] { "-c", "copy" });
            else if (H264Containers.Contains(extension))
                arguments.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "aac" });

            // A damaged stream must not end the deep repair by its error rate alone.
            if (deep)
                arguments.AddRange(new[] { "-max_error_rate", "1.0" });

            // Placed after the input, -t limits the length of the output, not the reading of the
            // input.
            if (isDemo)
                arguments.AddRange(new[] { "-t", DemoSeconds.ToString(CultureInfo.InvariantCulture) });

            arguments.Add(output);

            var psi = new ProcessStartInfo
            {
                FileName = _ffmpeg,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each item as one argument, so paths with spaces need no quoting.
            foreach (string argument in arguments)
                psi.ArgumentList.Add(argument);

            process = Process.Start(psi) ?? throw new InvalidOperationException("Unable to start ffmpeg.");
            Process started = process;

            using var registration = cancellationToken.Register(() =>
            {
                try { if (!started.HasExited) started.Kill(entireProcessTree: true); } catch { }
            });

            // stderr is drained in the background while stdout is read line by line, so neither
            // pipe can fill and stall ffmpeg.
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();

            // "-progress pipe:1" writes key=value lines; out_time_us is the processed time.
            int lastPercent = -1;
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken)) != null)
            {
                // A value ffmpeg prints as N/A fails TryParse, and that line is skipped.
                if (total > 0 &&
                    line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                    long.TryParse(line.AsSpan("out_time_us=".Length), out long microseconds))
                {
                    // Dividing microseconds by 10,000 gives hundredths of a second, so dividing by
                    // total seconds gives a percent. For example, 45,000,000 of a 90 s input gives
                    // 4500 / 90 = 50. The cap of 99 leaves 100 for after the output passes its
                    // checks.
                    int percent = (int)Math.Clamp(microseconds / 10_000.0 / total, 0, 99);
                    // Only rising values are reported, so repeated or earlier timestamps never
                    // move the bar back.
                    if (percent > lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(percent);
                    }
                }
            }

            string error = await stderrTask;
            await process.WaitForExitAsync(cancellationToken);

            // The && stops at the first false, so the ffprobe call runs only on a non-empty file
            // left by a clean exit.
            bool usable = process.ExitCode == 0 &&
                          File.Exists(output) &&
                          new FileInfo(output).Length > 0 &&
                          await _ffprobe.GetDurationSecondsAsync(output, cancellationToken) > 0;

            if (!usable)
            {
                CLogger.GetObject().WriteLog(
                    $"{(deep ? "Deep" : "Standard")} repair failed for '{inputFile}'. " +
                    $"ExitCode={process.ExitCode}, Error={error}");
                WorkingFolder.Delete(folder);
                return null;
            }

            progress?.Report(100);
            return output;
        }
        catch (OperationCanceledException)
        {
            // A killed ffmpeg may still hold the output open for a moment.
            try { process?.WaitForExit(5000); } catch { }
            WorkingFolder.Delete(folder);
            throw;
        }
        catch (Exception ex)
        {
            CLogger.GetObject().WriteLog($"VideoRepairService failed for '{inputFile}': {ex}");
            WorkingFolder.Delete(folder);
            return null;
        }
        finally
        {
            process?.Dispose();
        }
    }
}
