namespace VaultMedia.Windows;

using System.ComponentModel;
using System.Windows.Media;
using VaultMedia.Library;

/// <summary>
/// One list entry. Detail and Image change after the row is on screen, so they notify the list.
/// </summary>
public sealed class MediaRow(MediaSource source) : INotifyPropertyChanged
{
    private string _detail = "";
    private ImageSource? _image;

    public event PropertyChangedEventHandler? PropertyChanged;
    public MediaSource Source { get; } = source;
    public string Name => Source.DisplayName;
    /// <summary>
    /// -1 while no preview load runs for this row.
    /// </summary>
    public int LoadingGeneration { get; set; } = -1;

    public string Detail
    {
        get => _detail;
        set { _detail = value; PropertyChanged?.Invoke(this, new(nameof(Detail))); }
    }

    public ImageSource? Image
    {
        get => _image;
        set { _image = value; PropertyChanged?.Invoke(this, new(nameof(Image))); }
    }
}
