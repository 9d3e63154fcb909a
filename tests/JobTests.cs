/*
 * Runs each job of the program end to end on real temporary files: batch encryption, folder
 * scanning, file identity, saved settings, previews and playback control. LibraryJobTests needs no
 * engine. EngineJobTests gets the single LibVLC engine from the "engine" collection fixture, so
 * those tests run one after another on the same instance. Each test works inside a TempFolder that
 * is deleted on dispose, and most results are checked by decrypting again with
 * EncryptedMediaStream or by reading back the state of the objects the window uses.
 */
using System.Security.Cryptography;
using VaultMedia.Core;
using VaultMedia.Library;
using VaultMedia.Playback;
using static VaultMedia.Tests.TestMedia;

namespace VaultMedia.Tests;

/// One test for each job of the program, through the calls that the window makes.
public class LibraryJobTests
{
    [Fact]
    public async Task EncryptBatch_TakesTheNextFreeName_AndGoesOnAfterAFailure()
    {
        using var temp = new TempFolder();
        byte[] clip = Video(), song = Wav(1);
        File.WriteAllBytes(temp["clip.y4m"], clip);
        File.WriteAllBytes(temp["song.wav"], song);
        var output = temp["out"];
        Directory.CreateDirectory(output);
        // An existing "clip.y4m.vmedia" makes the encryptor pick "clip.y4m (1).vmedia", and the
        // later assert shows the occupied file keeps its content.
        File.WriteAllText(Path.Combine(output, "clip.y4m.vmedia"), "taken");
        // The open delegate of this source throws, so the batch must record that message for this
        // item and still go on to the third source.
        var gone = new MediaSource("gone", "gone.wav", 10, () => throw new FileNotFoundException("missing input"));

        // The failing source sits between two good ones, and results come back in input order, so
        // each is checked by index.
        var results = await BatchEncryptor.RunAsync(
            [MediaSource.FromPath(temp["clip.y4m"]), gone, MediaSource.FromPath(temp["song.wav"])],
            output, Password.AsMemory(), options: Options);

        Assert.Equal(Path.Combine(output, "clip.y4m (1).vmedia"), results[0].OutputPath);
        Assert.Equal(new BatchItemResult("gone", null, "missing input"), results[1]);
        Assert.Equal(Path.Combine(output, "song.wav.vmedia"), results[2].OutputPath);
        Assert.Equal("taken", File.ReadAllText(Path.Combine(output, "clip.y4m.vmedia")));
        // Decrypting each output with the same password must give back exactly the plain bytes
        // that went in.
        foreach (var (result, plain) in new[] { (results[0], clip), (results[2], song) })
        {
            using var stream = new EncryptedMediaStream(result.OutputPath!, Password);
            var read = new MemoryStream();
            stream.CopyTo(read);
            Assert.Equal(plain, read.ToArray());
        }
    }

    [Fact]
    public void ScanFolder_FindsOnlyContainers_AndSubFoldersWhenAsked()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp["sub"]);
        // "b.mp4" must never be found, and "sub/c.VMEDIA" is found despite its upper-case
        // extension, but only in the recursive scan.
        foreach (var name in new[] { "a.vmedia", "b.mp4", "sub/c.VMEDIA" }) File.WriteAllText(temp[name], "x");

        Assert.Equal(["a.vmedia"], FolderScanner.Scan(temp.Path, false).Select(s => s.DisplayName));
        // Sorting keeps the comparison independent of the order in which the scan returns files.
        Assert.Equal(["a.vmedia", "c.VMEDIA"], FolderScanner.Scan(temp.Path, true).Select(s => s.DisplayName).Order());
    }

    [Fact]
    public void AddFiles_GivesAFileOneId_HoweverItsPathIsWritten()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp["sub"]);
        File.WriteAllText(temp["a.vmedia"], "12345");
        var direct = MediaSource.FromPath(temp["a.vmedia"]);
        // The ".." route names the same file, so the equal ids show that the id does not depend on
        // how the path is spelled.
        var roundabout = MediaSource.FromPath(Path.Combine(temp["sub"], "..", "a.vmedia"));

        // The window drops a file that is added again by comparing these ids.
        Assert.Equal(direct.Id, roundabout.Id);
        // The size is read from the file: five bytes were written.
        Assert.Equal(("a.vmedia", 5L), (roundabout.DisplayName, roundabout.Size));
        using var reader = new StreamReader(roundabout.Open());
        Assert.Equal("12345", reader.ReadToEnd());
    }

    [Fact]
    public void Settings_SaveAndLoad_FallBackToDefaults()
    {
        using var temp = new TempFolder();
        var path = temp["data/settings.json"];
        var saved = new PlaybackPreferences { Rate = 1.5f, SeekSeconds = 15, RecursiveFolders = false, LastFolder = temp.Path };
        saved.Save(path);
        Assert.Equal(saved, PlaybackPreferences.Load(path));

        // 1.3 and 7 are not accepted as they stand, and Load turns them into 1 and 10.
        File.WriteAllText(path, """{"Rate":1.3,"SeekSeconds":7}""");
        var clamped = PlaybackPreferences.Load(path);
        Assert.Equal((1f, 10), (clamped.Rate, clamped.SeekSeconds));
        // Malformed JSON and a missing file both give an instance equal by value to a new one.
        File.WriteAllText(path, "{broken");
        Assert.Equal(new PlaybackPreferences(), PlaybackPreferences.Load(path));
        Assert.Equal(new PlaybackPreferences(), PlaybackPreferences.Load(temp["missing.json"]));
    }
}

