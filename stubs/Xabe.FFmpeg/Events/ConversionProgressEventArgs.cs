// Stand-in for Xabe.FFmpeg (its licence rules it out here): the progress event data raised by
// the replacement's conversions while ffmpeg runs.
namespace Xabe.FFmpeg.Events
{
    public class ConversionProgressEventArgs : EventArgs
    {
        public ConversionProgressEventArgs(TimeSpan duration, int percent)
        {
            Duration = duration;
            Percent = percent;
        }

        /// <summary>
        /// How much of the input ffmpeg has processed so far (its time= value).
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Duration as a share of the input's length, 0 to 100; 0 while the length is unknown.
        /// </summary>
        public int Percent { get; }
    }
}
