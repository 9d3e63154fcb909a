/*
 * Adapts an encrypted stream to LibVLC's custom media input, so the player pulls decrypted bytes
 * through the Open, Read and Seek callbacks. Each callback checks a stop flag first. Any exception
 * from the stream is stored for LastError and returned as a failure value, so it does not
 * propagate into native code. Dispose sets the stop flag before it disposes the stream.
 */
using LibVLCSharp.Shared;
using VaultMedia.Core;

namespace VaultMedia.Playback;

public sealed class EncryptedMediaInput : MediaInput
{
    private readonly EncryptedMediaStream _stream;
    /// <summary>
    /// Volatile, so a stop requested from another thread reaches the callback threads without a
    /// lock.
    /// </summary>
    private volatile bool _stop;
    private Exception? _error;
    private long _readCalls;
    private long _seekCalls;

    public EncryptedMediaInput(EncryptedMediaStream source)
    {
        _stream = source;
        CanSeek = true;
    }

    public Exception? LastError => Volatile.Read(ref _error);
    public int BufferCapacityBytes => _stream.BufferCapacityBytes;
    public long BlocksDecrypted => _stream.BlocksDecrypted;
    public long ReadCalls => Interlocked.Read(ref _readCalls);
    public long SeekCalls => Interlocked.Read(ref _seekCalls);
    public void RequestStop() => _stop = true;

    public override bool Open(out ulong size)
    {
        size = 0;
        CanSeek = true;
        if (_stop) return false;
        try
        {
            _stream.Position = 0;
            // Open rewinds to the start before it reports the length, so reopening after earlier
            // reads starts at byte 0.
            size = (ulong)_stream.Length;
            return true;
        }
        catch (Exception exception)
        {
            Volatile.Write(ref _error, exception);
            return false;
        }
    }

    public override unsafe int Read(nint buf, uint length)
    {
        // A null buffer with a nonzero length fails with -1. A zero-length request still reaches
        // the stream as an empty span.
        if (_stop || (buf == 0 && length != 0)) return -1;
        try
        {
            Interlocked.Increment(ref _readCalls);
            // Span lengths are int, so a request for 3,000,000,000 bytes is clamped to
            // int.MaxValue. The stream's return count tells LibVLC how much was filled.
            return _stream.Read(new Span<byte>((void*)buf, (int)Math.Min(length, int.MaxValue)));
        }
        catch (Exception exception)
        {
            Volatile.Write(ref _error, exception);
            return -1;
        }
    }

    public override bool Seek(ulong offset)
    {
        // Offsets above long.MaxValue cannot become a Position, so they are rejected.
        if (_stop || offset > long.MaxValue) return false;
        try
        {
            Interlocked.Increment(ref _seekCalls);
            _stream.Position = (long)offset;
            return true;
        }
        catch (Exception exception)
        {
            Volatile.Write(ref _error, exception);
            return false;
        }
    }

    public override void Close()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The flag is set before the stream is disposed, so a callback that checks it
            // afterwards fails early.
            RequestStop();
            _stream.Dispose();
        }
        base.Dispose(disposing);
    }
}
