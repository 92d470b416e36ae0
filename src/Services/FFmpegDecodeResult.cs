/*
 * Error-pattern hit count and raw ffmpeg stderr from one decode check.
 */
namespace PSTCompress.Services;

public class FFmpegDecodeResult
{
    public int ErrorCount { get; set; }
    public string Errors { get; set; } = "";
}