/// <summary>
/// xUnit passes the shared Engine to the constructor and makes a new instance, with a new
/// TempFolder, for each test.
/// </summary>
[Collection("engine")]
public class EngineJobTests(Engine engine) : IDisposable
{
    readonly TempFolder _temp = new();
    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Encrypts the given bytes into the temp folder with the shared test password and wraps the
    /// resulting file as a MediaSource.
    /// </summary>
    MediaSource Encrypted(string name, byte[] plain) => MediaSource.FromPath(Encrypt(_temp.Path, name, plain));

    [Fact]
    public async Task Unlock_MakesPreviews_KeepsThemInTheCache_AndRefusesAnotherPassword()
    {
        var video = Encrypted("clip.vmedia", Video());
        var audio = Encrypted("song.vmedia", Wav(3));
        using var cache = new PreviewCache(_temp["previews"], Password);
        var previews = new PreviewService(engine.Vlc, cache);

        var frame = await previews.GetAsync(video, Password.AsMemory(), default);
        // A 256 by 144 frame at four bytes per pixel is 256 × 144 × 4 = 147456 bytes.
        Assert.Equal(("video", 256, 144, 256 * 144 * 4), (frame!.Kind, frame.Width, frame.Height, frame.Pixels.Length));
        // Skips the fourth byte of each pixel and requires another byte to be non-zero, so an
        // all-black frame fails.
        Assert.Contains(frame.Pixels.Where((_, i) => i % 4 != 3), b => b != 0);
        Assert.True(frame.DurationMs > 0);
        var sound = await previews.GetAsync(audio, Password.AsMemory(), default);
        Assert.Equal("audio", sound!.Kind);
        // The tone is three seconds long, so its duration must fall between 2500 and 3500 ms.
        Assert.InRange(sound.DurationMs, 2500, 3500);
        // The cache must hold exactly what the service returned, stored under each file's
        // fingerprint.
        Assert.Equal(frame.Pixels, cache.Read(video.Fingerprint())!.Pixels);
        Assert.Equal(sound.DurationMs, cache.Read(audio.Fingerprint())!.DurationMs);

        // A cache on the same folder with a different password must not hand back the earlier
        // preview; the request fails with CryptographicException instead.
        using var otherCache = new PreviewCache(_temp["previews"], "another password");
        var other = new PreviewService(engine.Vlc, otherCache);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => other.GetAsync(video, "another password".AsMemory(), default));
    }

    [Fact]
    public async Task Play_AppliesTheSavedRate_AndAWrongPasswordLeavesPlaybackAsItWas()
    {
        var song = Encrypted("song.vmedia", Wav(5));
        await using var playback = new PlaybackController(engine.Vlc) { Preferences = new() { Rate = 1.5f } };

        // A wrong password before anything has played leaves no media loaded.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => playback.PlayAsync(song, "wrong password".AsMemory()));
        Assert.False(playback.HasMedia);

        await playback.PlayAsync(song, Password.AsMemory());
        // Playback starts asynchronously, so the test polls until the player reports playing.
        await Until(() => playback.Player.IsPlaying);
        Assert.True(playback.HasMedia);
        Assert.Equal(1.5f, playback.Player.Rate);

        // A failed second play must leave the media that is already playing in place.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => playback.PlayAsync(song, "wrong password".AsMemory()));
        Assert.True(playback.HasMedia);
    }

    [Fact]
    public async Task Control_SkipsByTheStep_PausesRefusesUnknownRates_AndStops()
    {
        var song = Encrypted("song.vmedia", Wav(20));
        await using var playback = new PlaybackController(engine.Vlc) { Preferences = new() { SeekSeconds = 5 } };
        await playback.PlayAsync(song, Password.AsMemory());
        // Skipping is tried only once the player reports that it can seek and knows a positive
        // length.
        await Until(() => playback.Player.IsSeekable && playback.Player.Length > 0);

        // One step is SeekSeconds, 5 s. Playback keeps running, so the time may land a little past
        // 5000 ms, and the upper bound of 8000 allows for that.
        playback.Skip(1);
        await Until(() => playback.Player.Time >= 5000);
        Assert.InRange(playback.Player.Time, 5000, 8000);
        playback.Skip(-1);
        // Going back 5 s from somewhere between 5 and 8 s puts the time below 4000 ms.
        await Until(() => playback.Player.Time < 4000);

        // Pause toggles: the first call pauses, and the second call resumes.
        playback.Pause();
        await Until(() => !playback.Player.IsPlaying);
        playback.Pause();
        await Until(() => playback.Player.IsPlaying);

        // A rate of 4 is refused and changes nothing. A rate of 2 is applied to the player and
        // also saved in Preferences.
        Assert.False(playback.SetRate(4f));
        Assert.True(playback.SetRate(2f));
        Assert.Equal((2f, 2f), (playback.Player.Rate, playback.Preferences.Rate));

        await playback.StopAsync();
        Assert.False(playback.HasMedia);
        Assert.False(playback.Player.IsPlaying);
    }
}
