/*
 * Downloads a URL into a file and prints a running byte total after each read. Optional arguments
 * give a start and end range and a length, and usage or download errors exit with 1.
 */
using NeocronLauncher.Common;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <url> <file> [<start> <end> [<length>]]");
    return 1;
}

long total = 0;
await using var downloader = new Downloader(args[0]).WriteToFile(args[1]).OnBytesRead(bytes =>
{
    total += bytes;
    Console.WriteLine($"{total} bytes");
    return Task.CompletedTask;
});
if (args.Length >= 4)
    downloader.WithRange(new DownloadRange(long.Parse(args[2]), long.Parse(args[3])));

try
{
    // A fifth argument is passed to Download as the length; with fewer arguments, null is passed.
    await downloader.Download(args.Length >= 5 ? long.Parse(args[4]) : null);
}
catch (DownloaderException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

Console.WriteLine($"{total} bytes written");
return 0;
