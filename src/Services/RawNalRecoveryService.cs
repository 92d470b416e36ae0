using System;
using System.Diagnostics;

using System.IO;

using System.Text;

using System.Threading;

using System.Threading.Tasks;

namespace PSTCompress.Services
{

    /// <summary>
    /// Rebuilds a playable file from a badly broken recording. The H.264 video is copied out as
    /// Annex-B, re-encoded, and any audio that can be copied is muxed back in. Every step failure
    /// returns null.
    /// </summary>
    internal class RawNalRecoveryService
    {

        private readonly string _ffmpeg;

        private readonly string _ffprobe;

        /// <summary>
        /// Output shorter than this is rejected, even if ffmpeg reported success.
        /// </summary>
        private const double MinAcceptableDurationSeconds = 0.30;

        public RawNalRecoveryService(string ffmpegFolder)
        {
            _ffmpeg = Path.Combine(ffmpegFolder, "ffmpeg.exe");
            // Only ffmpeg is checked here. A missing ffprobe makes the duration step return 0, so
            // the result gets rejected.
            _ffprobe = Path.Combine(ffmpegFolder, "ffprobe.exe");

            if (!File.Exists(_ffmpeg)) throw new FileNotFoundException("ffmpeg.exe not found", _ffmpeg);

        }

        public async Task<string?> RecoverAsync(string inputFile, CancellationToken cancellationToken)
        {
            PSTCompress.loggers.CLogger.GetObject().WriteLog("========== STANDALONE RAW NAL RECOVERY STARTED ==========", 31);

            string rawAnnexBPath = Path.Combine(Path.GetTempPath(), $"annexb_raw_{Guid.NewGuid():N}.h264");

            string recoveredOutput = Path.Combine(Path.GetTempPath(), $"annexb_recovered_{Guid.NewGuid():N}.mov");

            try
            {
                 // The result is used only as a gate and in the log. Extraction below still reads
                 // the whole input file through ffmpeg.
                 long mdatStart = FindMdatPayloadStart(inputFile);
                if (mdatStart < 0)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("No 'mdat' atom found in broken file. Cannot recover.", 46);
                    return null;
                }

                PSTCompress.loggers.CLogger.GetObject().WriteLog($"mdat payload starts at byte offset {mdatStart}", 50);

                 int extracted = await ConvertAvccToAnnexBAsync(inputFile, rawAnnexBPath, cancellationToken);
                if (extracted == 0)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("No valid NAL units extracted from mdat payload.", 58);
                    TryDelete(rawAnnexBPath);
                    return null;
                }

                var rawInfo = new FileInfo(rawAnnexBPath);
                // A stream under 1 KB is treated as too little data to decode.
                if (!rawInfo.Exists || rawInfo.Length < 1024)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("Annex-B output too small — treating as failed recovery.", 66);
                    TryDelete(rawAnnexBPath);
                    return null;
                }

                PSTCompress.loggers.CLogger.GetObject().WriteLog($"Extracted raw Annex-B stream size: {rawInfo.Length} bytes", 71);

                 // Raw Annex-B carries no timing, so a rate of 25 fps is imposed. For example, 250
                 // decoded frames give a 10 s output.
                 bool ok = await FfmpegDecodeAnnexBAsync(rawAnnexBPath, recoveredOutput, 25, cancellationToken);
                TryDelete(rawAnnexBPath);

                if (!ok)
                {
                    TryDelete(recoveredOutput);
                    return null;
                }

                // Audio is optional. If the audio copy or the mux fails, the video-only output is
                // kept.
                string? recoveredAudioPath = await ExtractAudioAsync(inputFile, cancellationToken);
                string finalOutput = recoveredOutput;
                
                if (!string.IsNullOrEmpty(recoveredAudioPath))
                {
                    string muxedOutput = Path.Combine(Path.GetTempPath(), $"annexb_muxed_{Guid.NewGuid():N}.mp4");
                    bool muxSuccess = await MuxVideoAndAudioAsync(recoveredOutput, recoveredAudioPath, muxedOutput, cancellationToken);
                    
                    if (muxSuccess)
                    {
                        TryDelete(recoveredOutput);
                        finalOutput = muxedOutput;
                        PSTCompress.loggers.CLogger.GetObject().WriteLog("Successfully muxed audio and video together.", 99);
                    }
                    
                    TryDelete(recoveredAudioPath);
                }

            
                double recoveredDuration = await GetOutputDurationAsync(finalOutput, cancellationToken);
                PSTCompress.loggers.CLogger.GetObject().WriteLog($"Recovered output duration: {recoveredDuration:F2}s", 106);

