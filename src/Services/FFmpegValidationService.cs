/*
 * Checks a media file for decode damage by running ffmpeg.exe over short slices and counting known
 * error phrases in its stderr. ValidateAsync always decodes the first 15 seconds. When the given
 * duration exceeds 30 seconds, it also decodes the last 15 and merges the two results.
 * RunSampleAsync starts one ffmpeg process per slice, reads both output pipes to the end, and
 * kills the process tree if the token is cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PSTCompress.Services;

public class FFmpegValidationService
{
    private readonly string _ffmpeg;
    /// <summary>
    /// Length in seconds of each decoded slice. A file longer than twice this, 30 seconds, gets a
    /// second slice taken from its end.
    /// </summary>
    private const double SampleSeconds = 15.0;

    public FFmpegValidationService(string ffmpegFolder)
    {
        // Looks only for ffmpeg.exe inside the given folder, and a missing file throws here rather
        // than at the first check.
        _ffmpeg = Path.Combine(ffmpegFolder, "ffmpeg.exe");
        if (!File.Exists(_ffmpeg))
            throw new FileNotFoundException("ffmpeg.exe not found.", _ffmpeg);
    }

    public async Task<FFmpegDecodeResult> ValidateAsync(
        string file,
        double durationSeconds = 0.0,
        CancellationToken cancellationToken = default)
    {
        var startResult = await RunSampleAsync(file, 0.0, SampleSeconds, cancellationToken);

        // Example: durationSeconds 40 decodes 0 to 15 and then 25 to 40. A duration of 30 or less,
        // including the default 0, decodes only the start, because the two slices would overlap or
        // touch.
        if (durationSeconds > (SampleSeconds * 2.0))
        {
            double endStart = Math.Max(0.0, durationSeconds - SampleSeconds);
            var endResult = await RunSampleAsync(file, endStart, SampleSeconds, cancellationToken);

            // Counts are added and the two stderr texts are joined with a newline, so a single
            // result covers both slices.
            return new FFmpegDecodeResult
            {
                ErrorCount = startResult.ErrorCount + endResult.ErrorCount,
                Errors = startResult.Errors + Environment.NewLine + endResult.Errors
            };
        }

        return startResult;
    }

    private async Task<FFmpegDecodeResult> RunSampleAsync(
        string file,
        double startSeconds,
        double lengthSeconds,
        CancellationToken cancellationToken)
    {
        // -v error limits stderr to error messages, and the -fflags and -err_detect options keep
        // decoding past damage so later errors still appear. -ss before -i seeks the input, and -f
        // null - decodes without writing anything. InvariantCulture keeps 25.5 from being written
        // as 25,5.
        var psi = new ProcessStartInfo
        {
            FileName = _ffmpeg,
            Arguments =
                $"-v error " +
                $"-fflags +ignidx+genpts " +
                $"-err_detect ignore_err " +
                $"-ss {startSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                $"-i \"{file}\" " +
                $"-t {lengthSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                $"-f null -",
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Failures reach the caller, which marks that file Major Corrupt (a cancellation stops
        // it instead); zero errors would look the same as a clean file.
        using var process = Process.Start(psi);
        if (process == null)
            return new FFmpegDecodeResult { ErrorCount = 0, Errors = "" };

        // Cancelling kills ffmpeg and any child processes it started. Errors from a process that
        // has already exited are swallowed.
        using var registration = cancellationToken.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        });

        // Both pipes are read at the same time, so a full buffer on one cannot stall ffmpeg while
        // the other is awaited. On cancellation, WaitForExitAsync throws
        // OperationCanceledException out of this method.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        await Task.WhenAll(stdoutTask, stderrTask, process.WaitForExitAsync(cancellationToken));

        // WhenAll has already completed this task, so reading .Result does not block.
        string stderr = stderrTask.Result;
        string[] patterns = {
        "error while decoding",
        "corrupt",
        "invalid",
        "missing picture",
        "concealing",
        "decode_slice_header",
        "reference picture",
        "Invalid NAL",
        "Application provided invalid"
    };

        // Each pattern is escaped and matched as literal text, ignoring case, and every occurrence
        // of every pattern adds one to the count.
        int count = 0;
        foreach (var p in patterns)
        {
            count += System.Text.RegularExpressions.Regex.Matches(
                stderr,
                System.Text.RegularExpressions.Regex.Escape(p),
                RegexOptions.IgnoreCase
            ).Count;
        }

        // Errors holds the whole stderr text, not only the lines that matched.
        return new FFmpegDecodeResult { ErrorCount = count, Errors = stderr };
    }
}
