using Xunit;

namespace NeocronLauncher.Common.Tests;

public class DownloaderTests
{
    [Fact]
    public async Task DownloadsWholeContentIntoCallersStream()
    {
        var stream = new MemoryStream();
        using (var downloader = new Downloader(PatchServer.Url).WriteToStream(stream))
            await downloader.Download(null);

        Assert.Equal(PatchServer.Content, stream.ToArray());
        Assert.True(stream.CanWrite);
    }
}
