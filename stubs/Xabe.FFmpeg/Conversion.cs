// Stand-in for Xabe.FFmpeg (its licence rules it out here): a conversion that runs ffmpeg with the
// parameters it was given, reports progress from ffmpeg's stderr and supports cancellation.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xabe.FFmpeg.Events;

namespace Xabe.FFmpeg
{
    public interface IConversion
    {
        /// <summary>
        /// Raised on ffmpeg's reader thread for every progress (time=) line it prints.
        /// </summary>
        event EventHandler<ConversionProgressEventArgs> OnProgress;

        /// <summary>
        /// Appends raw text to the command line; values with spaces must come quoted.
        /// </summary>
        IConversion AddParameter(string parameter);

        IConversion SetOverwriteOutput(bool overwrite);

        /// <summary>
        /// Runs ffmpeg to the end. Cancelling kills it and throws OperationCanceledException;
        /// a non-zero exit code throws with ffmpeg's error output in the message.
        /// </summary>
        Task Start(CancellationToken cancellationToken);
    }

    internal sealed class Conversion : IConversion
    {
        private const int MaxErrorLines = 40;
        private static readonly Regex DurationPattern = new Regex(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
        private static readonly Regex TimePattern = new Regex(@"time=\s*(-?)(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");

        private readonly string _ffmpegPath;
        private readonly List<string> _parameters = new List<string>();
        private bool _overwriteOutput;

        public Conversion(string ffmpegPath)
        {
            _ffmpegPath = ffmpegPath;
        }

        public event EventHandler<ConversionProgressEventArgs> OnProgress;

        public IConversion AddParameter(string parameter)
        {
            if (!string.IsNullOrWhiteSpace(parameter))
            {
                _parameters.Add(parameter.Trim());
            }
            return this;
        }

        public IConversion SetOverwriteOutput(bool overwrite)
        {
            _overwriteOutput = overwrite;
            return this;
        }

        public async Task Start(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string arguments = string.Join(" ", _parameters);
            if (_overwriteOutput)
            {
                arguments = "-y " + arguments;
            }

            var startInfo = new ProcessStartInfo(_ffmpegPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            var errorLines = new Queue<string>();
            TimeSpan inputLength = TimeSpan.Zero;

            using var process = new Process { StartInfo = startInfo };

            // stdout is read only so ffmpeg never blocks on a full pipe.
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                {
                    return;
                }

                Match time = TimePattern.Match(e.Data);
                if (time.Success)
                {
                    TimeSpan processed = time.Groups[1].Value == "-" ? TimeSpan.Zero : ParseTime(time);
                    int percent = 0;
                    if (inputLength > TimeSpan.Zero)
                    {
                        percent = (int)Math.Clamp(processed.TotalSeconds * 100.0 / inputLength.TotalSeconds, 0.0, 100.0);
                    }
                    OnProgress?.Invoke(this, new ConversionProgressEventArgs(processed, percent));
                    return;
                }

                // The first input's "Duration:" line gives the length that percentages refer to.
                Match duration = DurationPattern.Match(e.Data);
                if (duration.Success && inputLength == TimeSpan.Zero)
                {
                    inputLength = ParseTime(duration);
                }

                errorLines.Enqueue(e.Data);
                if (errorLines.Count > MaxErrorLines)
                {
                    errorLines.Dequeue();
                }
            };

            process.Start();
            // ffmpeg reads keys such as 'q' from stdin; give it an empty one.
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // It had already exited.
                }
                catch (Win32Exception)
                {
                }
                await process.WaitForExitAsync(CancellationToken.None);
                throw new OperationCanceledException("The ffmpeg conversion was cancelled.", cancellationToken);
            }

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"ffmpeg exited with code {process.ExitCode}.{Environment.NewLine}"
                    + $"Arguments: {arguments}{Environment.NewLine}{Environment.NewLine}"
                    + string.Join(Environment.NewLine, errorLines));
            }
        }

        /// <summary>
        /// The last three groups of the match hold hours, minutes and seconds (with fraction).
        /// </summary>
        private static TimeSpan ParseTime(Match match)
        {
            int first = match.Groups.Count - 3;
            int hours = int.Parse(match.Groups[first].Value, CultureInfo.InvariantCulture);
            int minutes = int.Parse(match.Groups[first + 1].Value, CultureInfo.InvariantCulture);
            double seconds = double.Parse(match.Groups[first + 2].Value, CultureInfo.InvariantCulture);
            return new TimeSpan(hours, minutes, 0) + TimeSpan.FromSeconds(seconds);
        }
    }
}
