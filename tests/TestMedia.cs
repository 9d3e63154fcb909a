/*
 * Makes test media in code, provides temporary folders and creates the one LibVLC engine. Video
 * and Wav build small media byte arrays, Encrypt writes them as containers with the shared
 * Password and Options, and Until polls for player state that changes asynchronously.
 */
using System.Buffers.Binary;
using System.Text;
using LibVLCSharp.Shared;
using VaultMedia.Core;

namespace VaultMedia.Tests;

/// Media made in code, temporary folders and the engine shared by the LibVLC tests.
static class TestMedia
{
    public const string Password = "correct horse";
    /// <summary>
    /// The first value matches the 64 KiB chunks that the container tests count offsets by.
    /// </summary>
    public static readonly EncryptionOptions Options = new(65536, 100_000);

    /// A 64×36 YUV4MPEG2 clip of two seconds at 25 frames per second, in one colour.
    public static byte[] Video()
    {
        var data = new MemoryStream();
        data.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W64 H36 F25:1 Ip A1:1 C420jpeg\n"));
        // 50 frames at 25 per second give the two seconds.
        for (int frame = 0; frame < 50; frame++)
        {
            data.Write("FRAME\n"u8);
            data.Write(Enumerable.Repeat((byte)150, 64 * 36).ToArray());
            // 4:2:0 halves both dimensions, so each of the two colour planes is 32 × 18 = 576
            // bytes, after 64 × 36 = 2304 bytes of brightness.
            data.Write(Enumerable.Repeat((byte)60, 2 * 32 * 18).ToArray());
        }
        return data.ToArray();
    }

    /// Mono 16-bit PCM at 8 kHz, a 440 Hz tone.
    public static byte[] Wav(int seconds)
    {
        int samples = 8000 * seconds;
        // A 44-byte header plus two bytes per sample: Wav(3) has 24000 samples and so 48044 bytes.
        var data = new byte[44 + samples * 2];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(data, 0);
        // The RIFF size counts everything after its first 8 bytes: the 36 remaining header bytes
        // plus the sample data.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), 36 + samples * 2);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(data, 8);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(24), 8000);
        // Bytes per second are 8000 samples × 2 bytes = 16000, and each block is 2 bytes.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(28), 16000);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(data, 36);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(40), samples * 2);
        for (int i = 0; i < samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(44 + i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
        return data;
    }

    public static string Encrypt(string folder, string name, byte[] plain)
    {
        var path = Path.Combine(folder, name);
        MediaEncryptor.EncryptStream(new MemoryStream(plain), plain.Length, path, Password, Options);
        return path;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Checks every 50 ms for up to ten seconds, then throws TimeoutException.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached");
            await Task.Delay(50);
        }
    }
}

sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates a new uniquely named directory, and Dispose deletes it with everything
    /// in it.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("vaultmedia-").FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, true);
}

/// One engine for all LibVLC tests, made as the window makes it.
public sealed class Engine : IDisposable
{
    public LibVLC Vlc { get; }
    public Engine()
    {
        // Native LibVLC is loaded before the LibVLC instance is constructed.
        LibVLCSharp.Shared.Core.Initialize();
        Vlc = new LibVLC("--no-video-title-show", "--no-osd", "--no-snapshot-preview", "--avcodec-hw=any");
    }
    public void Dispose() => Vlc.Dispose();
}

/// <summary>
/// Ties the "engine" collection to a single Engine, which is created once for its tests and
/// disposed after the last of them.
/// </summary>
[CollectionDefinition("engine")]
public sealed class EngineCollection : ICollectionFixture<Engine>;
