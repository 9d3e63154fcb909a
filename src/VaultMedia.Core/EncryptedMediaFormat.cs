/*
 * Writes and reads a password-protected container that stores media as AES-GCM-encrypted chunks.
 * MediaEncryptor draws a random content key and has ContainerFormat build a header that wraps that
 * key under a PBKDF2-derived key. It then encrypts the source chunk by chunk, with Block deriving
 * each chunk's nonce and associated data from the header hash, chunk index and size. Output goes
 * to a uniquely named partial file that is renamed only after it is fully written and flushed.
 * EncryptedMediaStream reverses this, serving seekable reads by decrypting one chunk at a time
 * into a cached buffer under a single lock.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
namespace VaultMedia.Core;
// Magic(8), version(4), headerLen(4), chunk(4), iterations(4), length(8),
// salt(16), random(16), nonce(12), wrapped key(32), tag(16), reserved zero until 128.
// The key wrap authenticates the first 76 header bytes; each chunk binds the hash of the whole header.
internal static class ContainerFormat
{
    public const int HeaderSize = 128, TagSize = 16; public static ReadOnlySpan<byte> Magic => "VLTAV001"u8;
    /// <summary>
    /// n &amp; (n - 1) is zero only for powers of two, so 1048576 passes and 1000000 fails even
    /// though it is in range.
    /// </summary>
    public static void ValidateChunk(int n) { if (n < 65536 || n > 4194304 || (n & (n - 1)) != 0) throw new InvalidDataException("Invalid chunk size."); }
    /// <summary>
    /// One tag is added per chunk, counting a short final chunk. For example, n=2,500,000 with
    /// chunk=1,048,576 gives 2 full chunks plus 1 partial, so 128+2,500,000+48 = 2,500,176; n=0
    /// gives just 128. The checked block throws OverflowException for lengths too large to encode.
    /// </summary>
    public static long EncodedLength(long n, int chunk){ if (n<0) throw new InvalidDataException("Invalid media length."); return checked(HeaderSize + n + (n / chunk + (n % chunk != 0 ? 1 : 0)) * TagSize); }
    public static byte[] Create(long length, int chunk, int iterations, ReadOnlySpan<char> password, ReadOnlySpan<byte> contentKey)
    {
        ValidateChunk(chunk); ValidateIterations(iterations); var h = new byte[HeaderSize]; Magic.CopyTo(h);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(8), 1); BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(12), HeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(16), chunk); BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(20), iterations);
        // Fills salt, random bytes and nonce (offsets 32..75), so all 76 authenticated bytes are
        // final before the wrap.
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(24), length); RandomNumberGenerator.Fill(h.AsSpan(32, 44));
        Span<byte> k = stackalloc byte[32];
        try
        {
            PasswordKeyDerivation.Pbkdf2Sha256(password, h.AsSpan(32, 16), k, iterations);
            using var aes = new AesGcm(k, TagSize);
            // AesGcm requires ciphertext length to equal plaintext length, so contentKey must be
            // exactly 32 bytes to fill the wrapped-key slot.
            aes.Encrypt(h.AsSpan(64, 12), contentKey, h.AsSpan(76, 32), h.AsSpan(108, TagSize), h.AsSpan(0, 76));
            return h;
        }
        finally { CryptographicOperations.ZeroMemory(k); }
    }
    /// <summary>
    /// The returned key array belongs to the caller, which must zero it.
    /// </summary>
    public static (long length, int chunk, byte[] contentKey) Open(byte[] h, long fileLength, ReadOnlySpan<char> password)
    {
        // Of the reserved area, only the final four bytes are required to read as zero.
        if (h.Length != HeaderSize || !Magic.SequenceEqual(h.AsSpan(0,8)) || BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(8))!=1 || BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(12))!=HeaderSize || BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(124))!=0) throw new InvalidDataException("不是支持的加密媒体，或文件头已损坏。");
        int chunk=BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(16)); ValidateChunk(chunk); int iterations=BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(20)); ValidateIterations(iterations); long length=BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(24));
        // The stored length must reproduce the exact file size, so truncated or extended files
        // fail before the costly password derivation.
        if (EncodedLength(length,chunk)!=fileLength) throw new InvalidDataException("加密文件长度不符。");
        Span<byte> k=stackalloc byte[32]; var key=new byte[32];
        try
        {
            PasswordKeyDerivation.Pbkdf2Sha256(password, h.AsSpan(32, 16), k, iterations);
            using var aes = new AesGcm(k, TagSize);
            // A wrong password or altered authenticated bytes make Decrypt throw; the catch clears
            // the partly written key before rethrowing.
            aes.Decrypt(h.AsSpan(64, 12), h.AsSpan(76, 32), h.AsSpan(108, TagSize), key, h.AsSpan(0, 76));
            return (length, chunk, key);
        }
        catch { CryptographicOperations.ZeroMemory(key); throw; }
        finally { CryptographicOperations.ZeroMemory(k); }
    }
    /// <summary>
    /// The nonce is "DATA" plus the 8-byte chunk index. The 44-byte associated data is the 32-byte
    /// header hash, the index and the chunk size. A chunk therefore decrypts only at its own
    /// position, under its own header and at its stored size.
    /// </summary>
    public static void Block(ReadOnlySpan<byte> hash,long index,int size,Span<byte> nonce,Span<byte> aad){"DATA"u8.CopyTo(nonce);BinaryPrimitives.WriteInt64LittleEndian(nonce[4..],index);hash.CopyTo(aad);BinaryPrimitives.WriteInt64LittleEndian(aad[32..],index);BinaryPrimitives.WriteInt32LittleEndian(aad[40..],size);}
    static void ValidateIterations(int n){if(n<100_000||n>2_000_000)throw new InvalidDataException("Invalid password work factor.");}
}
public delegate void DerivePasswordKey(ReadOnlySpan<char> password, ReadOnlySpan<byte> salt, Span<byte> key, int iterations);
public static class PasswordKeyDerivation
{
    /// <summary>
    /// Both Create and Open call this settable delegate, so files written under one derivation open
    /// only under the same one.
    /// </summary>
    public static DerivePasswordKey Pbkdf2Sha256 { get; set; } = static (password, salt, key, iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, key, iterations, HashAlgorithmName.SHA256);
}
public sealed record EncryptionOptions(int ChunkSize = 1048576, int PasswordIterations = 600_000);
public readonly record struct EncryptionProgress(long CompletedBytes, long TotalBytes);
public static class MediaEncryptor
{
    public static void EncryptFile(string sourcePath, string destinationPath, ReadOnlySpan<char> password, EncryptionOptions? options = null, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Paths compare case-insensitively on Windows only, matching that platform's usual
        // file-name rules.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destinationPath), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)) throw new ArgumentException("输入输出不能是同一文件。");
        // A buffer size of 1 turns off FileStream's own buffering, since whole chunks are read at
        // once.
        using var s=new FileStream(sourcePath,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.SequentialScan);
        EncryptStream(s,s.Length,destinationPath,password,options,progress,cancellationToken);
    }
    public static void EncryptStream(Stream source, long length, string destinationPath, ReadOnlySpan<char> password, EncryptionOptions? options = null, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (password.Length < 8) throw new ArgumentException("密码至少需要 8 个字符。");
        // EncodedLength is called only for its checks, so a negative or overflowing length throws
        // before any file is created.
        options ??= new EncryptionOptions(); ContainerFormat.ValidateChunk(options.ChunkSize); ContainerFormat.EncodedLength(length, options.ChunkSize);
        string final=Path.GetFullPath(destinationPath); if(!string.Equals(Path.GetExtension(final),".vmedia",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("输出需使用 .vmedia 后缀。");
        // The later File.Move also refuses to overwrite, which covers a target that appears after
        // this check.
        if (File.Exists(final)) throw new IOException("目标已存在，不会覆盖。");
        string partial=final+"."+Guid.NewGuid().ToString("N")+".partial"; byte[] contentKey=RandomNumberGenerator.GetBytes(32), plain=null!, cipher=null!; bool partialCreated=false;
        try
        {
            // The hash covers all 128 header bytes, including the wrapped key and tag, and is
            // bound into every chunk.
            cancellationToken.ThrowIfCancellationRequested(); var header=ContainerFormat.Create(length,options.ChunkSize,options.PasswordIterations,password,contentKey); var hash=SHA256.HashData(header);
            // The raw key array is cleared as soon as the cipher object exists; the finally clears
            // it again on paths that fail earlier.
            using var aes=new AesGcm(contentKey,ContainerFormat.TagSize); CryptographicOperations.ZeroMemory(contentKey);
            // Rented arrays may be longer than requested, so every use below slices to the exact
            // count.
            plain=ArrayPool<byte>.Shared.Rent(options.ChunkSize); cipher=ArrayPool<byte>.Shared.Rent(options.ChunkSize+ContainerFormat.TagSize);
            using (var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.SequentialScan))
            {
                // The flag is set only after CreateNew succeeds, so cleanup never deletes a file
                // this call did not create.
                partialCreated=true; output.Write(header);
                Span<byte> nonce=stackalloc byte[12], aad=stackalloc byte[44]; long at=0, index=0; var timer=System.Diagnostics.Stopwatch.StartNew(); progress?.Report(new EncryptionProgress(0,length));
                // For 2,500,000 bytes at 1 MiB chunks, counts are 1,048,576, 1,048,576 and
                // 402,848. ReadExactly throws if the source ends early. Progress is reported at
                // most every 100 ms.
                while(at<length){ cancellationToken.ThrowIfCancellationRequested(); int count=(int)Math.Min(options.ChunkSize,length-at); source.ReadExactly(plain.AsSpan(0,count)); ContainerFormat.Block(hash,index++,count,nonce,aad); aes.Encrypt(nonce,plain.AsSpan(0,count),cipher.AsSpan(0,count),cipher.AsSpan(count,ContainerFormat.TagSize),aad); output.Write(cipher.AsSpan(0,count+ContainerFormat.TagSize)); at+=count; if(timer.ElapsedMilliseconds>=100){progress?.Report(new EncryptionProgress(at,length));timer.Restart();}}
                // An extra readable byte means the source grew past the declared length.
                // Flush(true) pushes data to disk before the rename.
                if(source.ReadByte()!=-1) throw new IOException("输入长度发生变化。"); output.Flush(true);
            }
            cancellationToken.ThrowIfCancellationRequested(); File.Move(partial,final,false); progress?.Report(new EncryptionProgress(length,length));
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); if(plain!=null)ArrayPool<byte>.Shared.Return(plain,true); if(cipher!=null)ArrayPool<byte>.Shared.Return(cipher,true); if(partialCreated && File.Exists(partial)) File.Delete(partial); }
    }
}
public sealed class EncryptedMediaStream:Stream
{
    /// <summary>
    /// _cacheIndex is -1 when no decrypted chunk is held in _plain. The two counters are touched
    /// with Interlocked so their getters can run without the lock.
    /// </summary>
    readonly Stream _source; readonly bool _leaveOpen; readonly object _gate=new(); readonly long _length; readonly int _chunk; readonly byte[] _hash,_plain,_cipher; readonly AesGcm _aes; long _position,_cacheIndex=-1,_blocks,_ciphertextBytesRead; bool _disposed,_faulted;
    public EncryptedMediaStream(string path, ReadOnlySpan<char> password):this(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.RandomAccess),password){}
    public EncryptedMediaStream(Stream source, ReadOnlySpan<char> password, bool leaveOpen = false)
    {
        _source=source; _leaveOpen=leaveOpen; byte[]? key=null,plain=null,cipher=null; AesGcm? aes=null;
        // Reading starts from position 0 regardless of where the caller left the stream, and the
        // whole-header hash must match the one used at encryption.
        try{ if(!source.CanRead||!source.CanSeek)throw new ArgumentException("需要可定位读取的密文流。"); source.Position=0; var h=new byte[ContainerFormat.HeaderSize]; source.ReadExactly(h); (_length,_chunk,key)=ContainerFormat.Open(h,source.Length,password); _hash=SHA256.HashData(h); aes=new AesGcm(key,ContainerFormat.TagSize); plain=ArrayPool<byte>.Shared.Rent(_chunk); cipher=ArrayPool<byte>.Shared.Rent(_chunk+ContainerFormat.TagSize); _aes=aes;_plain=plain;_cipher=cipher;}
        catch{aes?.Dispose(); if(plain!=null)ArrayPool<byte>.Shared.Return(plain,true); if(cipher!=null)ArrayPool<byte>.Shared.Return(cipher,true); if(!leaveOpen)source.Dispose(); throw;}
        finally{if(key!=null)CryptographicOperations.ZeroMemory(key);}
    }
    /// <summary>
    /// Reports rented array lengths, which can exceed the chunk size plus tag.
    /// </summary>
    public int BufferCapacityBytes => _plain.Length + _cipher.Length; public int ChunkSize => _chunk;
    public long BlocksDecrypted => Interlocked.Read(ref _blocks); public long CiphertextBytesRead => Interlocked.Read(ref _ciphertextBytesRead);
    /// <summary>
    /// A faulted stream reports itself unreadable and unseekable until reopened.
    /// </summary>
    public override bool CanRead => !_disposed && !_faulted; public override bool CanSeek => CanRead; public override bool CanWrite => false;
    public override long Length { get { lock(_gate){Ensure();return _length;} } } public override long Position { get { lock(_gate){Ensure();return _position;} } set => Seek(value,SeekOrigin.Begin); }
    public override int Read(byte[] buffer,int offset,int count)=>Read(buffer.AsSpan(offset,count));
    /// <summary>
    /// Copies across chunk boundaries. With 1 MiB chunks, position 1,048,000 and 1000 bytes
    /// requested: chunk 0 yields 576 bytes, then chunk 1 yields 424. It returns 0 once the position
    /// is at or past the length.
    /// </summary>
    public override int Read(Span<byte> target){ lock(_gate){Ensure();int total=0;while(!target.IsEmpty&&_position<_length){Load(_position/_chunk);int inner=(int)(_position%_chunk),n=(int)Math.Min(target.Length,Math.Min(_chunk-inner,_length-_position));_plain.AsSpan(inner,n).CopyTo(target);target=target[n..];_position+=n;total+=n;}return total;}}
    /// <summary>
    /// The cache is invalidated before decryption, so a failed load never leaves stale or partial
    /// plaintext marked valid. Chunk i starts at 128 + i*(chunk+16). Any failure faults the stream
    /// and zeroes the plaintext buffer.
    /// </summary>
    void Load(long index) { if(_cacheIndex==index)return; _cacheIndex=-1; int n=(int)Math.Min(_chunk,_length-checked(index*_chunk)); Span<byte> nonce=stackalloc byte[12],aad=stackalloc byte[44]; try {_source.Position=checked(ContainerFormat.HeaderSize+index*(_chunk+ContainerFormat.TagSize)); _source.ReadExactly(_cipher.AsSpan(0,n+ContainerFormat.TagSize)); ContainerFormat.Block(_hash,index,n,nonce,aad); _aes.Decrypt(nonce,_cipher.AsSpan(0,n),_cipher.AsSpan(n,ContainerFormat.TagSize),_plain.AsSpan(0,n),aad); _cacheIndex=index; Interlocked.Increment(ref _blocks); Interlocked.Add(ref _ciphertextBytesRead,n+ContainerFormat.TagSize);} catch{_faulted=true;CryptographicOperations.ZeroMemory(_plain);throw;}}
    /// <summary>
    /// Positions past the end are allowed; reads there return 0.
    /// </summary>
    public override long Seek(long offset,SeekOrigin origin){lock(_gate){Ensure();long next=origin switch{SeekOrigin.Begin=>offset,SeekOrigin.Current=>checked(_position+offset),SeekOrigin.End=>checked(_length+offset),_=>throw new ArgumentOutOfRangeException(nameof(origin))}; if(next<0)throw new IOException("不能跳转到文件起点之前。");return _position=next;}}
    public override void Flush(){lock(_gate)Ensure();} public override void SetLength(long value)=>throw new NotSupportedException(); public override void Write(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
    /// <summary>
    /// The _disposed check under the lock makes repeated Dispose calls harmless and stops the
    /// buffers from being returned to the pool twice.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){lock(_gate){if(_disposed)return;_disposed=true;_aes.Dispose();ArrayPool<byte>.Shared.Return(_plain,true);ArrayPool<byte>.Shared.Return(_cipher,true);if(!_leaveOpen)_source.Dispose();}}base.Dispose(disposing);}
    void Ensure(){ObjectDisposedException.ThrowIf(_disposed,this); if(_faulted)throw new IOException("媒体读取失败，需重新打开。");}
}
