/*
 * Ties an opened reader to its source collection so that one Dispose releases both: the reader
 * first, then the collection even if disposing the reader throws.
 */
using DPUruNet;

sealed class ReaderLease : IDisposable
{
    private readonly Reader _inner;
    private readonly ReaderCollection _collection;

    public ReaderLease(Reader inner, ReaderCollection collection)
    {
        _inner = inner;
        _collection = collection;
    }

    public Reader Reader => _inner;

    public void Dispose()
    {
        try
        {
            _inner.Dispose();
        }
        finally
        {
            _collection.Dispose();
        }
    }
}
