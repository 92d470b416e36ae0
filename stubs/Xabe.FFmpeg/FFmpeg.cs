// Stand-in for Xabe.FFmpeg (its licence rules it out here): a small working replacement that runs
// ffmpeg and hands probing on to FFMpegCore. This file holds the entry point and the probe results.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FFMpegCore;

namespace Xabe.FFmpeg
{
    /// <summary>
    /// Process-wide entry point: where the executables live, probing, and new conversions.
    /// </summary>
    public static class FFmpeg
    {
        private static readonly object Sync = new object();
        private static string _executablesPath = string.Empty;
        private static string _probeFolder;

        /// <summary>
        /// Sets the folder holding ffmpeg(.exe) and ffprobe(.exe) for every later call.
        /// </summary>
        public static void SetExecutablesPath(string directoryWithFFmpegAndFFprobe)
        {
            lock (Sync)
            {
                _executablesPath = directoryWithFFmpegAndFFprobe ?? string.Empty;
                _probeFolder = null;
            }
        }

        /// <summary>
        /// Probes the file with FFMpegCore's FFProbe, using the folder given to SetExecutablesPath.
        /// </summary>
        public static async Task<IMediaInfo> GetMediaInfo(string fileName)
        {
            var options = new FFOptions { BinaryFolder = GetProbeFolder() };
            IMediaAnalysis analysis = await FFProbe.AnalyseAsync(fileName, options);
            return new MediaInfo(analysis);
        }

        public static class Conversions
        {
            public static IConversion New()
            {
                return new Conversion(GetExecutablePath("ffmpeg"));
            }
        }

        /// <summary>
        /// Full path of ffmpeg.exe / ffmpeg in the folder, or the bare name so PATH is searched.
        /// </summary>
        internal static string GetExecutablePath(string name)
        {
            string folder;
            lock (Sync)
            {
                folder = _executablesPath;
            }

            if (folder.Length > 0)
            {
                foreach (string candidate in new[] { name + ".exe", name })
                {
                    string path = Path.Combine(folder, candidate);
                    if (File.Exists(path))
                    {
                        return Path.GetFullPath(path);
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// FFMpegCore looks for a plain "ffprobe" everywhere but Windows and has no option for the
        /// file name, so when the folder only has ffprobe.exe a temp folder with an "ffprobe" link
        /// to it is handed over instead.
        /// </summary>
        private static string GetProbeFolder()
        {
            lock (Sync)
            {
                if (_probeFolder != null)
                {
                    return _probeFolder;
                }

                _probeFolder = _executablesPath;
                string exe = Path.Combine(_executablesPath, "ffprobe.exe");
                if (_executablesPath.Length > 0
                    && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    && !File.Exists(Path.Combine(_executablesPath, "ffprobe"))
                    && File.Exists(exe))
                {
                    try
                    {
                        exe = Path.GetFullPath(exe);
                        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(exe)));
                        string shim = Path.Combine(Path.GetTempPath(), "xabe-ffprobe-" + hash.Substring(0, 12));
                        string link = Path.Combine(shim, "ffprobe");
                        Directory.CreateDirectory(shim);
                        if (!File.Exists(link))
                        {
                            File.CreateSymbolicLink(link, exe);
                        }
                        _probeFolder = shim;
                    }
                    catch (IOException)
                    {
                        // Without the link FFMpegCore falls back to ffprobe on the PATH.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                return _probeFolder;
            }
        }
    }

    public interface IMediaInfo
    {
        IEnumerable<IVideoStream> VideoStreams { get; }
        IEnumerable<IAudioStream> AudioStreams { get; }
        IEnumerable<ISubtitleStream> SubtitleStreams { get; }
    }

    public interface IVideoStream
    {
        int Width { get; }
        int Height { get; }
    }

    /// <summary>
    /// Callers only count audio streams, so it carries nothing.
    /// </summary>
    public interface IAudioStream
    {
    }

    public interface ISubtitleStream
    {
        /// <summary>
        /// ffprobe's codec_name, e.g. "subrip" or "hdmv_pgs_subtitle".
        /// </summary>
        string Codec { get; }
    }

    internal sealed class MediaInfo : IMediaInfo
    {
        public MediaInfo(IMediaAnalysis analysis)
        {
            VideoStreams = analysis.VideoStreams.Select(s => new VideoStreamInfo(s.Width ?? 0, s.Height ?? 0)).ToList();
            AudioStreams = analysis.AudioStreams.Select(s => new AudioStreamInfo()).ToList();
            SubtitleStreams = analysis.SubtitleStreams.Select(s => new SubtitleStreamInfo(s.CodecName)).ToList();
        }

        public IEnumerable<IVideoStream> VideoStreams { get; }
        public IEnumerable<IAudioStream> AudioStreams { get; }
        public IEnumerable<ISubtitleStream> SubtitleStreams { get; }
    }

    internal sealed class VideoStreamInfo : IVideoStream
    {
        public VideoStreamInfo(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    internal sealed class AudioStreamInfo : IAudioStream
    {
    }

    internal sealed class SubtitleStreamInfo : ISubtitleStream
    {
        public SubtitleStreamInfo(string codec)
        {
            Codec = codec;
        }

        public string Codec { get; }
    }
}
