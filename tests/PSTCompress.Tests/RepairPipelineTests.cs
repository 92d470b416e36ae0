/*
 * Exercises each stage of the analysis and repair pipeline against the shared MediaFixture media:
 * probing, decode validation, standard and deep repair, reference repair with untrunc, and raw
 * recovery of a file cut before its moov. xUnit builds one MediaFixture for the whole class, so
 * every test reads the same clean, damaged, cut and reference files and must leave them unchanged.
 * Repairs land in WorkingFolder folders that each test removes in a finally block, so a failed
 * assertion still cleans up.
 */
using Xunit;
using System.Text.Json;
using PSTCompress.Services;

namespace PSTCompress.Tests;

/// <summary>Each job of ViewPageViewModel's analysis and repair pipeline, through its service.</summary>
public class RepairPipelineTests : IClassFixture<MediaFixture>
{
    private readonly MediaFixture _media;
    private readonly FFprobeService _ffprobe;

    public RepairPipelineTests(MediaFixture media)
    {
        _media = media;
        _ffprobe = new FFprobeService(media.FfmpegFolder);
    }

    [Fact]
    public async Task Analysis_ProbesDurationAndStreams_AndFindsDecodeErrorsOnlyInDamagedFile_OrFails()
    {
        double? duration = await _ffprobe.GetDurationSecondsAsync(_media.Clean);
        // The 4-second clip must probe within 3.9 to 4.1 seconds; reading Value throws if probing
        // returned null.
        Assert.InRange(duration!.Value, MediaFixture.Seconds - 0.1, MediaFixture.Seconds + 0.1);
        // StreamTypesAsync sorts the codec types, so audio comes before video whatever the stream
        // order in the file.
        Assert.Equal(new[] { "audio", "video" }, await StreamTypesAsync(_media.Clean));

        var validator = new FFmpegValidationService(_media.FfmpegFolder);
        // The clean clip must decode with zero errors, while the damaged copy, with 4096 random
        // bytes in its media data, must report at least one.
        Assert.Equal(0, (await validator.ValidateAsync(_media.Clean, duration.Value)).ErrorCount);
        Assert.True((await validator.ValidateAsync(_media.Damaged, duration.Value)).ErrorCount > 0);

        // An ffmpeg that cannot start is a failed check, not a clean file.
        string broken = Directory.CreateDirectory(Path.Combine(_media.Root, "broken-ffmpeg")).FullName;
        // An empty file named ffmpeg.exe exists but cannot run; ThrowsAnyAsync also accepts any
        // exception type derived from Exception.
        File.WriteAllText(Path.Combine(broken, "ffmpeg.exe"), "");
        await Assert.ThrowsAnyAsync<Exception>(() => new FFmpegValidationService(broken).ValidateAsync(_media.Clean));
    }

    [Fact]
    public async Task StandardRepair_CopiesStreamsIntoManagedFolder()
    {
        // As the page does: the standard repair gets the probed duration, the deep repair null.
        double? duration = await _ffprobe.GetDurationSecondsAsync(_media.Damaged);
        var progress = new MaxProgress();
        string? repaired = await new VideoRepairService(_media.FfmpegFolder)
            .RepairAsync(_media.Damaged, "Minor Corrupt", duration, progress, CancellationToken.None, false);

        try
        {
            Assert.NotNull(repaired);
            Assert.True(WorkingFolder.IsManagedFolder(Path.GetDirectoryName(repaired)));
            Assert.Equal(".mp4", Path.GetExtension(repaired));
            Assert.Equal(new[] { "audio", "video" }, await StreamTypesAsync(repaired!));
            // The damaged clip's stream copy is allowed a looser 3.5 to 4.5 seconds than the clean
            // probe.
            Assert.InRange((await _ffprobe.GetDurationSecondsAsync(repaired!))!.Value, 3.5, 4.5);
            // MaxProgress keeps the highest report synchronously, so 100 shows the repair reported
            // completion.
            Assert.Equal(100, progress.Max);
        }
        finally
        {
            WorkingFolder.Delete(Path.GetDirectoryName(repaired));
        }
    }

