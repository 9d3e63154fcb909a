/*
 * Produces a preview for an encrypted source. It uses the cached result for the source fingerprint
 * when one exists; otherwise it decodes a 256x144 BGRA frame, or an audio preview when the media
 * has tracks but none is video. A one-slot semaphore allows one lookup or decode at a time.
 * Decoding drives a private MediaPlayer whose video callbacks write into unmanaged memory. A lock
 * shared by the callbacks keeps the copy from overlapping a frame write.
 */
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using VaultMedia.Core;
using VaultMedia.Library;

namespace VaultMedia.Playback;

public sealed class PreviewService(LibVLC engine, PreviewCache cache)
{
    private readonly SemaphoreSlim _worker = new(1);
    /// <summary>
    /// 256 pixels times 4 bytes gives a 1024-byte row, and a whole frame is 147,456 bytes.
    /// </summary>
    private const int Width = 256, Height = 144;

    public async Task<MediaPreview?> GetAsync(MediaSource source, ReadOnlyMemory<char> password, CancellationToken token)
    {
        await _worker.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            var identity = await Task.Run(source.Fingerprint, token);
            // A cache hit returns without opening or decrypting the source.
            var cached = cache.Read(identity);
            if (cached is not null) return cached;
            var generated = await DecodeAsync(source, password, token);
            // A cancellation that arrives after decoding throws here, so the result is neither
            // cached nor returned.
            token.ThrowIfCancellationRequested();
            cache.Write(identity, generated);
            return generated;
        }
        finally { _worker.Release(); }
    }

    private async Task<MediaPreview?> DecodeAsync(MediaSource source, ReadOnlyMemory<char> password, CancellationToken token)
    {
        using var stream = await Task.Run(() => new EncryptedMediaStream(source.Open(), password.Span, leaveOpen: false), token);
        using var input = new EncryptedMediaInput(stream);
        using var media = new Media(engine, input);
        // No audio, no subtitles and software decoding, because only a video frame is wanted.
        media.AddOption(":no-audio"); media.AddOption(":no-spu"); media.AddOption(":avcodec-hw=none");
        using var player = new MediaPlayer(engine);
        // One unmanaged frame buffer is used for every decoded frame. It is freed only in the
        // finally block, after the player has stopped.
        nint pixels = Marshal.AllocHGlobal(Width * Height * 4);
        var capture = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        object frameGate = new();
        int copied = 0;
        // The lock callback holds frameGate while LibVLC writes a frame and points plane 0 at the
        // shared buffer.
        MediaPlayer.LibVLCVideoLockCb? locker = (_, planes) => { Monitor.Enter(frameGate); Marshal.WriteIntPtr(planes, pixels); return nint.Zero; };
        MediaPlayer.LibVLCVideoUnlockCb? unlocker = (_, _, _) => Monitor.Exit(frameGate);
        MediaPlayer.LibVLCVideoDisplayCb? display = (_, _) =>
        {
            // CompareExchange switches copied from 0 to 1 once, so only the first displayed frame
            // is copied and later frames return at once.
            if (Interlocked.CompareExchange(ref copied, 1, 0) != 0) return;
            lock (frameGate)
            {
                var buffer = new byte[Width * Height * 4];
                Marshal.Copy(pixels, buffer, 0, buffer.Length);
                for (int i = 3; i < buffer.Length; i += 4) buffer[i] = 255; // RV32 alpha byte is padding.
                capture.TrySetResult(buffer);
            }
        };
        void Started(object? _, EventArgs __) => started.TrySetResult();
        // An error completes both tasks, so whichever wait is pending fails instead of timing out.
        void Failed(object? _, EventArgs __)
        {
            var error = new IOException("无法读取预览图。");
            started.TrySetException(error);
            capture.TrySetException(error);
        }
        // RV32 with a 1024-byte pitch, matching the buffer allocated above.
        player.SetVideoFormat("RV32", Width, Height, Width * 4);
        player.SetVideoCallbacks(locker, unlocker, display);
        player.Playing += Started; player.EncounteredError += Failed;
        try
        {
            if (!player.Play(media)) throw new IOException("无法开始读取预览。");
            await started.Task.WaitAsync(TimeSpan.FromSeconds(8), token);
            // The audio result is chosen only when tracks are known and none is video; an empty
            // track list still waits for a frame. A negative length is clamped to 0.
            if (media.Tracks.Length != 0 && media.Tracks.All(t => t.TrackType != TrackType.Video))
                return MediaPreview.Audio(Math.Max(0, player.Length));
            // This second wait of up to 8 seconds is for the first copied frame, after the 8
            // seconds allowed for starting.
            var bgra = await capture.Task.WaitAsync(TimeSpan.FromSeconds(8), token);
            return new MediaPreview(Width, Height, Math.Max(0, player.Length), "video", bgra);
        }
        finally
        {
            // The input and player are stopped before the buffer is freed, so no callback writes
            // into released memory.
            input.RequestStop();
            await Task.Run(player.Stop);
            Marshal.FreeHGlobal(pixels);
            // Keeps the callback delegates reachable until the player has stopped, because native
            // code holds only their function pointers.
            GC.KeepAlive(locker); GC.KeepAlive(unlocker); GC.KeepAlive(display);
        }
    }
}
