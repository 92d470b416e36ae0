/*
 * Converts a media file into the format named by the output file's extension by building an ffmpeg
 * argument string and running it through Xabe.FFmpeg. ConvertAsync checks the input and creates
 * the output folder. It then gets codec arguments from GetCodecParamsAsync and adds the input, the
 * codec options, an optional 15-second demo limit and the output path, in that order, before
 * starting. GetCodecParamsAsync picks options by lowercased extension, using a scale filter from
 * GetScaleFilterAsync and an audio rate from GetAudioBitrate. For Original, it can return
 * stream-copy options from GetOriginalCopyParamsAsync. Progress climbs in one-point steps capped
 * at 95, and 100 is reported only once the run ends and the output file exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Xabe.FFmpeg;
using Xabe.FFmpeg.Events;

namespace PSTCompress.Services
{
    /// <summary>
    /// Each ConvertAsync call keeps its conversion and progress state in locals, so
    /// _currentConversion is the only instance state that calls share.
    /// </summary>
    public class FFmpegConverterService : IVideoConverterService
    {
        // Subtitle codecs that can be carried over as mov_text
        private static readonly HashSet<string> TextSubtitleCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "mov_text"
    };

        // Legacy container formats whose output is capped at 1920x1080.
        private static readonly HashSet<string> Max1080Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        "wmv", "asf", "wtv", "avi", "mpeg", "mpg", "ts", "tp",
        "m2ts", "m2t", "mts", "vob", "ogv", "m1v", "m2v"
    };
        /// <summary>
        /// Replaced by the new conversion object at the start of every ConvertAsync call.
        /// </summary>
        private IConversion _currentConversion;

        /// <summary>
        /// Xabe.FFmpeg's executables path is a static setting, so it applies to every conversion
        /// and probe in the process, not only this instance. A null, empty or whitespace path
        /// throws before anything is set.
        /// </summary>
        public FFmpegConverterService(string ffmpegBinPath)
        {
            if (string.IsNullOrWhiteSpace(ffmpegBinPath))
                throw new ArgumentException("FFmpeg path is required.");

            FFmpeg.SetExecutablesPath(ffmpegBinPath);
        }

        public async Task ConvertAsync(
            string inputFile,
            string outputFile,
            string resolution,
            string bitrate,
            string dvStandard,
            bool demoMode,
            string threeGpResolution,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // Checked before probing, so a missing input raises FileNotFoundException carrying the
            // path rather than an ffmpeg error.
            if (!File.Exists(inputFile))
                throw new FileNotFoundException("Input file not found.", inputFile);

            Xabe.FFmpeg.IMediaInfo mediaInfo = await FFmpeg.GetMediaInfo(inputFile);
            string outputDirectory = Path.GetDirectoryName(outputFile);

            // Path.GetDirectoryName returns empty for a bare file name, which is written to the
            // current folder.
            if (!string.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);

            // The extension without its dot: "C:\out\clip.MP4" gives "MP4", and the case is
            // lowered later in GetCodecParamsAsync. A path with no extension gives an empty
            // string, which reaches the default H.264 branch.
            string format = Path.GetExtension(outputFile).TrimStart('.');

            bool outputIsAudio =
            // Video -> audio-only
            format == "mp3"
            || format == "aac"
            || format == "wav"
            || format == "flac"
            || format == "m4a"
            || format == "m4b"
            || format == "m4r"
            || format == "mka"
            || format == "aiff"
            || format == "aif"
            || format == "ac3"
            || format == "opus"
            || format == "ogg"
            || format == "wma"
            || format == "dts"
            || format == "mp2"
            || format == "amr";
            _currentConversion = FFmpeg.Conversions.New();
            var conversion = _currentConversion;

            // The highest value the animation has finished reaching. The next event's loop starts
            // from it and reports it again, so moving from 40 to 47 reports 40 through 47.
            int lastReportedProgress = 0;
            // Events that arrive while an animation runs are dropped. The first event after it
            // ends climbs from lastReportedProgress to that event's newer target, so no ground is
            // lost.
            bool isAnimating = false;
            // Set under the lock once conversion.Start has returned, so no animation step can
            // report after the final 100.
            bool conversionEnded = false;
            // Shared by the animation steps and the finally block after Start, so that setting
            // conversionEnded and reporting a step can never interleave.
            var progressLock = new object();

            conversion.OnProgress += async (sender, args) =>
            {
                if (isAnimating)
                    return;
                isAnimating = true;
                try
                {
                    int target;
                    if (demoMode)
                    {
                        // In demo mode, map the 15-second window to 0->95% based
                        // on how much FFmpeg has actually consumed.
                        double cappedSeconds = 15.0;
                        double elapsedSeconds = args.Duration.TotalSeconds;
                        // Example: 6 seconds processed gives 6 / 15 * 100 = 40. Anything from 15
                        // seconds up gives 100 or more, which is capped to 95.
                        target = (int)Math.Min(95.0, (elapsedSeconds / cappedSeconds) * 100.0);
                    }
                    else
                    {
                        // Normal mode: trust FFmpeg's own percentage.
                        target = Math.Min(args.Percent, 95);
                    }

                    // Animate up one percentage point at a time for a smooth bar
                    for (int i = lastReportedProgress; i <= target; i++)
                    {
                        lock (progressLock)
                        {
                            if (conversionEnded)
                                return;
                            progress?.Report(i);
                        }
                        // The 2 ms pause per point makes a climb from 0 to 95 take at least about
                        // 190 ms. Cancelling the token ends the pause with
                        // OperationCanceledException, which the catch below absorbs.
                        await Task.Delay(2, cancellationToken);
                    }

                    // Max stops the value from moving down when FFmpeg reports a lower percentage;
                    // in that case the loop above does not run at all. An early return on
                    // conversionEnded skips this line.
                    lastReportedProgress = Math.Max(lastReportedProgress, target);
                }
                // A Stop during the delay only ends the animation: an exception leaving this async
                // void handler would end the program, and conversion.Start reports the cancellation.
                catch (OperationCanceledException) { }
                finally
                {
                    // Cleared in finally so that an exception or an early return cannot block
                    // every later event.
                    isAnimating = false;
                }
            };
            // Built before any parameter is added. It may probe the input again to decide scaling
            // and subtitle handling.
            string codec = await GetCodecParamsAsync(
               inputFile,
             format, resolution, bitrate, dvStandard, threeGpResolution);
            loggers.CLogger.GetObject().WriteLog($"Converting '{inputFile}' -> '{outputFile}' | resolution='{resolution}' | codec params='{codec}'");
            // Parameters are added in ffmpeg command order: input, codec and filter options,
            // optional duration limit, then the output path. Output options must come before the
            // output path they apply to.
            conversion.AddParameter($"-i \"{inputFile}\"");

            conversion.AddParameter(codec);

            if (demoMode)
            {
                // Placed after the codec parameters, this limits the output to 15 seconds even
                // where they carry their own -t (m4r), since ffmpeg takes the last one; the
                // progress mapping above relies on the same window.
                conversion.AddParameter("-t 15");
            }

            // Quoted so that a path containing spaces stays a single argument.
            conversion.AddParameter($"\"{outputFile}\"");
            // Lets ffmpeg replace an existing file at outputFile instead of stopping to ask.
            conversion.SetOverwriteOutput(true);

            try
            {
                loggers.CLogger.GetObject().WriteLog("Command: " + codec);
                await conversion.Start(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged, so a cancellation shows no error box and still reaches the
                // caller.
                throw;
            }
            catch (Exception ex)
            {
                // Shows the full exception text on screen, then rethrows so the caller still sees
                // the failure.
                MessageBox.Show(ex.ToString(), "FFmpeg Error", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation alike. After this, no animation step
                // can report, so the 100 below is the last value sent.
                lock (progressLock)
                {
                    conversionEnded = true;
                }
            }

            // ffmpeg can end without an error yet write nothing. Treating that as a failure keeps
            // 100 from being reported for a file that does not exist.
            if (!File.Exists(outputFile))
                throw new Exception($"FFmpeg finished but the output file was not created.\n\nExpected:\n{outputFile}");
            progress?.Report(100);
        }


        /// <summary>
        /// Returns one ffmpeg option string for the format. resolution, bitrate, dvStandard and
        /// threeGpResolution are label strings such as "1280x720 (720p)" or "128 Kbps", which the
        /// parse helpers turn into values.
        /// </summary>
        private async Task<string> GetCodecParamsAsync(string inputFile, string format, string resolution, string bitrate, string dvStandard, string threeGpResolution)
        {
            format = format.ToLower();

            // Computed for every format, but only branches that embed vf use it. dv and 3gp build
            // their own -vf, audio branches use -vn, and branches returning stream-copy options
            // ignore it.
            string scale = await GetScaleFilterAsync(inputFile, resolution, format);
            string audioBitrate = GetAudioBitrate(bitrate);
            // Only include the -vf preamble if there's actually a scale to apply.
            string vf = string.IsNullOrWhiteSpace(scale) ? "" : $"-vf {scale} ";

            switch (format)
            {
                case "mp4":
                case "mov":
                case "m4v":
                    // Original means copying streams without re-encoding; which streams are kept
                    // depends on the input's subtitle streams.
                    if (resolution == "Original")
                        return await GetOriginalCopyParamsAsync(inputFile, format);
                    return $"{vf}-c:v libx264 -preset superfast -crf 23 -movflags +faststart -pix_fmt yuv420p -threads 0 " + $"-c:a aac -b:a {audioBitrate}";
                case "mkv":
                    // For mkv, -map 0 keeps every stream, subtitles included, and copies them all.
                    if (resolution == "Original")
                        return "-map 0 -c copy";
                    return $"{vf}-c:v libx264 -preset superfast -crf 23 " + $"-c:a aac -b:a {audioBitrate}";
                case "f4v":
                    return $"{vf}-c:v libx264 -preset veryfast -crf 23 -threads 0 -c:a aac -b:a {audioBitrate}";
                case "avi":
                    return $"{vf}-c:v libxvid -qscale:v 7 -threads 0 -c:a libmp3lame -b:a {audioBitrate}";
                case "drc":
                    return $"{vf}-c:v dirac -threads 0 -c:a pcm_s16le";
                case "wmv":
                case "asf":
                    return $"{vf}-c:v wmv2 -b:v 8000k -threads 0 -c:a wmav2 -b:a {audioBitrate}";
                case "wtv":
                    return $"{vf} -c:v mpeg2video -b:v 8000k -threads 0 -c:a ac3 -b:a 192k";
                case "mpeg":
                case "mpg":
                case "ts":
                    // -f mpegts forces the transport stream muxer, so copying to a .mpeg or .mpg
                    // name also produces TS framing.
                    if (resolution == "Original")
                        return "-map 0 -c copy -f mpegts";
                    // Maps the first video stream and the first audio stream if there is one; the
                    // ? keeps inputs without audio from failing. -r 30 -vsync cfr makes the output
                    // a constant 30 frames per second.
                    return $"{vf}-map 0:v:0 -map 0:a:0? -r 30 -vsync cfr -c:v mpeg2video -q:v 4 -threads 0 -c:a mp2 -b:a {audioBitrate}";
                case "m2t":
                case "m2ts":
                case "mts":
                    if (resolution == "Original")
                        return "-map 0 -c copy";
                    return $"{vf}-map 0:v:0 -map 0:a:0? -r 30 -vsync cfr -c:v mpeg2video -q:v 4 -threads 0 -c:a mp2 -b:a {audioBitrate}";
                case "flv":
                    return $"{vf}-c:v flv1 -q:v 5 -threads 0 -c:a libmp3lame -b:a {audioBitrate}";
                case "swf":
                    return $"{vf}-c:v flv1 -q:v 5 -r 25 -g 25 -pix_fmt yuv420p -threads 0 -c:a libmp3lame -b:a 128k -ar 44100 -ac 2 -f swf";
                case "webm":
                    return $"{vf}-c:v libvpx -deadline realtime -cpu-used 8 -speed 8 -b:v 2M -threads 0 -c:a libvorbis -b:a {audioBitrate}";
                case "tp":
                    if (resolution == "Original")
                        return "-map 0 -c copy -f mpegts";
                    return $"{vf}-map 0:v:0 -map 0:a:0? -c:v mpeg2video -q:v 4 -threads 0 -c:a mp2 -b:a {audioBitrate} -f mpegts";
                case "vob":
                    return $"{vf}-map 0:v:0 -map 0:a:0? -c:v mpeg2video -q:v 4 -threads 0 -c:a ac3 -b:a {audioBitrate}";
                case "ogv":
                    return $"{vf} -r 25 -c:v libtheora -b:v 1000k -threads 0 -c:a libvorbis -b:a 96k";
                case "m1v":
                    return $"{vf}-c:v mpeg1video -q:v 4 -c:a mp2 -b:a {audioBitrate}";
                case "m2v":
                    return $"{vf}-c:v mpeg2video -q:v 6 -c:a mp2 -b:a {audioBitrate}";
                case "dv":
                    // Any dvStandard other than exactly "PAL", null included, gets 720x480 at
                    // 30000/1001 (about 29.97) fps. Both branches set their own size and rate and
                    // ignore vf.
                    if (dvStandard == "PAL")
                    {
                        return "-vf scale=720:576,fps=25,format=yuv411p " +
                               "-c:v dvvideo -pix_fmt yuv411p " +
                               "-c:a pcm_s16le -ar 48000 -ac 2 -f dv";
                    }
                    else
                    {
                        return "-vf scale=720:480,fps=30000/1001,format=yuv411p " +
                               "-c:v dvvideo -pix_fmt yuv411p " +
                               "-c:a pcm_s16le -ar 48000 -ac 2 -f dv";
                    }
                case "3gp":
                case "3g2":
                    {
                        // "320x240 (QVGA)" gives scale=320:240, and any unlisted label gives
                        // 176:144. This branch always scales, even when the source is already that
                        // size.
                        var (gpWidth, gpHeight) = Parse3gpResolution(threeGpResolution);
                        return $"-vf scale={gpWidth}:{gpHeight}" +
                               $" -c:v libx264 -profile:v baseline -level 3.0 -pix_fmt yuv420p " +
                               $"-c:a aac -b:a 64k -ar 44100 -ac 2";
                    }
                case "mp3":
                    return $"-vn -c:a libmp3lame -b:a {audioBitrate}";
                case "dts":
                    return $"-vn -c:a dca -strict -2";
                case "wav":
                    return $"-vn -c:a pcm_s16le";
                case "flac":
                    return $"-vn -c:a flac";
                case "mp2":
                    return $"-vn -c:a mp2 -b:a {audioBitrate}";
                case "m4a":
                case "m4b":
                case "aac":
                    return $"-vn -c:a aac -b:a {audioBitrate}";
                case "m4r":
                    // -t 30 limits the output to 30 seconds, and -f ipod forces the ipod muxer
                    // instead of leaving the choice to the extension.
                    return "-vn -map 0:a:0 -c:a aac -b:a 128k -ar 44100 -ac 2 -t 30 -movflags +faststart -f ipod";
                case "mka":
                    return $"-vn -c:a flac";
                case "aiff":
                case "aif":
                    return $"-vn -c:a pcm_s16be";
                case "ac3":
                    return $"-vn -c:a ac3 -b:a {audioBitrate}";
                case "opus":
                    return $"-vn -c:a libopus -b:a {audioBitrate}";
                case "amr":
                    return $"-vn -c:a libopencore_amrnb -ar 8000 -ac 1";
                case "ogg":
                    return $"-vn -c:a libvorbis -b:a {audioBitrate}";
                case "wma":
                    return $"-vn -c:a wmav2 -b:a {audioBitrate}";
                default:
                    // Any extension not listed above, an empty one included, is encoded to H.264
                    // with AAC audio using the ultrafast preset and crf 26.
                    return $"{vf}-c:v libx264 -preset ultrafast -crf 26 -threads 0 " +
                           $"-c:a aac -b:a {audioBitrate}";
            }
        }


        /// <summary>
        /// Builds stream-copy options for mp4, mov and m4v; only mp4 gets +faststart. It probes the
        /// input itself and returns one of three option sets depending on the subtitle streams
        /// found.
        /// </summary>
        private async Task<string> GetOriginalCopyParamsAsync(string inputFile, string format)
        {
            string movflags = (format == "mp4") ? " -movflags +faststart" : "";

            try
            {
                IMediaInfo mediaInfo = await FFmpeg.GetMediaInfo(inputFile);
                // A null subtitle list is treated the same as an empty one.
                List<ISubtitleStream> subtitleStreams = mediaInfo.SubtitleStreams?.ToList() ?? new List<ISubtitleStream>();

                // No subtitles at all — clean straight copy
                if (subtitleStreams.Count == 0)
                {
                    return "-map 0:v -map 0:a? -c:v copy -c:a copy" + movflags;
                }

                // Subtitles exist — only include -c:s if every subtitle is text/mov_text based
                bool allTextBased = subtitleStreams.All(s => TextSubtitleCodecs.Contains(s.Codec ?? ""));

                // Example: an input with one subrip and one hdmv_pgs_subtitle stream is not all
                // text, so both subtitles are left out. A stream whose codec is null never counts
                // as text.
                if (allTextBased)
                {
                    return "-map 0:v -map 0:a? -map 0:s? -c:v copy -c:a copy -c:s mov_text" + movflags;
                }

                // Bitmap subtitles (e.g. dvd_subtitle, hdmv_pgs_subtitle) can't be muxed into MP4.
                // Fall back to video + audio only rather than failing the whole conversion.
                loggers.CLogger.GetObject().WriteLog($"Skipping incompatible subtitle stream(s) in '{inputFile}' for {format} output.");
                return "-map 0:v -map 0:a? -c:v copy -c:a copy" + movflags;
            }
            catch (Exception ex)
            {
                // If we can't probe the media info, play safe and just grab video + audio
                loggers.CLogger.GetObject().WriteLog($"Could not inspect subtitle streams for '{inputFile}', falling back to video+audio only: {ex.Message}");
                return "-map 0:v -map 0:a? -c:v copy -c:a copy" + movflags;
            }
        }
        /// <summary>
        /// Returns a scale filter without the -vf flag, or an empty string when no scaling is
        /// wanted.
        /// </summary>
        private async Task<string> GetScaleFilterAsync(string inputFile, string resolution, string format)
        {
            var (targetW, targetH) = ParseResolution(resolution);

            // No explicit target resolution selected.
            if (targetW == 0 || targetH == 0)
            {
                // For legacy container formats, cap at 1080p even if the user left
                // it on Original/no size, so conversion isn't attempting to write an 8K file into a legacy container.
                if (Max1080Formats.Contains(format.ToLower()))
                {
                    // Example: Original with an avi output and a 3840x2160 source gives
                    // scale=1920:1080:flags=bilinear, an exact 1920x1080 frame. A 1280x720 source,
                    // or a failed probe, gives no filter.
                    try
                    {
                        var mediaInfo = await FFmpeg.GetMediaInfo(inputFile);
                        var video = mediaInfo.VideoStreams.FirstOrDefault();
                        if (video != null && (video.Width > 1920 || video.Height > 1080))
                        {
                            return "scale=1920:1080:flags=bilinear";
                        }
                    }
                    catch
                    {
                        // Probing for source info is best-effort — never fail the
                        // whole conversion over it. 
                    }
                }
                return "";
            }

            // Explicit target resolution: determine upscale vs downscale. 
            bool isUpscale = true;
            // isUpscale starts true, so a failed probe or an input with no video stream gets
            // Lanczos. Example: 1280x720 from a 1920x1080 source gives bilinear, while 1920x1080
            // from 1440x1080 counts as an upscale because the width grows.
            try
            {
                var mediaInfo = await FFmpeg.GetMediaInfo(inputFile);
                var videoStream = mediaInfo.VideoStreams.FirstOrDefault();
                if (videoStream != null)
                {
                    int sourceW = videoStream.Width;
                    int sourceH = videoStream.Height;
                    isUpscale = targetW > sourceW || targetH > sourceH;
                }
            }
            catch (Exception ex)
            {
                // Couldn't probe media info — default to Lanczos (quality) rather than
                // silently guessing bilinear (speed).
                loggers.CLogger.GetObject().WriteLog($"Could not probe source resolution for '{inputFile}', defaulting to Lanczos: {ex.Message}");
            }

            string flag = isUpscale ? "lanczos" : "bilinear";
            return $"scale={targetW}:{targetH}:flags={flag}";
        }

        /// <summary>
        /// Matches the exact label text. Any other value, null included, falls back to 176x144.
        /// </summary>
        private static (int w, int h) Parse3gpResolution(string resolution)
        {
            return resolution switch
            {
                "320x240 (QVGA)" => (320, 240),
                "352x288 (CIF)" => (352, 288),
                "640x480 (VGA)" => (640, 480),
                "854x480 (480p)" => (854, 480),
                _ => (176, 144), // default QCIF
            };
        }
        /// <summary>
        /// Returns (0, 0) for "Original", null or any unlisted label, and GetScaleFilterAsync
        /// treats a zero side as meaning no target size.
        /// </summary>
        private static (int w, int h) ParseResolution(string resolution)
        {
            return resolution switch
            {
                "3840x2160 (4K)" => (3840, 2160),
                "2560x1440 (1440p)" => (2560, 1440),
                "1920x1080 (1080p)" => (1920, 1080),
                "1280x720 (720p)" => (1280, 720),
                "854x480 (480p)" => (854, 480),
                _ => (0, 0)
            };
        }
        /// <summary>
        /// Maps a label such as "256 Kbps" to ffmpeg's "256k". Unlisted or null labels give "192k",
        /// and several formats ignore this value and use fixed rates.
        /// </summary>
        private string GetAudioBitrate(string bitrate)
        {
            return bitrate switch
            {
                "96 Kbps" => "96k",
                "128 Kbps" => "128k",
                "192 Kbps" => "192k",
                "256 Kbps" => "256k",
                "320 Kbps" => "320k",
                "512 Kbps" => "512k",
                _ => "192k"
            };
        }
    }
}