    [Fact]
    public async Task DeepRepair_ReencodesDamagedFileIntoOneThatDecodesCleanly()
    {
        string? repaired = await new VideoRepairService(_media.FfmpegFolder)
            .RepairAsync(_media.Damaged, "Major Corrupt", null, new MaxProgress(), CancellationToken.None, false);

        try
        {
            Assert.NotNull(repaired);
            Assert.InRange((await _ffprobe.GetDurationSecondsAsync(repaired!))!.Value, 3.5, 4.5);
            // The deep repair got no duration, so validation is given the known 4 seconds; zero
            // errors shows the re-encode left nothing undecodable.
            var errors = await new FFmpegValidationService(_media.FfmpegFolder).ValidateAsync(repaired!, 4);
            Assert.Equal(0, errors.ErrorCount);
        }
        finally
        {
            WorkingFolder.Delete(Path.GetDirectoryName(repaired));
        }
    }

    [Fact]
    public async Task ReferenceRepair_ReturnsUntruncOutputFromManagedFolder()
    {
        string? repaired = await new ReferenceRepairService(_media.UntruncFolder, _media.FfmpegFolder)
            .RepairAsync(_media.Damaged, _media.Reference, false, CancellationToken.None);

        try
        {
            Assert.NotNull(repaired);
            Assert.True(WorkingFolder.IsManagedFolder(Path.GetDirectoryName(repaired)));
            Assert.Contains("video", await StreamTypesAsync(repaired!));
        }
        finally
        {
            WorkingFolder.Delete(Path.GetDirectoryName(repaired));
        }
    }

    [Fact]
    public async Task ReferenceRepair_WithoutUntrunc_ReturnsNull()
    {
        // The no-untrunc folder is never created, so untrunc.exe is absent and the service must
        // return null rather than throw.
        var service = new ReferenceRepairService(Path.Combine(_media.Root, "no-untrunc"), _media.FfmpegFolder);

        Assert.Null(await service.RepairAsync(_media.Damaged, _media.Reference, false, CancellationToken.None));
    }

    [Fact]
    public async Task AvccRecovery_RebuildsFileWithoutMoovFromReference_NeedsOne_AndStopsOnCancel()
    {
        var service = new RawNalRecoveryService(_media.FfmpegFolder);
        var progress = new MaxProgress();

        // The Cut file ends before its moov, so recovery relies on the reference clip recorded
        // with the same encoder settings.
        string? recovered = await service.RecoverAsync(_media.Cut, _media.Reference, null, progress, CancellationToken.None);
        try
        {
            Assert.NotNull(recovered);
            // Every frame came back, across the interleaved audio.
            Assert.InRange((await _ffprobe.GetDurationSecondsAsync(recovered!))!.Value, MediaFixture.Seconds - 0.2, MediaFixture.Seconds + 0.2);
            Assert.Equal(100, progress.Max);
        }
        finally
        {
            // The recovered output is deleted by its file path rather than through WorkingFolder.
            if (recovered != null) File.Delete(recovered);
        }

        // Without a reference the result is null, yet an already-cancelled token still throws, so
        // cancellation is checked before that null result.
        Assert.Null(await service.RecoverAsync(_media.Cut, null, null, null, CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.RecoverAsync(_media.Cut, null, null, null, new CancellationToken(true)));

        // A stop reported at 80 lands in the audio step, which ends the recovery too.
        var stopAt80 = new StopAt(80);
        // StopAt cancels its token inside Report when 80 arrives, so cancellation strikes mid-run
        // rather than before the start.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.RecoverAsync(_media.Cut, _media.Reference, null, stopAt80, stopAt80.Token));
    }

    private async Task<string[]> StreamTypesAsync(string file)
    {
        using JsonDocument json = await _ffprobe.AnalyzeAsync(file);
        // ToArray copies the codec_type strings out before the using declaration disposes the
        // JsonDocument, and sorting makes the result comparable with fixed arrays.
        return json.RootElement.GetProperty("streams").EnumerateArray()
            .Select(stream => stream.GetProperty("codec_type").GetString()!)
            .Order()
            .ToArray();
    }
}
