/*
 * Owns one MediaPlayer and at most one current media and input pair, which is replaced when
 * another source is played. PlayAsync and StopAsync serialize through a one-slot semaphore, and
 * StopInside relies on its caller holding it. PlayAsync waits for either Playing or
 * EncounteredError before it applies the preferred rate. Any failure tears down the media it just
 * created. SetRate, Skip and Pause act on the player directly, without the gate.
 */
using LibVLCSharp.Shared;
using VaultMedia.Core;
using VaultMedia.Library;

namespace VaultMedia.Playback;

public sealed class PlaybackController : IAsyncDisposable
{
    private readonly LibVLC _vlc;
    private readonly SemaphoreSlim _gate = new(1);
    private Media? _media;
    private EncryptedMediaInput? _input;

    public PlaybackPreferences Preferences { get; set; } = new();
    public MediaPlayer Player { get; }
    public Exception? InputError => _input?.LastError;
    public bool HasMedia => _media is not null;

    public PlaybackController(LibVLC engine)
    {
        _vlc = engine;
        Player = new MediaPlayer(engine) { EnableHardwareDecoding = true };
    }

    public async Task PlayAsync(MediaSource source, ReadOnlyMemory<char> password, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            // The stream is built on the thread pool. It is not yet stored in a field, so it is
            // disposed here if cancellation or stopping the previous media throws.
            var stream = await Task.Run(() => new EncryptedMediaStream(source.Open(), password.Span, leaveOpen: false), token);
            try
            {
                token.ThrowIfCancellationRequested();
                await StopInside();
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            _input = new EncryptedMediaInput(stream);
            _media = new Media(_vlc, _input);
            _media.AddOption(":no-metadata-network-access");
            // Continuations run asynchronously, so the awaiting code does not resume inside
            // LibVLC's event handler.
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Started(object? _, EventArgs __) => started.TrySetResult();
            void Failed(object? _, EventArgs __) => started.TrySetException(new IOException("播放引擎无法解码该媒体。"));
            Player.Playing += Started;
            Player.EncounteredError += Failed;
            try
            {
                if (!Player.Play(_media)) throw new IOException("无法开始播放。");
                // A timeout after 15 seconds or a cancellation throws into the catch below, which
                // stops the new media.
                await started.Task.WaitAsync(TimeSpan.FromSeconds(15), token);
                // A nonzero result from SetRate counts as failure, so a rate the media rejects
                // ends this playback attempt.
                if (Player.SetRate(Preferences.Validate().Rate) != 0) throw new IOException("该媒体不支持所选倍速。");
            }
            catch
            {
                await StopInside();
                throw;
            }
            finally
            {
                // The handlers are removed on every exit path, so later player events cannot
                // complete this attempt's task.
                Player.Playing -= Started;
                Player.EncounteredError -= Failed;
            }
        }
        finally { _gate.Release(); }
    }

    public bool SetRate(float rate)
    {
        // Only listed rates are accepted. With no media loaded, the rate is just stored and
        // applied at the next PlayAsync.
        if (!PlaybackPreferences.Rates.Contains(rate)) return false;
        if (HasMedia && Player.SetRate(rate) != 0) return false;
        Preferences = Preferences with { Rate = rate };
        return true;
    }

    public void Skip(int direction)
    {
        if (!HasMedia || !Player.IsSeekable) return;
        // Time and Length are in milliseconds. The target position comes from the preferences.
        Player.Time = Preferences.SeekTarget(Player.Time, Player.Length, direction);
    }

    public void Pause()
    {
        if (HasMedia) Player.Pause();
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try { await StopInside(); }
        finally { _gate.Release(); }
    }

    private async Task StopInside()
    {
        // Stopping the input first makes further Read and Seek callbacks fail while the player
        // winds down.
        _input?.RequestStop();
        // Player.Stop runs off the caller's thread.
        await Task.Run(Player.Stop);
        // The media is detached before it is disposed. Disposing the input last also disposes its
        // stream.
        Player.Media = null;
        _media?.Dispose();
        _media = null;
        _input?.Dispose();
        _input = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping goes through the gate, so disposal waits for any PlayAsync in progress before
        // the gate itself is disposed.
        await StopAsync();
        Player.Dispose();
        _gate.Dispose();
    }
}
