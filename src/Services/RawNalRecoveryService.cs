/*
 * Rebuilds a playable video from a damaged file that has an mdat box. The H.264 data is turned
 * into a raw Annex-B stream, re-encoded with ffmpeg at a fixed frame rate, and joined with any
 * audio ffmpeg can still copy out. Without a reference, the video is copied through ffmpeg's
 * mp4-to-Annex-B filter. With a reference, its first frames supply the SPS, PPS and a size
 * profile, and the broken mdat is walked for length-prefixed NAL units that fit the profile.
 * Intermediate files live in the temp folder under GUID names, and any rejecting stage makes
 * RecoverAsync return null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.IO;

using System.Text;

using System.Threading;

using System.Threading.Tasks;

namespace PSTCompress.Services
{

    internal class RawNalRecoveryService
    {

        private readonly string _ffmpeg;

        private readonly string _ffprobe;

        /// <summary>
        /// Outputs shorter than this, in seconds, are rejected. A failed duration probe reads as 0
        /// and is rejected too.
        /// </summary>
        private const double MinAcceptableDurationSeconds = 0.30;

        public RawNalRecoveryService(string ffmpegFolder)
        {
            _ffmpeg = Path.Combine(ffmpegFolder, "ffmpeg.exe");
            // Only ffmpeg is checked here. If ffprobe.exe is absent, the duration probe gives 0
            // and so the output is rejected, and the reference frame rate falls back to 25.
            _ffprobe = Path.Combine(ffmpegFolder, "ffprobe.exe");

            if (!File.Exists(_ffmpeg)) throw new FileNotFoundException("ffmpeg.exe not found", _ffmpeg);

        }

        /// <summary>
        /// No reference, no progress and the default rate: the index-based ffmpeg copy at 25 fps.
        /// </summary>
        public Task<string?> RecoverAsync(string inputFile, CancellationToken cancellationToken)
            => RecoverAsync(inputFile, null, null, null, cancellationToken);

        /// <summary>
        /// Without a reference the video is copied out by ffmpeg, which needs the file's index. With
        /// a reference (same camera or encoder settings) a file whose moov is gone is recovered from
        /// its mdat alone, behind the reference's SPS and PPS. The frame rate defaults to the
        /// reference's, else 25.
        /// </summary>
        public async Task<string?> RecoverAsync(string inputFile, string? referenceFile, double? frameRate, IProgress<int>? progress, CancellationToken cancellationToken)
        {
            PSTCompress.loggers.CLogger.GetObject().WriteLog("========== STANDALONE RAW NAL RECOVERY STARTED ==========");
            // A reference path that does not exist quietly falls back to the route without a
            // reference.
            bool useReference = !string.IsNullOrWhiteSpace(referenceFile) && File.Exists(referenceFile);

            // GUID names keep concurrent recoveries from overwriting each other's temp files.
            string rawAnnexBPath = Path.Combine(Path.GetTempPath(), $"annexb_raw_{Guid.NewGuid():N}.h264");

            string recoveredOutput = Path.Combine(Path.GetTempPath(), $"annexb_recovered_{Guid.NewGuid():N}.mov");

            try
            {
                 // Without a reference the result is used only as a gate and in the log, and the
                 // extraction below reads the whole input file through ffmpeg; with one, the mdat
                 // is walked from this offset.
                 long mdatStart = FindMdatPayloadStart(inputFile);
                if (mdatStart < 0)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("No 'mdat' atom found in broken file. Cannot recover.");
                    return null;
                }

                PSTCompress.loggers.CLogger.GetObject().WriteLog($"mdat payload starts at byte offset {mdatStart}");

                 // Progress reports 5 before extraction. The reference walk fills 5 to 50, and
                 // then 50, 80, 90 and 100 follow the decode, the audio mux and the duration
                 // check.
                 progress?.Report(5);
                 int extracted = useReference
                     ? await ExtractWithReferenceAsync(inputFile, mdatStart, referenceFile!, rawAnnexBPath, progress, cancellationToken)
                     : await ConvertAvccToAnnexBAsync(inputFile, rawAnnexBPath, cancellationToken);
                if (extracted == 0)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("No valid NAL units extracted from mdat payload.");
                    TryDelete(rawAnnexBPath);
                    return null;
                }

                var rawInfo = new FileInfo(rawAnnexBPath);
                // This mainly guards the route without a reference, whose 1 only means ffmpeg
                // wrote a non-empty file.
                if (!rawInfo.Exists || rawInfo.Length < 1024)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("Annex-B output too small — treating as failed recovery.");
                    TryDelete(rawAnnexBPath);
                    return null;
                }

                PSTCompress.loggers.CLogger.GetObject().WriteLog($"Extracted raw Annex-B stream size: {rawInfo.Length} bytes");

                 progress?.Report(50);

                 // Raw Annex-B carries no timing, so a rate is imposed: the caller's, else the
                 // reference's, else 25 fps. For example, 250 decoded frames at 25 give a 10 s output.
                 double rate = frameRate ?? (useReference ? await GetFrameRateAsync(referenceFile!, cancellationToken) : null) ?? 25;
                 bool ok = await FfmpegDecodeAnnexBAsync(rawAnnexBPath, recoveredOutput, rate, cancellationToken);
                // The raw stream is deleted once decoding is attempted, whether or not it worked.
                TryDelete(rawAnnexBPath);
                progress?.Report(80);

                if (!ok)
                {
                    TryDelete(recoveredOutput);
                    return null;
                }

                // Audio is read from the broken file through ffmpeg. When none comes back, the
                // video-only file is kept as the result.
                string? recoveredAudioPath = await ExtractAudioAsync(inputFile, cancellationToken);
                string finalOutput = recoveredOutput;
                
                if (!string.IsNullOrEmpty(recoveredAudioPath))
                {
                    string muxedOutput = Path.Combine(Path.GetTempPath(), $"annexb_muxed_{Guid.NewGuid():N}.mp4");
                    // If muxing fails, the muxed file is discarded and the video-only file stays
                    // final.
                    bool muxSuccess = await MuxVideoAndAudioAsync(recoveredOutput, recoveredAudioPath, muxedOutput, cancellationToken);
                    
                    if (muxSuccess)
                    {
                        TryDelete(recoveredOutput);
                        finalOutput = muxedOutput;
                        PSTCompress.loggers.CLogger.GetObject().WriteLog("Successfully muxed audio and video together.");
                    }
                    else
                    {
                        TryDelete(muxedOutput);
                    }
                    
                    TryDelete(recoveredAudioPath);
                }
                progress?.Report(90);

            
                // The check measures whichever file is final, muxed or not.
                double recoveredDuration = await GetOutputDurationAsync(finalOutput, cancellationToken);
                PSTCompress.loggers.CLogger.GetObject().WriteLog($"Recovered output duration: {recoveredDuration:F2}s");

                if (recoveredDuration < MinAcceptableDurationSeconds)
                {
                    PSTCompress.loggers.CLogger.GetObject().WriteLog("Recovered duration too short to be useful — rejecting.");
                    TryDelete(finalOutput);
                    return null;
                }

                progress?.Report(100);
                return finalOutput;
            }
            catch (OperationCanceledException)
            {
                // Cancellation cleans up and rethrows so the caller sees it. Any other exception
                // is logged and becomes null.
                TryDelete(rawAnnexBPath);
                TryDelete(recoveredOutput);
                throw;
            }
            catch (Exception ex)
            {
                PSTCompress.loggers.CLogger.GetObject().WriteLog($"RAW recovery exception: {ex}");
                TryDelete(rawAnnexBPath);
                TryDelete(recoveredOutput);
                return null;
            }
        }

        
        /// <summary>
        /// Scans the file as ASCII in 1 MiB blocks for the first "mdat" and returns the offset just
        /// past it. That is the payload start when the box has a plain 32-bit size: a size field at
        /// offset 100 puts "mdat" at 104 and the payload at 108. The first match wins, wherever it
        /// lies.
        /// </summary>
        private static long FindMdatPayloadStart(string filePath)
        {
            using FileStream fs = File.OpenRead(filePath);
            byte[] buffer = new byte[1024 * 1024];
            int read;
            int offset = 0;
            long globalOffset = 0;

            while ((read = fs.Read(buffer, offset, buffer.Length - offset)) > 0)
            {
                int total = offset + read;

                string chunk = Encoding.ASCII.GetString(buffer, 0, total);
                int mdatIndex = chunk.IndexOf("mdat", StringComparison.Ordinal);

                if (mdatIndex >= 0)
                {
                    return globalOffset + mdatIndex + 4;
                }

                // The last 8 bytes move to the buffer's front so a tag split between reads is
                // still found. globalOffset counts only the bytes dropped, keeping buffer index i
                // at file offset globalOffset + i. After a full first read it becomes 1,048,568.
                Buffer.BlockCopy(buffer, total - 8, buffer, 0, 8);
                globalOffset += (total - 8);
                offset = 8;
            }

            return -1;
        }


 
        /// <summary>
        /// Returns 1 when ffmpeg wrote a non-empty file and 0 otherwise. The name suggests a count,
        /// but this is not one. A positive maxFrames copies only that many frames.
        /// </summary>
        private async Task<int> ConvertAvccToAnnexBAsync(string brokenPath, string outputPath, CancellationToken token, int maxFrames = 0)
        {
            try
            {
                // -map 0:v:0 takes the first video stream, and h264_mp4toannexb replaces length
                // prefixes with start codes and inserts SPS and PPS. -f h264 then writes the
                // stream raw.
                var psi = new ProcessStartInfo
                {
                    FileName = _ffmpeg,
                    Arguments =
                        $"-y -hide_banner " +
                        $"-err_detect ignore_err " +
                        $"-fflags +genpts+ignidx+discardcorrupt " +
                        $"-i \"{brokenPath}\" " +
                        $"-map 0:v:0 -c:v copy -bsf:v h264_mp4toannexb -f h264 " +
                        (maxFrames > 0 ? $"-frames:v {maxFrames} " : "") +
                        $"\"{outputPath}\"",
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using Process? process = Process.Start(psi);
                if (process == null) return 0;

                // Stderr is read to its end before the wait, so the token is only checked after
                // ffmpeg has closed stderr.
                string? error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(token);

                if (!string.IsNullOrWhiteSpace(error)) PSTCompress.loggers.CLogger.GetObject().WriteLog(error);

                // The exit code is not consulted, so any non-empty output counts as success.
                if (File.Exists(outputPath))
                {
                    var info = new FileInfo(outputPath);
                    return info.Length > 0 ? 1 : 0;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                PSTCompress.loggers.CLogger.GetObject().WriteLog("BSF Extraction Exception: " + ex.Message);
            }
            return 0;
        }


     
        /// <summary>
        /// The 4-byte start code. Its last three bytes are the 3-byte form that SplitAnnexB
        /// searches for.
        /// </summary>
        private static readonly byte[] StartCode = { 0, 0, 0, 1 };

        /// <summary>Frames of the reference read to learn its NAL units; covers a usual GOP.</summary>
        private const int ReferenceFrames = 100;

        /// <summary>
        /// How much larger than the reference's a NAL unit may be: than its largest slice for a
        /// slice (frame sizes vary with the picture), else than its largest unit of that kind.
        /// </summary>
        private const int SizeMargin = 8;

        /// <summary>
        /// Learns the reference's NAL units from its first frames (ffmpeg gives them as Annex-B with
        /// the SPS and PPS in front), then writes those SPS and PPS and, behind them, the NAL units
        /// found in the broken file's mdat. Returns the number of NAL units taken from the mdat.
        /// </summary>
        private async Task<int> ExtractWithReferenceAsync(string brokenPath, long mdatStart, string referencePath, string outputPath, IProgress<int>? progress, CancellationToken token)
        {
            // The sample sits next to the output and is deleted in the finally block whatever
            // happens.
            string samplePath = outputPath + ".reference.h264";
            try
            {
                if (await ConvertAvccToAnnexBAsync(referencePath, samplePath, token, ReferenceFrames) == 0)
                    return 0;

                // Largest size seen for each kind of NAL unit, and for any slice.
                var profile = new Dictionary<(byte, long, long, long), int>();
                int largestSlice = 0;
                using var parameterSets = new MemoryStream();
                // SPS (type 7) and PPS (type 8) are kept only while no slice has been seen. The
                // header written ahead of the mdat units is thus the one ffmpeg put first, and
                // later repeats are not duplicated.
                bool beforeFirstSlice = true;

                foreach (byte[] nal in SplitAnnexB(await File.ReadAllBytesAsync(samplePath, token)))
                {
                    // The low five bits of the header byte are nal_unit_type: 1 is a non-IDR slice
                    // and 5 an IDR slice.
                    int type = nal[0] & 0x1F;
                    if (type is 1 or 5)
                    {
                        beforeFirstSlice = false;
                        largestSlice = Math.Max(largestSlice, nal.Length);
                    }
                    else if (beforeFirstSlice && (type is 7 or 8))
                    {
                        parameterSets.Write(StartCode);
                        parameterSets.Write(nal);
                    }

                    // Every unit, slices included, enters the profile under its signature. A unit
                    // from the broken file is taken only if its signature appeared here.
                    var signature = Signature(nal);
                    profile[signature] = Math.Max(profile.GetValueOrDefault(signature), nal.Length);
                }

                // Without parameter sets the extracted slices could not be decoded, so this route
                // gives up.
                if (parameterSets.Length == 0)
                    return 0;

                return WriteMdatAsAnnexB(brokenPath, mdatStart, parameterSets.ToArray(), profile, largestSlice, outputPath, progress, token);
            }
            finally
            {
                TryDelete(samplePath);
            }
        }

        /// <summary>
        /// Walks the mdat payload as 4-byte length-prefixed NAL units. A unit is taken when it is of
        /// a kind the reference has, not much larger than the reference's, and properly escaped;
        /// elsewhere (interleaved audio, garbage, the moov) the walk steps one byte on.
        /// </summary>
        private static int WriteMdatAsAnnexB(string brokenPath, long mdatStart, byte[] parameterSets, Dictionary<(byte, long, long, long), int> profile, int largestSlice, string outputPath, IProgress<int>? progress, CancellationToken token)
        {
            // head holds the 4-byte length and up to 12 bytes of the unit, enough to parse a slice
            // signature. nal only grows and is reused between units.
            byte[] head = new byte[16];
            byte[] nal = new byte[64 * 1024];

            using var input = new FileStream(brokenPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
            using var output = File.Create(outputPath);
            output.Write(parameterSets);

            long length = input.Length;
            long position = mdatStart;
            int count = 0;
            int lastPercent = 5;

            // At least a 4-byte length and one header byte must remain.
            while (position + 5 <= length)
            {
                token.ThrowIfCancellationRequested();

                input.Position = position;
                // The loop bound guarantees 5 bytes. Near the end fewer than 16 may come back, and
                // read limits the signature to what was read.
                int read = input.ReadAtLeast(head, 5, throwOnEndOfStream: false);
                long size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head);

                bool isSlice = (head[4] & 0x1F) is 1 or 5;
                // size of 2 or more rules out a bare header, and the unit must end inside the
                // file. The long cast keeps largest × 8 from overflowing int. With a largest
                // reference slice of 40,000 bytes, any slice up to 320,000 bytes passes.
                if (size >= 2 && size <= length - position - 4 &&
                    profile.TryGetValue(Signature(head.AsSpan(4, read - 4)), out int largest) &&
                    size <= (long)(isSlice ? largestSlice : largest) * SizeMargin)
                {
                    if (nal.Length < size) nal = new byte[size];
                    input.Position = position + 4;
                    input.ReadExactly(nal, 0, (int)size);

                    if (IsEscaped(nal.AsSpan(0, (int)size)))
                    {
                        output.Write(StartCode);
                        output.Write(nal, 0, (int)size);
                        count++;
                        // An accepted unit is jumped over whole, so its payload is never rescanned
                        // for lengths.
                        position += 4 + size;
                        continue;
                    }
                }

                position++;

                // The walk maps onto 5 to 50 and is reported only on one-byte steps. Halfway
                // through the mdat gives 5 + 45 × 0.5, so 27. Math.Max avoids dividing by zero
                // when the mdat starts at the file's end.
                int percent = 5 + (int)(45 * (position - mdatStart) / Math.Max(1, length - mdatStart));
                if (percent > lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(percent);
                }
            }

            return count;
        }

        private static List<byte[]> SplitAnnexB(byte[] data)
        {
            var nals = new List<byte[]>();
            // For 00 00 00 01 67 AA 00 00 00 01 68 BB, the first 00 00 01 is found at 1. The first
            // unit spans 67 AA 00, and trimming leaves 67 AA.
            int start = data.AsSpan().IndexOf(StartCode.AsSpan(1));
            while (start >= 0)
            {
                start += 3;
                int next = data.AsSpan(start).IndexOf(StartCode.AsSpan(1));
                int end = next < 0 ? data.Length : start + next;

                // A NAL unit never ends on a zero byte; trailing zeros belong to a 4-byte start code.
                int last = end;
                while (last > start && data[last - 1] == 0) last--;
                if (last > start) nals.Add(data[start..last]);

                // The next search resumes at end, which is where the following 00 00 01 begins.
                start = next < 0 ? -1 : end;
            }
            return nals;
        }

        /// <summary>
        /// The NAL header byte and, for slices, first_mb_in_slice, slice_type and
        /// pic_parameter_set_id: what a recorder writes alike in every frame of one kind.
        /// </summary>
        private static (byte, long, long, long) Signature(ReadOnlySpan<byte> nal)
        {
            // Units that are not slices are keyed by their header byte alone. Because that byte
            // includes nal_ref_idc, units that differ only there get separate entries.
            if ((nal[0] & 0x1F) is not (1 or 5))
                return (nal[0], -1, -1, -1);

            // Parsing starts at bit 8, just after the header byte. A field that runs past the
            // bytes given comes back as -1, so a short head still yields a key.
            int bit = 8;
            return (nal[0], ReadUe(nal, ref bit), ReadUe(nal, ref bit), ReadUe(nal, ref bit));
        }

        /// <summary>Exp-Golomb ue(v); -1 when it does not fit in the data.</summary>
        private static long ReadUe(ReadOnlySpan<byte> data, ref int bit)
        {
            int zeros = 0;
            // Counts zero bits up to the first 1 bit, or up to the end of the data.
            while (bit < data.Length * 8 && (data[bit >> 3] >> (7 - (bit & 7)) & 1) == 0)
            {
                zeros++;
                bit++;
            }
            // More than 31 zeros is refused. bit++ steps over the marker 1, and the check requires
            // all suffix bits to lie inside the data.
            if (zeros > 31 || bit++ + zeros >= data.Length * 8)
                return -1;

            long value = 0;
            for (int i = 0; i < zeros; i++, bit++)
                value = value << 1 | (uint)(data[bit >> 3] >> (7 - (bit & 7)) & 1);
            // For bits 00111: zeros is 2 and the suffix 11 is 3, so the result is (4 - 1) + 3,
            // which is 6.
            return (1L << zeros) - 1 + value;
        }

        /// <summary>
        /// An encoder escapes 00 00 00/01/02 inside a NAL unit and never ends one on a zero byte,
        /// so data breaking either rule (audio, a misread length) is no NAL unit.
        /// </summary>
        private static bool IsEscaped(ReadOnlySpan<byte> nal)
        {
            if (nal[^1] == 0) return false;
            // 65 00 00 03 01 passes because 03 is the escape. 65 00 00 01 fails when i reaches the
            // 01.
            for (int i = 2; i < nal.Length; i++)
            {
                if (nal[i] <= 2 && nal[i - 1] == 0 && nal[i - 2] == 0) return false;
            }
            return true;
        }

        private async Task<double?> GetFrameRateAsync(string file, CancellationToken token)
        {
            try
            {
                // A new FFprobeService is built on every call, so nothing is cached between calls.
                // If ffprobe.exe is missing, its constructor throws, the catch below returns null,
                // and the caller falls back to 25.
                using var json = await new FFprobeService(Path.GetDirectoryName(_ffprobe)!).AnalyzeAsync(file, token);
                // GetProperty throws when a key is absent, and the catch below turns that into
                // null.
                foreach (var stream in json.RootElement.GetProperty("streams").EnumerateArray())
                {
                    if (stream.GetProperty("codec_type").GetString() != "video") continue;

                    // avg_frame_rate is a fraction such as "30000/1001", or "0/0" when unknown.
                    string[] parts = (stream.GetProperty("avg_frame_rate").GetString() ?? "").Split('/');
                    var invariant = System.Globalization.CultureInfo.InvariantCulture;
                    // For example "30000/1001" gives 29.97, while "0/0" fails the positive checks.
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Float, invariant, out double num) &&
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float, invariant, out double den) &&
                        num > 0 && den > 0)
                        return num / den;
                    // Only the first video stream is consulted, so an unknown rate there gives
                    // null even if a later stream has one.
                    return null;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            return null;
        }

        private async Task<bool> FfmpegDecodeAnnexBAsync(string input, string output, double frameRate, CancellationToken token)
        {
            // -framerate comes before -i, so it sets the rate imposed on the raw input. The error
            // options let decoding continue past damaged frames. The result is re-encoded with
            // libx264, and -an drops audio, which is muxed in later.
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

                PSTCompress.loggers.CLogger.GetObject().WriteLog($"RawNalRecovery ffmpeg decode exit: {process.ExitCode}");
                if (!string.IsNullOrWhiteSpace(error)) PSTCompress.loggers.CLogger.GetObject().WriteLog(error);

                // The exit code is only logged. Success means an output file larger than 10 KiB.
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
                // -vn drops video, and -acodec copy writes the audio as stored, with no
                // re-encoding, into the .aac temp file.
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
                // wait runs. A cancel kills ffmpeg, and the wait lets it exit before the temp file
                // is deleted.
                _ = process.StandardError.ReadToEndAsync();
                using (token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } }))
                    await process.WaitForExitAsync();
                token.ThrowIfCancellationRequested();
                
                // More than 1 KiB counts as usable audio. Anything smaller is deleted below.
                if (File.Exists(rawAudioPath) && new FileInfo(rawAudioPath).Length > 1024)
                {
                    return rawAudioPath;
                }
            }
            catch (OperationCanceledException)
            {
                TryDelete(rawAudioPath);
                throw;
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
                using (token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } }))
                    await process.WaitForExitAsync();
                token.ThrowIfCancellationRequested();
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 10 * 1024;
            }
            catch
            {
                // Any failure, a cancel included, gives false, so RecoverAsync keeps the
                // video-only file.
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
                // Output that does not parse, such as "N/A", gives 0, which falls below the
                // minimum and is rejected.
                return double.TryParse(outp.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Best effort: a file that cannot be deleted is left behind without an error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
