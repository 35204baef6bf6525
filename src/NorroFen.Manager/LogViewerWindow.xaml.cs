using System.Globalization;
using System.IO;
using System.Windows;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 로그 창. 하루치 로그를 보여 주고, 이전·다음 날로 옮기며, 본 로그를 파일로 저장하거나 로그 폴더를 연다.
/// 로그를 어디서 받을지는 loader 가 정한다(<see cref="LoadManagerLogAsync"/>, <see cref="AgentLoader"/>).
/// </summary>
internal partial class LogViewerWindow : Window
{
    /// <summary>The agent's log request carries the day offset in one byte.</summary>
    private const int MaxDaysAgo = byte.MaxValue;

    private readonly Func<int, CancellationToken, Task<LogPage>> _loader;
    private readonly string _fileTag;
    private readonly string? _folder;
    private int _daysAgo;
    private DateTime _day;
    private CancellationTokenSource? _loading;

    /// <param name="fileTag">저장할 파일 이름의 앞부분, 예: "manager" → manager-20250101.log.</param>
    /// <param name="folder">로그 폴더. 주면 폴더 열기 단추를 보인다.</param>
    public LogViewerWindow(string title, string subtitle, Func<int, CancellationToken, Task<LogPage>> loader,
        string fileTag, string? folder = null, UiSettings? ui = null)
    {
        _loader = loader;
        _fileTag = fileTag;
        _folder = folder;
        InitializeComponent();
        DarkTitleBar.Apply(this, "BgColor");
        ui?.Attach(this, Root);
        Title = $"{title} — {subtitle}";
        HeadingText.Text = title;
        SubtitleText.Text = subtitle;
        FolderButton.Visibility = folder is null ? Visibility.Collapsed : Visibility.Visible;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A newer load or the window's close cancels the older one, so a late page never
        // replaces the day now shown.
        _loading?.Cancel();
        var loading = _loading = new CancellationTokenSource();
        _day = DateTime.Now.Date.AddDays(-_daysAgo);
        DayText.Text = DayLabel(_daysAgo, _day);
        OlderButton.IsEnabled = _daysAgo < MaxDaysAgo;
        NewerButton.IsEnabled = _daysAgo > 0;
        SaveButton.IsEnabled = false;
        LogText.Text = string.Empty;
        ShowNote("불러오는 중…", "MutedBrush");

        LogPage page;
        try
        {
            page = await _loader(_daysAgo, loading.Token);
        }
        catch (OperationCanceledException) when (loading.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            page = new LogPage(string.Empty, false, ex.Message);
        }
        if (loading.IsCancellationRequested) return;

        LogText.Text = page.Text;
        LogText.ScrollToEnd();
        SaveButton.IsEnabled = page.Text.Length > 0;
        if (page.Problem is not null) ShowNote(page.Problem, "WarnBrush");
        else if (page.Truncated) ShowNote("로그가 길어 일부만 받았습니다.", "MutedBrush");
        else NoteText.Visibility = Visibility.Collapsed;
    }

    private static string DayLabel(int daysAgo, DateTime day)
    {
        var date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return daysAgo switch
        {
            0 => $"오늘 ({date})",
            1 => $"어제 ({date})",
            _ => $"{daysAgo}일 전 ({date})",
        };
    }

    private void ShowNote(string text, string brushKey)
    {
        NoteText.Text = text;
        NoteText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
        NoteText.Visibility = Visibility.Visible;
    }

    private async void OnOlderClicked(object sender, RoutedEventArgs e)
    {
        _daysAgo = Math.Min(_daysAgo + 1, MaxDaysAgo);
        await LoadAsync();
    }

    private async void OnNewerClicked(object sender, RoutedEventArgs e)
    {
        _daysAgo = Math.Max(_daysAgo - 1, 0);
        await LoadAsync();
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{_fileTag}-{_day.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log",
            Filter = "로그 파일 (*.log)|*.log|모든 파일 (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, LogText.Text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppDialog.Show(this, "로그를 저장하지 못했습니다.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_folder!);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_folder!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "로그 폴더를 열지 못했습니다.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _loading?.Cancel();
        base.OnClosed(e);
    }
}
