/*
 * Declares one asynchronous conversion from an input path to an output path, with format settings,
 * integer progress reports and cancellation.
 */
namespace PSTCompress.Services
{
    public interface IVideoConverterService
    {
        Task ConvertAsync(
            string inputPath,
            string outputPath,
            string resolution,
            string bitrate,
            string dvStandard,
            bool demoMode,
            string selected3gpResolution,
            IProgress<int> progress,
            CancellationToken cancellationToken);
    }
}
