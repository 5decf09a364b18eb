// Stands in for the game's patch server, which this project does not rebuild: an in-process
// ASP.NET Core server on 127.0.0.1 that serves content made in code and honours Range.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace NeocronLauncher.Common.Tests;

public static class PatchServer
{
    // 300 KB, more than the downloader's 256 KB read buffer.
    public static readonly byte[] Content = Enumerable.Range(0, 300 * 1024).Select(i => (byte)(i % 251)).ToArray();
    public static readonly string Url = Start();

    private static string Start()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapGet("/content", () => Results.Bytes(Content, enableRangeProcessing: true));
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First() + "/content";
    }
}
