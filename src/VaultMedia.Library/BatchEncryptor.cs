/*
 * Encrypts media sources one at a time into uniquely named .vmedia files on a thread-pool task,
 * returning one result per item in input order. Each item's byte progress is rewrapped with its
 * batch position. I/O, access, argument and cryptographic failures become error results, so later
 * items still run.
 */
using VaultMedia.Core;
namespace VaultMedia.Library;
public readonly record struct BatchProgress(int Index, int Count, string Name, long CompletedBytes, long TotalBytes);
public sealed record BatchItemResult(string InputId, string? OutputPath, string? Error);
public static class BatchEncryptor
{
  public static async Task<IReadOnlyList<BatchItemResult>> RunAsync(IReadOnlyList<MediaSource> inputs, string outputFolder, ReadOnlyMemory<char> password,
    IProgress<BatchProgress>? progress = null, CancellationToken cancellationToken = default, EncryptionOptions? options = null)
  {
    // Checked before the folder is created, so a short password fails the whole batch.
    if (password.Length < 8) throw new ArgumentException("密码至少需要 8 个字符。");
    Directory.CreateDirectory(outputFolder);
    return await Task.Run<IReadOnlyList<BatchItemResult>>(() =>
    {
      var results = new List<BatchItemResult>();
      for (int index = 0; index < inputs.Count; index++)
      {
        // Checked between items; the rethrow below discards results gathered so far.
        cancellationToken.ThrowIfCancellationRequested();
        MediaSource source = inputs[index];
        string output = AvailablePath(outputFolder, source.DisplayName);
        // The index is reported 1-based, so the third of five items reports 3 of 5.
        var itemProgress = new InlineProgress(p => progress?.Report(new BatchProgress(index + 1, inputs.Count, source.DisplayName, p.CompletedBytes, p.TotalBytes)));
        try
        {
          using Stream stream = source.Open();
          MediaEncryptor.EncryptStream(stream, source.Size, output, password.Span, options, itemProgress, cancellationToken);
          results.Add(new BatchItemResult(source.Id, output, null));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
          // Other exception types are not caught and end the batch.
          results.Add(new BatchItemResult(source.Id, null, ex.Message));
        }
      }
      return results;
    }, cancellationToken);
  }
  /// <summary>
  /// Probes with File.Exists until a name is free: if "clip.mp4.vmedia" exists, "clip.mp4
  /// (1).vmedia" is returned.
  /// </summary>
  private static string AvailablePath(string directory, string name)
  {
    string invalid = "<>:\"/\\|?*";
    // Control characters and the listed characters become underscores, so "a:b.mp4" becomes
    // "a_b.mp4".
    string stem = new(name.Select(c => char.IsControl(c) || invalid.Contains(c) ? '_' : c).ToArray());
    stem = stem.Trim().Trim('.');
    if (stem.Length == 0) stem = "media";
    if (stem.Length > 160) stem = stem[..160];
    for (int attempt = 0; ; attempt++)
    {
      string candidate = Path.Combine(directory, stem + (attempt == 0 ? "" : $" ({attempt})") + ".vmedia");
      if (!File.Exists(candidate)) return candidate;
    }
  }
  /// <summary>
  /// Forwards each report synchronously on the encrypting thread.
  /// </summary>
  private sealed class InlineProgress(Action<EncryptionProgress> callback) : IProgress<EncryptionProgress> { public void Report(EncryptionProgress value) => callback(value); }
}
