using System.Diagnostics;

namespace PSTCompress.Tests;

/// <summary>
/// Tool folders laid out as the program expects them (ffmpeg.exe, ffprobe.exe, untrunc.exe as
/// symlinks) and sample media made with ffmpeg: a clean clip, a damaged copy, a copy cut before
/// its moov, and a reference recorded with the same encoder settings.
/// </summary>
public sealed class MediaFixture : IDisposable
{
    public const double Seconds = 4;

    public string Root { get; } = Directory.CreateTempSubdirectory("pstcompress-tests-").FullName;
    public string FfmpegFolder { get; }
    public string UntruncFolder { get; }
    public string Clean { get; }
    public string Damaged { get; }
    public string Cut { get; }
    public string Reference { get; }

    public MediaFixture()
    {
        FfmpegFolder = Directory.CreateDirectory(Path.Combine(Root, "ffmpeg")).FullName;
        File.CreateSymbolicLink(Path.Combine(FfmpegFolder, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(FfmpegFolder, "ffprobe.exe"), "/usr/bin/ffprobe");

        UntruncFolder = Directory.CreateDirectory(Path.Combine(Root, "untrunc")).FullName;
        File.CreateSymbolicLink(Path.Combine(UntruncFolder, "untrunc.exe"), Path.Combine(RepoRoot(), "stubs", "untrunc", "untrunc"));

        // Without faststart the moov is written after the mdat.
        Clean = Record("clean.mp4", "testsrc", 440, Seconds);
        Reference = Record("reference.mp4", "testsrc2", 220, 2);

        byte[] clean = File.ReadAllBytes(Clean);
        int moovStart = clean.AsSpan().IndexOf("moov"u8) - 4;

        byte[] damaged = (byte[])clean.Clone();
        new Random(1).NextBytes(damaged.AsSpan(moovStart / 2 - 2048, 4096));
        Damaged = Path.Combine(Root, "damaged.mp4");
        File.WriteAllBytes(Damaged, damaged);

        Cut = Path.Combine(Root, "cut.mp4");
        File.WriteAllBytes(Cut, clean[..moovStart]);
    }

    private string Record(string name, string pattern, int frequency, double seconds)
    {
        string output = Path.Combine(Root, name);
        var psi = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true };
        foreach (string argument in new[]
        {
            "-v", "error", "-f", "lavfi", "-i", $"{pattern}=size=320x240:rate=25",
            "-f", "lavfi", "-i", $"sine=frequency={frequency}", "-t", seconds.ToString(),
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", output
        })
            psi.ArgumentList.Add(argument);

        using var process = Process.Start(psi)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(error);
        return output;
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "untrunc")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/untrunc not found above the test assembly.");
        return dir.FullName;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>Keeps the highest value reported, synchronously.</summary>
public sealed class MaxProgress : IProgress<int>
{
    public int Max { get; private set; } = -1;
    public void Report(int value) => Max = Math.Max(Max, value);
}

/// <summary>Cancels its token when the given value is reported, synchronously.</summary>
public sealed class StopAt(int value) : IProgress<int>
{
    private readonly CancellationTokenSource _source = new();
    public CancellationToken Token => _source.Token;
    public void Report(int reported) { if (reported == value) _source.Cancel(); }
}
