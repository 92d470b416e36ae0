// Stand-in for Xabe.FFmpeg (its licence rules it out here): a small working replacement that runs
// ffmpeg and hands probing on to FFMpegCore. This file holds the entry point and the probe results.
using FFMpegCore;

namespace Xabe.FFmpeg
{
    /// <summary>
    /// Process-wide entry point: where the executables live, probing, and new conversions.
    /// </summary>
    public static class FFmpeg
    {
        private static string _executablesPath = string.Empty;

        /// <summary>
        /// Sets the folder holding ffmpeg.exe and ffprobe.exe for every later call.
        /// </summary>
        public static void SetExecutablesPath(string directoryWithFFmpegAndFFprobe)
        {
            _executablesPath = directoryWithFFmpegAndFFprobe ?? string.Empty;
        }

        /// <summary>
        /// Probes the file with FFMpegCore's FFProbe, using the folder given to SetExecutablesPath.
        /// </summary>
        public static async Task<IMediaInfo> GetMediaInfo(string fileName)
        {
            var options = new FFOptions { BinaryFolder = _executablesPath };
            IMediaAnalysis analysis = await FFProbe.AnalyseAsync(fileName, options);
            return new MediaInfo(analysis);
        }

        public static class Conversions
        {
            /// <summary>
            /// A conversion that runs ffmpeg.exe from the folder given to SetExecutablesPath.
            /// </summary>
            public static IConversion New()
            {
                return new Conversion(Path.Combine(_executablesPath, "ffmpeg.exe"));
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
