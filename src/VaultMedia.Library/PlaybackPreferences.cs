/*
 * Keeps playback settings as an immutable record stored as JSON. Rate and seek step snap to their
 * allowed lists on load, save and seek.
 */
using System.Text.Json;
namespace VaultMedia.Library;
public sealed record PlaybackPreferences
{
  /// <summary>
  /// Validate compares by exact float equality, so 1.3 falls back to 1.
  /// </summary>
  public static readonly float[] Rates = [0.5f,0.75f,1,1.25f,1.5f,1.75f,2,2.5f,3];
  public static readonly int[] SeekSteps = [5,10,15];
  public float Rate { get; init; } = 1;
  public int SeekSeconds { get; init; } = 10;
  public bool RecursiveFolders { get; init; } = true;
  public string? LastFolder { get; init; }
  public PlaybackPreferences Validate() => this with { Rate = Rates.Contains(Rate) ? Rate : 1, SeekSeconds = SeekSteps.Contains(SeekSeconds) ? SeekSeconds : 10 };
  public long SeekTarget(long currentMs, long lengthMs, int direction) {
    // A length of zero or less makes the forward limit unbounded.
    long max = lengthMs > 0 ? lengthMs - 1 : long.MaxValue; long current = Math.Clamp(currentMs, 0, max); long step = Validate().SeekSeconds * 1000L;
    // With length 60000, position 55000 and a 10000 ms step, forward stops at 59999 and back gives
    // 45000; a direction of zero seeks forward.
    return direction < 0 ? current - Math.Min(step, current) : current + Math.Min(step, max - current); }
  /// <summary>
  /// A missing, unreadable or malformed file, or a JSON null, yields defaults.
  /// </summary>
  public static PlaybackPreferences Load(string path) { try { return (JsonSerializer.Deserialize(File.ReadAllText(path), VaultMediaJsonContext.Default.PlaybackPreferences) ?? new()).Validate(); } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); } }
  /// <summary>
  /// The settings are written to a unique temp file beside the target and then moved over it, so
  /// the target only changes by a whole-file move.
  /// </summary>
  public void Save(string path) { var directory = Path.GetDirectoryName(Path.GetFullPath(path))!; Directory.CreateDirectory(directory); string temp = path + "." + Guid.NewGuid().ToString("N") + ".partial"; try { File.WriteAllText(temp, JsonSerializer.Serialize(Validate(), VaultMediaJsonContext.Default.PlaybackPreferences)); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
}
