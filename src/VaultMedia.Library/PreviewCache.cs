/*
 * Encrypts and decrypts thumbnail previews, one file per fingerprint in a cache folder. The key is
 * derived once in the constructor, by PBKDF2 from the password and a per-folder salt, and used
 * with AES-GCM. Read and Write find each file through CachePath and lay it out as a 12-byte nonce,
 * a 16-byte tag, then the ciphertext. One lock serialises every call, and after Dispose wipes the
 * key, later calls throw.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static VaultMedia.Core.PasswordKeyDerivation;

namespace VaultMedia.Library;

/// Stores unlocked thumbnails beside the encrypted vault under a separate salt and AEAD key.
public sealed class PreviewCache : IDisposable
{
	/// <summary>
	/// Limit on the serialised JSON; a file on disk may be 28 bytes larger, for the nonce and tag.
	/// </summary>
	const int MaximumPayload = 2 * 1024 * 1024;
	readonly string _folder;
	readonly byte[] _key;
	bool _disposed;
	readonly object _gate = new();
	/// Binds the cache to a password through its own salt file.
	public PreviewCache(string folder, ReadOnlySpan<char> password)
	{
		_folder = Path.GetFullPath(folder);
		Directory.CreateDirectory(_folder);
		var saltPath = Path.Combine(_folder, "cache.salt");
		byte[] salt;
		if (File.Exists(saltPath)) salt = File.ReadAllBytes(saltPath);
		else
		{
			// CreateNew fails if another instance wrote the salt first; the catch then reads that
			// salt so both derive the same key.
			salt = RandomNumberGenerator.GetBytes(16);
			try
			{
				using var stream = new FileStream(saltPath, FileMode.CreateNew);
				stream.Write(salt);
			}
			catch (IOException) { salt = File.ReadAllBytes(saltPath); }
		}
		if (salt.Length != 16) throw new InvalidDataException("缩略图缓存盐值无效。");
		_key = new byte[32];
		Pbkdf2Sha256(password, salt, _key, 600000);
	}
	/// Returns null for a missing, oversized or unreadable object.
	public MediaPreview? Read(string fingerprint)
	{
		lock (_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			var path = CachePath(fingerprint); if (!File.Exists(path)) return null;
			byte[]? plaintext = null;
			try
			{
				// Size is checked before reading, so a truncated or huge file is rejected without
				// being loaded.
				var info = new FileInfo(path); if (info.Length < 28 || info.Length > MaximumPayload + 28) return null;
				var payload = File.ReadAllBytes(path); plaintext = new byte[payload.Length - 28];
				using var gcm = new AesGcm(_key, 16);
				// The fingerprint is associated data, so a file copied under another fingerprint
				// fails authentication and yields null.
				gcm.Decrypt(payload.AsSpan(0, 12), payload.AsSpan(28), payload.AsSpan(12, 16), plaintext, Encoding.ASCII.GetBytes(fingerprint));
				var preview = JsonSerializer.Deserialize(plaintext, VaultMediaJsonContext.Default.MediaPreview);
				// Caps previews at 640 by 360 with four bytes per pixel; a 640 by 360 preview
				// needs exactly 921,600 bytes.
				if (preview is null || preview.Width < 0 || preview.Height < 0 || preview.Width > 640 || preview.Height > 360 || preview.Pixels.Length != preview.Width * preview.Height * 4) return null;
				return preview;
			}
			catch (Exception exception) when (exception is IOException or JsonException or CryptographicException) { return null; }
			finally
			{
				if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
			}
		}
	}
	/// Atomically replaces the object only after AEAD encryption succeeds.
	public void Write(string fingerprint, MediaPreview preview)
	{
		lock (_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			var plaintext = JsonSerializer.SerializeToUtf8Bytes(preview, VaultMediaJsonContext.Default.MediaPreview);
			var destination = CachePath(fingerprint); var temp = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
			try
			{
				if (plaintext.Length > MaximumPayload) throw new ArgumentException("预览图过大。");
				var payload = new byte[plaintext.Length + 28];
				// A fresh random nonce on each write keeps nonces from repeating under the one
				// key.
				RandomNumberGenerator.Fill(payload.AsSpan(0, 12));
				using var gcm = new AesGcm(_key, 16);
				gcm.Encrypt(payload.AsSpan(0, 12), plaintext, payload.AsSpan(28), payload.AsSpan(12, 16), Encoding.ASCII.GetBytes(fingerprint));
				File.WriteAllBytes(temp, payload);
				// One overwriting move means readers see the old or the new file, never a partial
				// one; if anything throws earlier, the finally removes the temp file.
				File.Move(temp, destination, true);
			}
			finally
			{
				CryptographicOperations.ZeroMemory(plaintext);
				if (File.Exists(temp)) File.Delete(temp);
			}
		}
	}
	string CachePath(string id)
	{
		if (id.Length != 64 || !id.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid cache identity.");
		return Path.Combine(_folder, id.ToUpperInvariant() + ".vthumb");
	}
	/// Zeroises the derived cache key; files remain encrypted at rest.
	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed) return;
			_disposed = true;
			CryptographicOperations.ZeroMemory(_key);
		}
	}
}
