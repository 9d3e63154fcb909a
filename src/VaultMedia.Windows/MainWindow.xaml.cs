/*
 * A WPF window that lists encrypted .vmedia files, shows previews once a password is entered,
 * plays them through LibVLC via PlaybackController, and batch-encrypts plain media files.
 * Initialize loads the engine off the UI thread and may rescan the last folder; Scan, AddSources
 * and file drops fill _rows; UnlockClick builds the preview cache and service from the password;
 * list items then request previews as they load. A single _operation guards scans, unlock,
 * playback start and batch encryption, while _generation and _previewCts invalidate in-flight
 * previews. Closing is deferred until work is cancelled and resources are disposed.
 */
namespace VaultMedia.Windows;

using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using VaultMedia.Library;
using VaultMedia.Playback;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound to MediaList; the default collection view filters it by the search box, so
    /// MediaList.Items can hold fewer rows than this collection.
    /// </summary>
    private readonly ObservableCollection<MediaRow> _rows = [];
    /// <summary>
    /// Data folder under local application data; settings.json and the previews cache folder live
    /// here.
    /// </summary>
    private readonly string _data = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "VaultMedia");
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private LibVLC? _vlc;
    private PlaybackController? _playback;
    private PreviewCache? _cache;
    private PreviewService? _previews;
    /// <summary>
    /// Non-null while a scan, unlock, playback start or batch encryption runs; handlers refuse new
    /// work while it is set, and CancelClick cancels it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Kept as a char array so it can be zeroed with Array.Clear; an empty array means locked, and
    /// previews and playback refuse to start.
    /// </summary>
    private char[] _password = [];
    /// <summary>
    /// Replaced by CancelPreviews; each preview load captures the token that was current when it
    /// started.
    /// </summary>
    private CancellationTokenSource _previewCts = new();
    /// <summary>
    /// Rows whose list items are currently loaded; only these get previews, and rows leaving this
    /// set lose their image.
    /// </summary>
    private readonly HashSet<MediaRow> _visible = [];
    /// <summary>
    /// Preview tasks that WindowClosing awaits before the cache and LibVLC are disposed.
    /// </summary>
    private readonly List<Task> _pending = [];
    private bool _dragging, _closing, _ready, _fullScreen, _allowClose;
    /// <summary>
    /// Bumped by CancelPreviews; a row whose LoadingGeneration equals it already has a load running
    /// for this generation.
    /// </summary>
    private int _generation;
    private PlaybackPreferences _preferences = new();
    /// <summary>
    /// Playing state seen by the previous Tick, used to detect when playback stops or pauses.
    /// </summary>
    private bool _wasPlaying;
    private string SettingsPath => Path.Combine(_data, "settings.json");

    public MainWindow()
    {
        InitializeComponent();
        // Preferences load before the controls are filled, so the saved rate and seek step become
        // the initial selections.
        _preferences = PlaybackPreferences.Load(SettingsPath);
        MediaList.ItemsSource = _rows;
        Recursive.IsChecked = _preferences.RecursiveFolders;
        _rows.CollectionChanged += (_, _) => EmptyLibrary.Visibility = _rows.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        Speed.ItemsSource = PlaybackPreferences.Rates;
        // These selections fire SpeedChanged and SkipChanged, but _ready is still false, so the
        // loaded values are not saved back or applied.
        Speed.SelectedItem = _preferences.Rate;
        SkipStep.ItemsSource = PlaybackPreferences.SeekSteps;
        SkipStep.SelectedItem = _preferences.SeekSeconds;
        UpdateSkipLabels();
        // Case-insensitive substring match on the name; an empty search box matches every row.
        CollectionViewSource.GetDefaultView(_rows).Filter = item => item is MediaRow r
            && r.Name.Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase);
        _timer.Tick += Tick;
        Loaded += Initialize;
    }

    private MediaRow? _currentRow;
    private bool _listBeforeFullScreen;
    private WindowState _windowBeforeFullScreen;

    private async void Initialize(object sender, RoutedEventArgs e)
    {
        try
        {
            // Core.Initialize and the LibVLC construction run on the thread pool so the window
            // stays responsive while the engine loads.
            _vlc = await Task.Run(() =>
            {
                Core.Initialize();
                return new LibVLC("--no-video-title-show", "--no-osd",
                    "--no-snapshot-preview", "--avcodec-hw=any");
            });
            // The window may have started closing during the load; the engine is then disposed
            // here because WindowClosing found nothing to dispose.
            if (_closing) { _vlc.Dispose(); return; }
            _playback = new(_vlc) { Preferences = _preferences };
            Video.MediaPlayer = _playback.Player;
            _playback.Player.Volume = (int)Volume.Value;
            // Every handler that needs the player checks _ready, which is set only after the
            // player is wired to the video view and the volume.
            _ready = true;
            _timer.Start();
            // A scan or batch the user started while the engine loaded keeps its guard, so the last
            // folder is not scanned over it.
            if (_preferences.LastFolder is { } folder && _operation is null) await Scan(folder);
        }
        catch (Exception exception) { ShowError(exception); }
    }

    private async void FolderClick(object sender, RoutedEventArgs e)
    {
        if (!_ready || _operation is not null) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择包含加密媒体的文件夹" };
        // The saved folder is used as the starting directory only if it still exists.
        if (Directory.Exists(_preferences.LastFolder))
        {
            dialog.InitialDirectory = _preferences.LastFolder;
        }
        if (dialog.ShowDialog(this) == true) await Scan(dialog.FolderName);
    }

    /// <summary>
    /// Fills _rows from a folder under its own operation guard; the using disposes the token source
    /// once the finally has cleared _operation.
    /// </summary>
    private async Task Scan(string folder)
    {
        using CancellationTokenSource operation = new();
        _operation = operation;
        Busy(true);
        // Rows are about to be replaced, so in-flight previews for the old rows are invalidated.
        CancelPreviews();
        try
        {
            // The checkbox is read here on the UI thread because the scan itself runs on the
            // thread pool.
            var recursive = Recursive.IsChecked == true;
            if (!Directory.Exists(folder))
            {
                Status.Text = "文件夹不可用，请重新选择：" + folder;
                return;
            }
            // Sorting by display name and then by Id gives a stable order when two files share a
            // name.
            var sources = await Task.Run(() =>
                FolderScanner.Scan(folder, recursive, operation.Token)
                    .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
                    .ToList(), operation.Token);
            // The old list is cleared only after the scan succeeds, so a cancelled or failed
            // enumeration keeps the previous rows.
            _rows.Clear();
            for (var index = 0; index < sources.Count; index++)
            {
                operation.Token.ThrowIfCancellationRequested();
                _rows.Add(new MediaRow(sources[index]));
                // After every 128 rows (indexes 127, 255, …) the dispatcher is yielded at
                // Background priority so the UI can render and take input; a cancel between
                // batches leaves a partial list.
                if (index % 128 == 127)
                {
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }
            CountLabel.Text = $"{_rows.Count} 项";
            _preferences = _preferences with
            {
                LastFolder = Path.GetFullPath(folder),
                RecursiveFolders = recursive
            };
            UpdateTrackButtons();
            Status.Text = $"已扫描 {_rows.Count} 个加密媒体。输入密码并点击解析。";
            SavePreferences();
            if (_password.Length > 0) foreach (var row in _visible.ToArray()) RequestPreview(row);
        }
        catch (OperationCanceledException) { Status.Text = "已取消扫描。"; }
        catch (Exception exception) { ShowError(exception); }
        finally { _operation = null; Busy(false); }
    }

    private void OpenClick(object sender, RoutedEventArgs e)
    {
        if (!_ready || _operation is not null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "加密媒体|*.vmedia", Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        AddSources(dialog.FileNames.Select(MediaSource.FromPath));
    }

    /// <summary>
    /// Adds rows for new sources, skipping any Id already listed or repeated within the same call;
    /// Ids differing only in case count as equal.
    /// </summary>
    private void AddSources(IEnumerable<MediaSource> sources)
    {
        var existing = _rows.Select(r => r.Source.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            if (existing.Add(source.Id)) _rows.Add(new MediaRow(source));
        }
        CountLabel.Text = $"{_rows.Count} 项";
    }

    /// <summary>
    /// Replaces the password, cache and preview service, then reloads previews for the visible
    /// rows.
    /// </summary>
    private async void UnlockClick(object sender, RoutedEventArgs e)
    {
        if (!_ready || _vlc is null || _operation is not null) return;
        using CancellationTokenSource operation = new();
        _operation = operation;
        Busy(true);
        CancelPreviews();
        // The old cache and old password are released before the new ones are created.
        _cache?.Dispose();
        Array.Clear(_password);
        _password = LibraryPassword.Password.ToCharArray();
        LibraryPassword.Clear();
        // This path returns before the try, so it resets _operation and Busy itself; previews stay
        // off because _previews is null.
        if (_password.Length == 0)
        {
            _previews = null;
            Status.Text = "请输入文件密码。";
            _operation = null;
            Busy(false);
            return;
        }
        try
        {
            // Captured in a local so the background lambda uses this password even if _password is
            // replaced later.
            var secret = _password;
            _cache = await Task.Run(() =>
                new PreviewCache(Path.Combine(_data, "previews"), secret));
            // If closing began during cache creation, WindowClosing has already passed the point
            // of disposing _cache, so it is disposed here.
            if (_closing) { _cache.Dispose(); return; }
            _previews = new(_vlc, _cache);
            // Images and details are reset to the pending state; for example, 5,242,880 bytes show
            // as 5.0 MiB. CancelPreviews bumped the generation, so every row can load again.
            foreach (var row in _rows)
            {
                row.Image = null;
                row.Detail = $"{row.Source.Size / 1024.0 / 1024.0:F1} MiB · 待解析";
            }
            foreach (var row in _visible.ToArray()) RequestPreview(row);
            Status.Text = "点击预览或文件名即可全屏播放。";
        }
        catch (Exception exception) { ShowError(exception); }
        finally { _operation = null; Busy(false); }
    }

    /// <summary>
    /// Unsubscribing first keeps the handler from being attached twice when a recycled item loads
    /// again.
    /// </summary>
    private void RowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBoxItem item) return;
        item.DataContextChanged -= RowContextChanged;
        item.DataContextChanged += RowContextChanged;
        if (item.DataContext is MediaRow row) { _visible.Add(row); RequestPreview(row); }
    }

    private void RowUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBoxItem item) return;
        item.DataContextChanged -= RowContextChanged;
        if (item.DataContext is MediaRow row) { _visible.Remove(row); row.Image = null; }
    }
    /// <summary>
    /// A recycled list item switches rows; the old row stops being visible and drops its image, and
    /// the new row is tracked and requested.
    /// </summary>
    private void RowContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MediaRow old) { _visible.Remove(old); old.Image = null; }
        if (e.NewValue is MediaRow current) { _visible.Add(current); RequestPreview(current); }
    }
    /// <summary>
    /// Skips rows already loading in this generation, and starts nothing without a preview service
    /// or password, during close, or while the player is playing; Tick, PauseClick and StopClick
    /// request again once playback stops.
    /// </summary>
    private void RequestPreview(MediaRow row)
    {
        if (_closing || row.LoadingGeneration == _generation || _previews is null
            || _password.Length == 0 || _playback?.Player.IsPlaying == true) return;
        // Completed tasks are pruned so the list holds only loads still running.
        _pending.RemoveAll(t => t.IsCompleted);
        _pending.Add(LoadPreview(row));
    }
    /// <summary>
    /// Generation, token, password and service are captured at the start, so a later unlock or
    /// cancel does not change what this load uses; results are dropped if cancelled or if the row
    /// has left view.
    /// </summary>
    private async Task LoadPreview(MediaRow row)
    {
        var generation = _generation;
        var token = _previewCts.Token;
        var secret = _password;
        var previews = _previews!;
        row.LoadingGeneration = generation;
        try
        {
            var preview = await previews.GetAsync(row.Source, secret, token);
            if (token.IsCancellationRequested || !_visible.Contains(row)) return;
            row.Detail = $"{Format(preview.DurationMs)} · {(preview.Kind == "audio" ? "音频" : "视频")} · {row.Source.Size / 1024.0 / 1024.0:F1} MiB";
            // Pixels are BGRA, four bytes each, so the stride is Width * 4; a 320-pixel-wide
            // preview has 1,280 bytes per row. Freezing makes the bitmap immutable.
            if (preview.Pixels.Length > 0)
            {
                var image = System.Windows.Media.Imaging.BitmapSource.Create(
                    preview.Width, preview.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, preview.Pixels, preview.Width * 4);
                image.Freeze();
                row.Image = image;
                Array.Clear(preview.Pixels);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested)
            {
                // A CryptographicException points to a different password or damaged file; other
                // failures show a generic message.
                row.Detail = exception is CryptographicException ? "密码不同或文件已损坏" : "预览暂不可用";
            }
        }
        finally { if (row.LoadingGeneration == generation) row.LoadingGeneration = -1; }
    }

    private async void RowClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: MediaRow row }) await PlayRow(row);
    }

    /// <summary>
    /// Starts playback of a row under the operation guard and enters full screen on success.
    /// </summary>
    private async Task PlayRow(MediaRow row)
    {
        if (_playback is null || _operation is not null || _closing) return;
        if (_password.Length == 0)
        {
            Status.Text = "请先输入密码并解析列表。";
            LibraryPassword.Focus();
            return;
        }
        using CancellationTokenSource operation = new();
        _operation = operation;
        Busy(true);
        CancelPreviews();
        try
        {
            Video.Visibility = Visibility.Visible;
            EmptyVideo.Visibility = Visibility.Collapsed;
            await _playback.PlayAsync(row.Source, _password, operation.Token);
            _currentRow = row;
            MediaList.SelectedItem = row;
            UpdateTrackButtons();
            NowPlaying.Text = row.Name;
            Status.Text = "内部解密播放中，磁盘文件保持密文。";
            if (!_fullScreen) FullScreenClick(this, new RoutedEventArgs());
            PauseButton.Focus();
        }
        catch (Exception exception)
        {
            // If the controller still holds earlier media, the video area is left as is; it is
            // reset only when nothing is loaded.
            if (!_playback.HasMedia)
            {
                Video.Visibility = Visibility.Hidden;
                EmptyVideo.Visibility = Visibility.Visible;
                _currentRow = null;
                UpdateTrackButtons();
            }
            ShowError(exception);
        }
        finally { _operation = null; Busy(false); }
    }

    private async void ImportClick(object sender, RoutedEventArgs e)
    {
        if (_operation is not null) return;
        // The length is checked before the dialogs for early feedback and again after, because the
        // box can change while the dialogs are open.
        if (LibraryPassword.Password.Length < 8)
        {
            Status.Text = "先在列表上方输入至少 8 位加密密码，再选择多选加密。";
            LibraryPassword.Focus();
            return;
        }
        var source = new Microsoft.Win32.OpenFileDialog
        {
            Title = "多选需要加密的音视频", Multiselect = true,
            Filter = "音视频|*.mp4;*.mkv;*.avi;*.mov;*.webm;*.mp3;*.flac;*.wav;*.m4a;*.aac;*.ogg;*.opus;*.ts|所有文件|*.*"
        };
        if (source.ShowDialog(this) != true) return;
        var destination = new Microsoft.Win32.OpenFolderDialog { Title = "选择密文输出文件夹" };
        if (destination.ShowDialog(this) != true) return;
        // This copy is separate from _password and is zeroed in the finally whatever the outcome.
        var password = LibraryPassword.Password.ToCharArray();
        LibraryPassword.Clear();
        if (password.Length < 8)
        {
            Array.Clear(password);
            Status.Text = "请在密码框输入至少 8 位密码后再批量加密。";
            return;
        }
        using CancellationTokenSource operation = new();
        _operation = operation;
        Busy(true);
        CancelPreviews();
        try
        {
            var progress = new Progress<BatchProgress>(p =>
            {
                // Percent of bytes done, for example 50 of 200 bytes gives 25; a zero total shows
                // 0 rather than dividing by zero.
                Progress.Value = p.TotalBytes == 0 ? 0 : 100.0 * p.CompletedBytes / p.TotalBytes;
                Status.Text = $"加密 {p.Index}/{p.Count} · {p.Name} · {Progress.Value:F0}%";
            });
            var results = await BatchEncryptor.RunAsync(source.FileNames.Select(MediaSource.FromPath).ToArray(),
                destination.FolderName, password, progress, operation.Token);
            // Only outputs that produced a file are added to the list; failed items are named in
            // the status text.
            AddSources(results.Where(r => r.OutputPath is not null)
                .Select(r => MediaSource.FromPath(r.OutputPath!)));
            Status.Text = $"完成 {results.Count(r => r.Error is null)}/{results.Count} 项；原文件保留。失败项：" +
                string.Join("；", results.Where(r => r.Error is not null)
                .Select(r => Path.GetFileName(r.InputId) + ": " + r.Error));
        }
        catch (OperationCanceledException) { Status.Text = "已取消。已完成的密文保留，当前未完成文件已清理。"; }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            Array.Clear(password);
            _operation = null;
            Busy(false);
        }
    }

    /// <summary>
    /// Runs every 250 ms once the engine is ready, refreshing the pause icon, timeline, clock and
    /// errors.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (_playback is null) return;
        var playing = _playback.Player.IsPlaying;
        PauseButton.Content = FindResource(playing ? "PauseIcon" : "PlayIcon");
        // When playback moves from playing to not playing, previews held back during playback are
        // requested.
        if (_wasPlaying && !playing)
        {
            foreach (var row in _visible.ToArray()) RequestPreview(row);
        }
        _wasPlaying = playing;
        // Position runs from 0 to 1 and the timeline from 0 to 1000, so 0.25 gives 250; it is left
        // alone while the user drags the thumb.
        if (!_dragging) Timeline.Value = Math.Clamp(_playback.Player.Position * 1000, 0, 1000);
        Clock.Text = $"{Format(_playback.Player.Time)} / {Format(_playback.Player.Length)}";
        if (_playback.InputError is { } error) ShowError(error);
    }

    /// <summary>
    /// Times of an hour or more use hours, for example 3,725,000 ms gives 01:02:05, while 90,000 ms
    /// gives 01:30 and zero or negative gives 00:00.
    /// </summary>
    private static string Format(long ms) => ms <= 0 ? "00:00"
        : TimeSpan.FromMilliseconds(ms).ToString(ms >= 3600_000 ? @"hh\:mm\:ss" : @"mm\:ss");

    private void SpeedChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || Speed.SelectedItem is not float rate) return;
        // If the player rejects the rate, the preference is not changed or saved.
        if (_playback is not null && !_playback.SetRate(rate))
        {
            Status.Text = "该媒体无法应用所选倍速。";
            return;
        }
        _preferences = _preferences with { Rate = rate };
        SavePreferences();
    }

    private void SkipChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || SkipStep.SelectedItem is not int seconds) return;
        _preferences = _preferences with { SeekSeconds = seconds };
        // The preferences record is replaced rather than changed, so the controller is given the
        // new one.
        if (_playback is not null) _playback.Preferences = _preferences;
        UpdateSkipLabels();
        SavePreferences();
    }
    /// <summary>
    /// Only IO and access errors are caught and reported; the new setting still holds for this
    /// session.
    /// </summary>
    private void SavePreferences()
    {
        try
        {
            _preferences.Save(SettingsPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status.Text = "设置已在本次应用，无法写入设置文件：" + exception.Message;
        }
    }
    private void UpdateSkipLabels()
    {
        BackButton.ToolTip = $"后退 {_preferences.SeekSeconds} 秒（←）";
        ForwardButton.ToolTip = $"快进 {_preferences.SeekSeconds} 秒（→）";
    }
    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_playback is not null) _playback.Player.Volume = (int)e.NewValue;
    }

    private void BackClick(object sender, RoutedEventArgs e) => _playback?.Skip(-1);

    private void ForwardClick(object sender, RoutedEventArgs e) => _playback?.Skip(1);

    /// <summary>
    /// MediaList.Items reflects the search filter, so a current row that is filtered out gives -1
    /// and disables both track buttons.
    /// </summary>
    private int CurrentIndex => _currentRow is { } row
        ? MediaList.Items.IndexOf(row) : -1;

    private void UpdateTrackButtons()
    {
        var index = CurrentIndex;
        PreviousButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index >= 0 && index + 1 < MediaList.Items.Count;
    }

    private async Task PlayAdjacent(int direction)
    {
        var index = CurrentIndex;
        var next = index + direction;
        // Nothing happens without a current row or when the adjacent index falls outside the
        // filtered list.
        if (index < 0 || next < 0 || next >= MediaList.Items.Count) return;
        if (MediaList.Items[next] is MediaRow row) await PlayRow(row);
    }

    private async void PreviousClick(object sender, RoutedEventArgs e)
        => await PlayAdjacent(-1);

    private async void NextClick(object sender, RoutedEventArgs e) => await PlayAdjacent(1);

    private void PauseClick(object sender, RoutedEventArgs e)
    {
        _playback?.Pause();
        // After toggling, a paused or stopped player lets previews load again.
        if (_playback?.Player.IsPlaying != true)
        {
            foreach (var row in _visible.ToArray()) RequestPreview(row);
        }
    }
    private async void StopClick(object sender, RoutedEventArgs e)
    {
        if (_playback is not null) await _playback.StopAsync();
        _currentRow = null;
        UpdateTrackButtons();
        if (_fullScreen) FullScreenClick(sender, e);
        Video.Visibility = Visibility.Hidden;
        EmptyVideo.Visibility = Visibility.Visible;
        NowPlaying.Text = "尚未播放";
        foreach (var row in _visible.ToArray()) RequestPreview(row);
    }
    private void SeekStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _dragging = true;
    }

    /// <summary>
    /// The timeline value is scaled back to a 0–1 position, and applied only if the media can seek.
    /// </summary>
    private void SeekEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _dragging = false;
        if (_playback?.Player.IsSeekable == true)
            _playback.Player.Position = (float)(Timeline.Value / 1000.0);
    }

    /// <summary>
    /// The generation is bumped and the old token cancelled; in-flight loads hold the old token and
    /// drop their results, and later loads get the new source.
    /// </summary>
    private void CancelPreviews()
    {
        _generation++;
        _previewCts.Cancel();
        _previewCts.Dispose();
        _previewCts = new();
    }

    private void CancelClick(object sender, RoutedEventArgs e) => _operation?.Cancel();

    private void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Guards against the event firing before MediaList has been set.
        if (MediaList is not null)
        {
            CollectionViewSource.GetDefaultView(_rows)?.Refresh();
            UpdateTrackButtons();
        }
    }

    private void ToggleListClick(object sender, RoutedEventArgs e)
    {
        var visible = LibraryPane.Visibility != Visibility.Visible;
        LibraryPane.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the list collapses both the library and splitter columns to zero width.
        LibraryColumn.MinWidth = visible ? 280 : 0;
        LibraryColumn.Width = new(visible ? 330 : 0);
        SplitterColumn.Width = new(visible ? 1 : 0);
    }

    private void FullScreenClick(object sender, RoutedEventArgs e)
    {
        // Entering saves whether the list was shown and the window state, then hides the list and
        // menu; leaving toggles the list back only if it differs from the saved state.
        if (!_fullScreen)
        {
            _listBeforeFullScreen = LibraryPane.Visibility == Visibility.Visible;
            _windowBeforeFullScreen = WindowState;
            if (_listBeforeFullScreen) ToggleListClick(sender, e);
            MenuBar.Visibility = Visibility.Collapsed;
        }
        else
        {
            if ((LibraryPane.Visibility == Visibility.Visible) != _listBeforeFullScreen)
                ToggleListClick(sender, e);
            MenuBar.Visibility = Visibility.Visible;
        }
        _fullScreen = !_fullScreen;
        WindowStyle = _fullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        // Full screen is a borderless maximized window; leaving restores the saved window state.
        WindowState = _fullScreen ? WindowState.Maximized : _windowBeforeFullScreen;
    }

    private void WindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys typed into text or password boxes are left to those boxes.
        if (e.OriginalSource is TextBox or PasswordBox) return;
        // Enter plays the selected row only when the list has keyboard focus.
        if (e.Key == System.Windows.Input.Key.Enter && MediaList.IsKeyboardFocusWithin
            && MediaList.SelectedItem is MediaRow row)
        {
            e.Handled = true;
            _ = PlayRow(row);
            return;
        }
        if (e.Key == System.Windows.Input.Key.Left)
        {
            _playback?.Skip(-1);
            e.Handled = true;
        }
        if (e.Key == System.Windows.Input.Key.Right)
        {
            _playback?.Skip(1);
            e.Handled = true;
        }
        if (e.Key == System.Windows.Input.Key.Space)
        {
            _playback?.Pause();
            e.Handled = true;
        }
        if (e.Key == System.Windows.Input.Key.Escape && _fullScreen)
            FullScreenClick(sender, e);
        if (e.Key == System.Windows.Input.Key.F11)
        {
            FullScreenClick(sender, e);
            e.Handled = true;
        }
    }

    private async void FilesDropped(object sender, DragEventArgs e)
    {
        if (_operation is not null || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return;
        // A single dropped folder is scanned; otherwise only files with a .vmedia extension are
        // added.
        if (paths.Length == 1 && Directory.Exists(paths[0])) await Scan(paths[0]);
        else AddSources(paths.Where(p => string.Equals(Path.GetExtension(p), ".vmedia",
            StringComparison.OrdinalIgnoreCase)).Select(MediaSource.FromPath));
    }

    private void Busy(bool busy)
    {
        // Import and folder buttons are disabled, and the cancel button and progress bar shown,
        // for the length of an operation.
        ImportButton.IsEnabled = FolderButton.IsEnabled = !busy;
        CancelButton.Visibility = Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(Exception e) => Status.Text = e is CryptographicException
        ? "密码错误或密文损坏。" : e.Message;

    /// <summary>
    /// The first close request is cancelled and shutdown runs in order: cancel work, wait for the
    /// operation to clear and previews to finish, stop and dispose playback, then dispose the video
    /// view, cache and engine and zero the password. Close then re-enters with _allowClose set;
    /// close attempts during shutdown are cancelled and ignored.
    /// </summary>
    private async void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        IsEnabled = false;
        _timer.Stop();
        _operation?.Cancel();
        CancelPreviews();
        while (_operation is not null) await Task.Delay(50);
        // Pending previews use the cache and LibVLC, so they must finish before those are disposed
        // below.
        await Task.WhenAll(_pending.ToArray());
        if (_playback is not null)
        {
            await _playback.StopAsync();
            // The video view is detached from the player before the controller is disposed.
            Video.MediaPlayer = null;
            await _playback.DisposeAsync();
        }
        Video.Dispose();
        _cache?.Dispose();
        _vlc?.Dispose();
        Array.Clear(_password);
        _allowClose = true;
        Close();
    }
}
