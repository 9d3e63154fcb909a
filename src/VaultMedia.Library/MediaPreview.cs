/*
 * Carries a preview's size, duration, kind and pixels; audio previews get zeros and no pixels.
 */
namespace VaultMedia.Library;
public sealed record MediaPreview(int Width,int Height,long DurationMs,string Kind,byte[] Pixels){ public static MediaPreview Audio(long duration)=>new(0,0,duration,"audio",[]); }
