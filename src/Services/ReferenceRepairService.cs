/*
 * Runs untrunc on a copy of a damaged recording, with a healthy recording as its model, and
 * returns the path of the rebuilt file. The copy sits in a folder from WorkingFolder.Create, and
 * after untrunc exits, the first other file found there is taken as its output. That output is
 * accepted only if it is non-empty and ffprobe finds a video stream in it. Only failures delete
 * the folder, so on success the folder is left for the caller. Cancellation kills untrunc's
 * process tree and rethrows, while any other error is logged and gives null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PSTCompress.loggers;

namespace PSTCompress.Services;

/// <summary>
/// Rebuilds a truncated recording with untrunc from a healthy reference recorded by the same
/// device. A missing untrunc.exe makes every repair return null instead of failing the page.
/// </summary>
public class ReferenceRepairService
{
    private readonly string _untrunc;
    private readonly FFprobeService _ffprobe;

    public ReferenceRepairService(string untruncFolder, string ffmpegFolder)
    {
        // untrunc is optional, so it is checked only when a repair runs.
        _untrunc = Path.Combine(untruncFolder, "untrunc.exe");
        _ffprobe = new FFprobeService(ffmpegFolder);
    }

    public async Task<string?> RepairAsync(
        string brokenFile,
        string referenceFile,
        bool skipUnknown,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(_untrunc))
        {
            CLogger.GetObject().WriteLog("untrunc.exe not found, reference repair skipped: " + _untrunc);
            return null;
        }

        string folder = WorkingFolder.Create();
        Process? process = null;

        try
        {
            // untrunc writes its result beside the file it repairs, so it works on a copy in the
            // session folder and its output is the other file there.
            string copy = Path.Combine(folder, Path.GetFileName(brokenFile));
            File.Copy(brokenFile, copy);

            var psi = new ProcessStartInfo
            {
                FileName = _untrunc,
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The -s flag goes before the two paths, which untrunc takes as the reference first
            // and then the copy to repair.
            if (skipUnknown)
                psi.ArgumentList.Add("-s");
            psi.ArgumentList.Add(referenceFile);
            psi.ArgumentList.Add(copy);

            process = Process.Start(psi) ?? throw new InvalidOperationException("Unable to start untrunc.");
            // The cancel callback captures this non-null local, so it never sees the nullable
            // variable that the catch blocks read.
            Process started = process;

            // The registration is disposed when the try block ends, before finally disposes the
            // process, so a late cancel cannot touch a disposed process.
            using var registration = cancellationToken.Register(() =>
            {
                try { if (!started.HasExited) started.Kill(entireProcessTree: true); } catch { }
            });

            // Both pipes are drained while the exit is awaited, so untrunc cannot stall on a full
            // output buffer.
            Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            // When cancelled, WaitForExitAsync throws OperationCanceledException, which the first
            // catch handles.
            await Task.WhenAll(stdoutTask, stderrTask, process.WaitForExitAsync(cancellationToken));

            // Every file except the copy counts as untrunc's output, compared without case as
            // Windows paths are.
            string? repaired = Directory.GetFiles(folder)
                .FirstOrDefault(file => !string.Equals(file, copy, StringComparison.OrdinalIgnoreCase));

            if (repaired != null &&
                new FileInfo(repaired).Length > 0 &&
                await HasVideoStreamAsync(repaired, cancellationToken))
            {
                return repaired;
            }

            CLogger.GetObject().WriteLog(
                $"untrunc gave no usable output for '{brokenFile}'. " +
                $"ExitCode={process.ExitCode}, Error={stderrTask.Result}");
            WorkingFolder.Delete(folder);
            return null;
        }
        catch (OperationCanceledException)
        {
            // This waits up to five seconds for the killed process to let go of its files, so the
            // folder can then be deleted.
            try { process?.WaitForExit(5000); } catch { }
            WorkingFolder.Delete(folder);
            throw;
        }
        catch (Exception ex)
        {
            CLogger.GetObject().WriteLog($"Reference repair failed for '{brokenFile}': {ex}");
            WorkingFolder.Delete(folder);
            return null;
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Gives true only when the probe JSON has a streams array with at least one entry whose
    /// codec_type is video, so an audio-only result is rejected; a probe that throws reaches the
    /// general catch and gives null.
    /// </summary>
    private async Task<bool> HasVideoStreamAsync(string file, CancellationToken cancellationToken)
    {
        using JsonDocument json = await _ffprobe.AnalyzeAsync(file, cancellationToken);

        return json.RootElement.TryGetProperty("streams", out JsonElement streams) &&
               streams.ValueKind == JsonValueKind.Array &&
               streams.EnumerateArray().Any(stream =>
                   stream.TryGetProperty("codec_type", out JsonElement type) &&
                   type.GetString() == "video");
    }
}
