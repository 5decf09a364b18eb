/*
 * Runs Downloader against the in-process PatchServer and checks the bytes written to a stream or
 * file: a whole download, a closed range, resuming after existing output, per-read callbacks, and
 * a file the downloader opens itself.
 */
using Xunit;

namespace NeocronLauncher.Common.Tests;

public class DownloaderTests
{
    /// <summary>
    /// This is the array the server serves, so each expected result is sliced from it.
    /// </summary>
    private static readonly byte[] Content = PatchServer.Content;

    private static async Task Download(Stream stream, DownloadRange range, long? length = null)
    {
        using var downloader = new Downloader(PatchServer.Url).WriteToStream(stream).WithRange(range);
        await downloader.Download(length);
    }

    [Fact]
    public async Task DownloadsWholeContentIntoCallersStream()
    {
        var stream = new MemoryStream();
        using (var downloader = new Downloader(PatchServer.Url).WriteToStream(stream))
            await downloader.Download(null);

        Assert.Equal(Content, stream.ToArray());
        // Disposing the downloader must leave a stream supplied by the caller open.
        Assert.True(stream.CanWrite);
    }

    [Fact]
    public async Task ClosedRangeIsWrittenAtItsStartAndMayNotEndPastTheLength()
    {
        var stream = new MemoryStream(new byte[500]);
        // With a 500-byte zeroed stream, range 100..200 must fill bytes 100 to 199 and leave the
        // rest zero, so the end is exclusive and the stream keeps its length.
        await Download(stream, new DownloadRange(100, 200), Content.Length);

        var expected = new byte[500];
        Content[100..200].CopyTo(expected, 100);
        Assert.Equal(expected, stream.ToArray());

        var error = await Assert.ThrowsAsync<DownloaderException>(
            () => Download(new MemoryStream(), new DownloadRange(0, Content.Length + 1), Content.Length));
        Assert.Equal("Range end goes past the content-length.", error.Message);
    }

    [Fact]
    public async Task ResumeFetchesToTheEndAndMayNotStartPastTheOutput()
    {
        var stream = new MemoryStream();
        stream.Write(Content, 0, 1000);
        // End -1 fetches from 1000 onward, so the 1000 bytes already written plus the rest must
        // equal Content.
        await Download(stream, new DownloadRange(1000, -1));
        Assert.Equal(Content, stream.ToArray());

        // Start 11 lies past the end of a 10-byte stream, which must throw.
        await Assert.ThrowsAsync<DownloaderException>(() => Download(new MemoryStream(new byte[10]), new DownloadRange(11, -1)));
    }

    [Fact]
    public async Task ReportsEachReadToTheCallback()
    {
        var counts = new List<long>();
        using (var downloader = new Downloader(PatchServer.Url).WriteToStream(new MemoryStream()))
            await downloader.OnBytesRead(bytes => { counts.Add(bytes); return Task.CompletedTask; }).Download(null);

        // Content is 300 KB, so more than one callback is expected, and together they must add up
        // to the full length.
        Assert.True(counts.Count > 1);
        Assert.Equal(Content.Length, counts.Sum());
    }

    [Fact]
    public async Task ResumesIntoAFileItOpensAndCloses()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Content[..1000]);
        await using (var downloader = new Downloader(PatchServer.Url).WriteToFile(path))
            await downloader.WithRange(new DownloadRange(1000, -1)).Download(null);

        // Opening with FileShare.None works only if the downloader released the file when
        // disposed.
        File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        Assert.Equal(Content, File.ReadAllBytes(path));
        File.Delete(path);
    }
}
