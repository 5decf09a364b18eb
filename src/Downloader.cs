/*
 * Downloads an HTTP resource with RestSharp into a caller's stream or a file, optionally resuming
 * from a byte range, and reports each chunk written through an async callback. The chaining
 * methods set the output, callback and range before Download is called. Download builds the Range
 * header and adjusts the expected length, then StartDownload seeks the output to the range start
 * and copies the response in 256 KB chunks. Only a file opened by WriteToFile is disposed with the
 * downloader.
 */
using RestSharp;

namespace NeocronLauncher.Common;

public class DownloaderException : Exception
{
    public DownloaderException(string message) : base(message)
    {
    }
}

public class Downloader : IDisposable, IAsyncDisposable
{
    public delegate Task AsyncBytesReadCallback(long bytes);

    /// <summary>
    /// Assigning Read also adds it to TotalRead, so the loop's per-chunk assignment keeps a running
    /// total.
    /// </summary>
    private class DownloadStats
    {
        private int _read;

        public int Read
        {
            get => _read;
            set
            {
                _read = value;
                TotalRead += value;
            }
        }

        public long TotalRead { get; private set; }
    }

    private string _url;
    private DownloadRange? _range;
    private bool _outputOwned;

    private Stream? _output;
    private AsyncBytesReadCallback? _onBytesRead;

    public Downloader(string url)
    {
        _url = url;
    }

    public Downloader WriteToStream(Stream stream)
    {
        _output = stream;
        _outputOwned = false;
        return this;
    }

    /// <summary>
    /// OpenOrCreate keeps existing bytes, so a range can continue a partial file.
    /// </summary>
    public Downloader WriteToFile(string path)
    {
        // A file opened here is owned by this class and closed when it is disposed.
        _output = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        _outputOwned = true;
        return this;
    }

    public Downloader OnBytesRead(AsyncBytesReadCallback callback)
    {
        _onBytesRead = callback;
        return this;
    }

    public Downloader WithRange(DownloadRange range)
    {
        _range = range;
        return this;
    }

    public async Task Download(long? length)
    {
        var client = new RestClient();

        try
        {
            var request = new RestRequest(_url);
            if (_range != null)
            {
                // An End of -1 sends an open-ended header; for example, Start 100 with length 1000
                // gives length 900.
                if (_range.End == -1)
                {
                    request.AddHeader("Range", $"bytes={_range.Start}-");

                    if (length != null)
                        length -= _range.Start;
                }
                else
                {
                    if (length != null && length < _range.End)
                        throw new DownloaderException("Range end goes past the content-length.");

                    // End is exclusive here but inclusive in HTTP, so Start 0 and End 500 send
                    // bytes=0-499 and give length 500.
                    request.AddHeader("Range", $"bytes={_range.Start}-{_range.End - 1}");
                    length = _range.End - _range.Start;
                }
            }

            await StartDownload(client, request, length);
        }
        finally
        {
            // The client is disposed even when the download throws.
            client.Dispose();
        }
    }

    private async Task StartDownload(RestClient client, RestRequest request, long? length)
    {
        PrepareOutputStream();

        await using var input = await client.DownloadStreamAsync(request);
        var buffer = new byte[256 * 1024]; // 256KB

        var stats = new DownloadStats();
        // ReadAsync returns 0 at end of stream, which ends the loop.
        while ((stats.Read = await input!.ReadAsync(buffer)) > 0)
        {
            await _output!.WriteAsync(buffer, 0, stats.Read);

            // Invoke callback.
            if (_onBytesRead != null)
                await _onBytesRead(stats.Read);
        }
    }

    private void PrepareOutputStream()
    {
        if (_range != null)
        {
            // Seeking to the end returns the current size, and a start past it would leave a gap.
            // For example, a 100-byte file may resume at Start 100 but not at Start 150.
            if (_output!.Seek(0, SeekOrigin.End) < _range.Start)
                throw new DownloaderException("Range start is greater than the output streams current size.");

            _output.Seek(_range.Start, SeekOrigin.Begin);
        }
    }

    // IDisposable Implementation

    public void Dispose()
    {
        // Only an output this class opened is disposed. It is then set to null so that a second
        // dispose does nothing.
        if (_output != null && _outputOwned)
        {
            _output.Dispose();
            _output = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_output != null && _outputOwned)
        {
            await _output.DisposeAsync();
            _output = null;
        }
    }
}
