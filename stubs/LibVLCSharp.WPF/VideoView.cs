// Stand-in for the LibVLCSharp.WPF package, which the package registry here does not serve. It lets the
// window compile off Windows; it draws nothing. On Windows the real package is referenced instead.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public MediaPlayer? MediaPlayer { get; set; }

    public void Dispose() => MediaPlayer = null;
}
