/*
 * Checks the rules the jobs rest on: authentication, length checks and seeking in the encrypted
 * container, requests the encryptor refuses, seek clamping, preview cache isolation,
 * fingerprinting, and stop and error handling in the LibVLC input adapter. Each class builds its
 * files in its own TempFolder. ContainerTests encrypts 150000 random bytes in its constructor, so
 * each test starts from a fresh container that some tests then alter one byte at a time.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using VaultMedia.Core;
using VaultMedia.Library;
using VaultMedia.Playback;
using static VaultMedia.Tests.TestMedia;

namespace VaultMedia.Tests;

/// The rules and error paths that the jobs rest on.
public sealed class ContainerTests : IDisposable
{
    readonly TempFolder _temp = new();
    // Three chunks of 64 KiB, the last one short.
    readonly byte[] _plain = RandomNumberGenerator.GetBytes(150_000);
    readonly string _path;
    public ContainerTests() => _path = Encrypt(_temp.Path, "data.vmedia", _plain);
    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Overwrites exactly one byte at the given offset and leaves the file length as it was.
    /// </summary>
    void Edit(long at) { using var file = File.OpenWrite(_path); file.Position = at; file.WriteByte(0x5A); }

    [Fact]
    public void WrongPasswordAndEditedHeader_FailAuthentication()
    {
        Assert.ThrowsAny<CryptographicException>(() => new EncryptedMediaStream(_path, "wrong password"));
        // Offset 50 lies inside the first 128 bytes, which are all that an empty container holds.
        // Changing it makes even the right password fail.
        Edit(50);
        Assert.ThrowsAny<CryptographicException>(() => new EncryptedMediaStream(_path, Password));
    }

    [Fact]
    public void CutShortOrExtended_FailsTheLengthCheck()
    {
        // Removing one byte, or then adding two, makes the file size disagree with the container.
        // The constructor refuses both with InvalidDataException.
        using (var file = File.OpenWrite(_path)) file.SetLength(file.Length - 1);
        Assert.Throws<InvalidDataException>(() => new EncryptedMediaStream(_path, Password));
        using (var file = File.OpenWrite(_path)) file.SetLength(file.Length + 2);
        Assert.Throws<InvalidDataException>(() => new EncryptedMediaStream(_path, Password));
    }

    [Fact]
    public void EditedChunk_FailsItsRead_AndTheStreamStaysFaulted()
    {
        // This skips the 128-byte start and one stored chunk of 65552 bytes (65536 plain bytes
        // plus 16), which lands 10 bytes into the second stored chunk.
        Edit(128 + 65552 + 10);
        using var stream = new EncryptedMediaStream(_path, Password);
        var buffer = new byte[100];
        // The first 100 bytes come from the untouched first chunk, so they still read.
        Assert.Equal(100, stream.Read(buffer));
        stream.Position = 70_000;
        // Position 70000 falls in the second plain chunk (65536 to 131071), which is the edited
        // one.
        Assert.ThrowsAny<CryptographicException>(() => stream.Read(buffer));
        // After a failed chunk the stream refuses any further seek or read, even back into the
        // good first chunk.
        Assert.Throws<IOException>(() => stream.Seek(0, SeekOrigin.Begin));
        Assert.Throws<IOException>(() => stream.Read(buffer));
    }

    [Fact]
    public void Seeking_AcrossChunks_ReadsTheRightBytes_AndPastTheEndReadsNothing()
    {
        using var stream = new EncryptedMediaStream(_path, Password);
        var buffer = new byte[100];
        // Bytes 65500 to 65600 straddle the chunk boundary at 65536, so one read draws on two
        // chunks.
        stream.Seek(65_500, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        Assert.Equal(_plain[65_500..65_600], buffer);
        // Moving back 20 from the current 65600 gives 65580.
        stream.Seek(-20, SeekOrigin.Current);
        stream.ReadExactly(buffer.AsSpan(0, 20));
        Assert.Equal(_plain[65_580..65_600], buffer[..20]);
        // Moving back 30 from the end of 150000 gives 149970, so a 100-byte buffer receives only
        // 30 bytes.
        stream.Seek(-30, SeekOrigin.End);
        Assert.Equal(30, stream.Read(buffer));
        Assert.Equal(_plain[149_970..], buffer[..30]);
        Assert.Equal(0, stream.Read(buffer));
        // A position past the end is accepted and reads return 0. A negative target throws
        // IOException.
        stream.Position = 200_000;
        Assert.Equal(0, stream.Read(buffer));
        Assert.Throws<IOException>(() => stream.Seek(-1, SeekOrigin.Begin));
    }

    [Fact]
    public void EmptyMedia_RoundTrips()
    {
        var path = Encrypt(_temp.Path, "empty.vmedia", []);
        // Empty input produces only the 128-byte part and no chunks.
        Assert.Equal(128, new FileInfo(path).Length);
        using var stream = new EncryptedMediaStream(path, Password);
        Assert.Equal((0L, 0), (stream.Length, stream.Read(new byte[10])));
    }
}

public sealed class EncryptionRefusalTests : IDisposable
{
    readonly TempFolder _temp = new();
    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The source always holds 100 zero bytes. The length argument declares a size that may
    /// disagree with it.
    /// </summary>
    void EncryptBytes(string name, int length, string password = Password, CancellationToken token = default, IProgress<EncryptionProgress>? progress = null)
        => MediaEncryptor.EncryptStream(new MemoryStream(new byte[100]), length, _temp[name], password, Options, progress, token);

    /// <summary>
    /// Cancels the token at the first progress report, so cancellation arrives while encryption is
    /// running.
    /// </summary>
    sealed class CancelOnReport(CancellationTokenSource source) : IProgress<EncryptionProgress>
    {
        public void Report(EncryptionProgress value) => source.Cancel();
    }

    [Fact]
    public void BadRequests_AreRefused_AndLeaveNoFiles()
    {
        Assert.Throws<ArgumentException>(() => EncryptBytes("a.vmedia", 100, "1234567"));
        // An output name without the .vmedia extension is refused.
        Assert.Throws<ArgumentException>(() => EncryptBytes("a.mp4", 100));
        File.WriteAllText(_temp["taken.vmedia"], "keep");
        Assert.Throws<IOException>(() => EncryptBytes("taken.vmedia", 100));
        Assert.Equal("keep", File.ReadAllText(_temp["taken.vmedia"]));
        // The same file given twice, once through "./", is refused as both input and output.
        Assert.Throws<ArgumentException>(() => MediaEncryptor.EncryptFile(_temp["taken.vmedia"], _temp["./taken.vmedia"], Password, Options));
        // Declaring 60 bytes for a 100-byte source fails with IOException.
        Assert.Throws<IOException>(() => EncryptBytes("longer.vmedia", 60));
        using var cancel = new CancellationTokenSource();
        Assert.ThrowsAny<OperationCanceledException>(() => EncryptBytes("cancelled.vmedia", 100, token: cancel.Token, progress: new CancelOnReport(cancel)));
        // After every refusal and the cancellation, only the file that existed beforehand is left,
        // so no partial output stays behind.
        Assert.Equal([_temp["taken.vmedia"]], Directory.GetFiles(_temp.Path));
    }

    [Fact]
    public async Task BatchWithAShortPassword_ThrowsBeforeMakingTheOutputFolder()
    {
        // The password is checked before the output folder is created.
        await Assert.ThrowsAsync<ArgumentException>(() => BatchEncryptor.RunAsync([], _temp["out"], "short".AsMemory()));
        Assert.False(Directory.Exists(_temp["out"]));
    }
}

public sealed class LibraryRuleTests : IDisposable
{
    readonly TempFolder _temp = new();
    public void Dispose() => _temp.Dispose();

    [Fact]
    public void SeekTarget_StaysWithinTheMedia_AndWithUnknownLengthOnlyClampsAtZero()
    {
        var preferences = new PlaybackPreferences { SeekSeconds = 10 };
        // 3000 − 10000 is clamped to 0, and 55000 + 10000 is clamped to 59999, one below the
        // length.
        Assert.Equal(0, preferences.SeekTarget(3000, 60_000, -1));
        Assert.Equal(59_999, preferences.SeekTarget(55_000, 60_000, 1));
        // The current time of 90000 is first clamped to 59999, and 59999 − 10000 gives 49999.
        Assert.Equal(49_999, preferences.SeekTarget(90_000, 60_000, -1));
        Assert.Equal(0, preferences.SeekTarget(-500, 0, -1));
        // A length of −1 sets no upper bound: 80000 + 10000 stays 90000.
        Assert.Equal(90_000, preferences.SeekTarget(80_000, -1, 1));
    }

    [Fact]
    public void PreviewCache_ReadsOnlyItsOwnEntries_UnderTheirOwnFingerprint()
    {
        string first = new('A', 64), second = new('b', 64);
        var preview = new MediaPreview(2, 1, 1234, "video", [1, 2, 3, 4, 5, 6, 7, 8]);
        using (var cache = new PreviewCache(_temp.Path, Password))
        {
            cache.Write(first, preview);
            Assert.Equal(preview.Pixels, cache.Read(first)!.Pixels);
            // A copy of the first entry, renamed for the upper-cased second fingerprint, must not
            // be returned for that fingerprint.
            File.Copy(Path.Combine(_temp.Path, first + ".vthumb"), Path.Combine(_temp.Path, second.ToUpperInvariant() + ".vthumb"));
            Assert.Null(cache.Read(second));
            // A key that climbs out of the folder and a 64-character key of 'g' are both refused
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => cache.Read("../" + first[3..]));
            Assert.Throws<ArgumentException>(() => cache.Write(new string('g', 64), preview));
        }
        using var other = new PreviewCache(_temp.Path, "another password");
        // The same folder read with another password yields nothing.
        Assert.Null(other.Read(first));
    }

    [Fact]
    public void Fingerprint_RefusesAFileThatIsNotAContainer()
    {
        // The file has the .vmedia extension but holds 200 zero bytes, and fingerprinting checks
        // the content.
        File.WriteAllBytes(_temp["plain.vmedia"], new byte[200]);
        Assert.Throws<InvalidDataException>(() => MediaSource.FromPath(_temp["plain.vmedia"]).Fingerprint());
    }
}

public sealed class MediaInputTests : IDisposable
{
    readonly TempFolder _temp = new();
    /// <summary>
    /// The unmanaged 4096-byte buffer is handed to Read as a pointer and freed in Dispose.
    /// </summary>
    readonly nint _buffer = Marshal.AllocHGlobal(4096);
    public void Dispose() { Marshal.FreeHGlobal(_buffer); _temp.Dispose(); }

    /// <summary>
    /// Builds a container of 5000 zero bytes and, when an offset is given, changes that single byte
    /// before opening it.
    /// </summary>
    EncryptedMediaInput Input(long editAt = -1)
    {
        var path = Encrypt(_temp.Path, "m.vmedia", new byte[5000]);
        if (editAt >= 0) using (var file = File.OpenWrite(path)) { file.Position = editAt; file.WriteByte(1); }
        return new(new EncryptedMediaStream(path, Password));
    }

    [Fact]
    public void AfterRequestStop_ReadAndSeekFail()
    {
        using var input = Input();
        // Open reports the plain size, 5000 bytes, not the size of the file.
        Assert.True(input.Open(out var size));
        Assert.Equal(5000UL, size);
        Assert.Equal(4096, input.Read(_buffer, 4096));
        input.RequestStop();
        // After RequestStop, Read signals failure with −1 and Seek returns false.
        Assert.Equal(-1, input.Read(_buffer, 4096));
        Assert.False(input.Seek(0));
    }

    [Fact]
    public void ReadError_IsKeptInLastError()
    {
        // Byte 200 lies in the first chunk, after the header.
        using var input = Input(editAt: 200);
        // The failure comes back as −1, and the exception is kept in LastError for the caller.
        Assert.Equal(-1, input.Read(_buffer, 4096));
        Assert.IsAssignableFrom<CryptographicException>(input.LastError);
    }
}
