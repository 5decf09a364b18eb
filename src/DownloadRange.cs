/*
 * Immutable record of start and end values, compared by value; the constructor accepts any order.
 */
namespace NeocronLauncher.Common
{
    public record DownloadRange
    {
        public long Start { get; }
        public long End { get; }

        public DownloadRange(long start, long end)
        {
            Start = start;
            End = end;
        }
    }
}