                if (recoveredDuration < MinAcceptableDurationSeconds)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("Recovered duration too short to be useful — rejecting.", 110);
                    TryDelete(finalOutput);
                    return null;
                }

                return finalOutput;
            }
            catch (OperationCanceledException)
            {
                TryDelete(rawAnnexBPath);
                TryDelete(recoveredOutput);
                throw;
            }
            catch (Exception ex)
            {
                PSTCompress.loggers.CLogger.GetObject().WriteLog($"RAW recovery exception: {ex}", 125);
                TryDelete(rawAnnexBPath);
                TryDelete(recoveredOutput);
                return null;
            }
        }

        
        private static long FindMdatPayloadStart(string filePath)
        {
            using FileStream fs = File.OpenRead(filePath);
            byte[] buffer = new byte[1024 * 1024];
            int read;
            int offset = 0;
            long globalOffset = 0;

            // Reads in 1 MB blocks. The last 8 bytes of each block are kept at the front of the
            // next read, so a tag that spans a block boundary is still found.
            while ((read = fs.Read(buffer, offset, buffer.Length - offset)) > 0)
            {
                int total = offset + read;

                // ASCII decoding keeps one character per byte, so a string index equals the byte
                // index in the buffer.
                string chunk = Encoding.ASCII.GetString(buffer, 0, total);
                int mdatIndex = chunk.IndexOf("mdat", StringComparison.Ordinal);

                if (mdatIndex >= 0)
                {
                    // Points just past the four tag bytes. The first match anywhere is taken,
                    // including one inside other data.
                    return globalOffset + mdatIndex + 4;
                }

                Buffer.BlockCopy(buffer, total - 8, buffer, 0, 8);
                // The kept 8 bytes are counted again in the next block, so the base advances by
                // total minus 8. For example, after a first 1,048,576-byte read the base is
                // 1,048,568.
                globalOffset += (total - 8);
                offset = 8;
            }

            return -1;
        }


 
        /// <summary>
        /// Returns 1 when ffmpeg wrote a non-empty file and 0 otherwise. The name suggests a count,
        /// but this is not one.
        /// </summary>
        private async Task<int> ConvertAvccToAnnexBAsync(string brokenPath, string outputPath, CancellationToken token)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _ffmpeg,
                    Arguments =
                        $"-y -hide_banner " +
                        $"-err_detect ignore_err " +
                        $"-fflags +genpts+ignidx+discardcorrupt " +
                        $"-i \"{brokenPath}\" " +
                        $"-map 0:v:0 -c:v copy -bsf:v h264_mp4toannexb -f h264 " +
                        $"\"{outputPath}\"",
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using Process? process = Process.Start(psi);
                if (process == null) return 0;

                // Stderr is drained before the wait so ffmpeg cannot block on a full pipe.
                string? error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(token);

                if (!string.IsNullOrWhiteSpace(error)) PSTCompress.loggers.CLogger.GetObject().WriteLog( error, 194);

                if (File.Exists(outputPath))
                {
                    var info = new FileInfo(outputPath);
                    return info.Length > 0 ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                PSTCompress.loggers.CLogger.GetObject().WriteLog("BSF Extraction Exception: " + ex.Message, 205);
            }
            return 0;
        }


     
        private async Task<bool> FfmpegDecodeAnnexBAsync(string input, string output, double frameRate, CancellationToken token)
        {
            var psi = new ProcessStartInfo
            {
                FileName = _ffmpeg,
                Arguments =
                    $"-y -hide_banner " +
                    $"-err_detect ignore_err " +
                    $"-max_error_rate 1.0 " +
                    $"-framerate {frameRate.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                    $"-fflags +genpts+ignidx+discardcorrupt " +
                    $"-analyzeduration 100M -probesize 100M " +
                    $"-f h264 -i \"{input}\" " +
                    $"-c:v libx264 -preset ultrafast -crf 28 " +
                    $"-pix_fmt yuv420p -movflags +faststart " +
                    $"-an " +
                    $"\"{output}\"",

                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

             using Process? process = Process.Start(psi);
            try
            {
                if (process == null) return false;

                string? error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(token);

                PSTCompress.loggers.CLogger.GetObject().WriteLog($"RawNalRecovery ffmpeg decode exit: {process.ExitCode}", 243);
                if (!string.IsNullOrWhiteSpace(error)) PSTCompress.loggers.CLogger.GetObject().WriteLog( error, 245);

                // The exit code is only logged. Success means an output file larger than 10 KB
                // exists.
                return File.Exists(output) && new FileInfo(output).Length > 10 * 1024;
            }
            finally
            {
                process?.Dispose();
            }
        }

        private async Task<string?> ExtractAudioAsync(string brokenPath, CancellationToken token)
        {
            string rawAudioPath = Path.Combine(Path.GetTempPath(), $"recovered_audio_{Guid.NewGuid():N}.aac");
            
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _ffmpeg,
                    Arguments =
                        $"-y -hide_banner " +
                        $"-err_detect ignore_err " +
                        $"-fflags +discardcorrupt " +
                        $"-i \"{brokenPath}\" " +
                        $"-vn -acodec copy " +
                        $"\"{rawAudioPath}\"",
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using Process? process = Process.Start(psi);
                if (process == null) return null;
                
                // Stderr is drained without being awaited, so the pipe keeps emptying while the
                // wait runs.
                _ = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(token);
                
                if (File.Exists(rawAudioPath) && new FileInfo(rawAudioPath).Length > 1024)
                {
                    return rawAudioPath;
                }
            }
            catch { }

            TryDelete(rawAudioPath);
            return null;
        }

        private async Task<bool> MuxVideoAndAudioAsync(string videoPath, string audioPath, string outputPath, CancellationToken token)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _ffmpeg,
                    Arguments =
                        $"-y -hide_banner " +
                        $"-i \"{videoPath}\" " +
                        $"-i \"{audioPath}\" " +
                        $"-c:v copy -c:a aac -shortest -movflags +faststart " +
                        $"\"{outputPath}\"",
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using Process? process = Process.Start(psi);
                if (process == null) return false;

                _ = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(token);
                // The -shortest option trims to the shorter input, so audio longer than the
                // recovered video is cut off.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 10 * 1024;
            }
            catch
            {
                return false;
            }
        }

        private async Task<double> GetOutputDurationAsync(string path, CancellationToken token)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _ffprobe,
                    Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{path}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                 using Process? p = Process.Start(psi);
                if (p == null) return 0;

                string outp = await p.StandardOutput.ReadToEndAsync();
                await p.WaitForExitAsync(token);
                // Any parse failure or error gives 0, which is below the minimum duration, so the
                // caller rejects the output.
                return double.TryParse(outp.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
            }
            catch { return 0; }
        }

        private static void TryDelete(string path)
        {
            // A delete that fails is ignored. The file is then left in the temp folder.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
