/*
 * Lazily finds .vmedia files under a folder and wraps each one as a MediaSource that opens a fresh
 * read-only stream per call and can fingerprint its header.
 */
namespace VaultMedia.Library;
public sealed record MediaSource(string Id, string DisplayName, long Size, Func<Stream> Open)
{
  /// <summary>
  /// Id is the full path, and Size is captured here rather than reread on Open.
  /// </summary>
  public static MediaSource FromPath(string path) { string full = Path.GetFullPath(path); var info = new FileInfo(full); return new MediaSource(full, info.Name, info.Length, () => new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess)); }
  /// <summary>
  /// Reads exactly 128 header bytes, so shorter files throw, and returns their uppercase hex
  /// SHA-256.
  /// </summary>
  public string Fingerprint() { using var source = Open(); Span<byte> header = stackalloc byte[128]; source.ReadExactly(header); if (!header[..8].SequenceEqual("VLTAV001"u8)) throw new InvalidDataException("不是加密媒体格式。"); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(header)); }
}
public static class FolderScanner
{
  public static IEnumerable<MediaSource> Scan(string folder, bool recursive, CancellationToken token = default)
  {
    string root = Path.GetFullPath(folder);
    // Reparse points are skipped, so links and junctions are not followed.
    var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
    foreach (string path in Directory.EnumerateFiles(root, "*", options))
    {
      token.ThrowIfCancellationRequested();
      if (!string.Equals(Path.GetExtension(path), ".vmedia", StringComparison.OrdinalIgnoreCase)) continue;
      // Files whose length can't be read are skipped instead of ending the scan.
      MediaSource? source = null; try { source = MediaSource.FromPath(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      if (source is not null) yield return source;
    }
  }
}
