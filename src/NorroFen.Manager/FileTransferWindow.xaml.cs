using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroFen.Client;
using NorroFen.FileTransfer;

namespace NorroFen.Manager;

/// <summary>
/// 원격 PC 와 파일을 주고받는 단일 인스턴스 창. 파일트랜스포트 채널은 하나이므로 이 창도 한 번에 하나만 연다 —
/// <see cref="MainWindow.OpenFileTransfer"/> 가 세션이 바뀌면 전송을 끊고 창을 닫는다,
/// <see cref="MarkDisconnected"/> 는 그 사이 원격 PC 와의 연결이 끊긴 경우에만 호출된다.
/// </summary>
/// <remarks>
/// Enabled / IsChecked 를 Collapsed / Visibility 로 바인딩하지 않는다 —
/// setter 없는 dependency property 바인딩에 값을 넣으면 LocalValue 가 bind key 로
/// 굳는다. 표시 상태는 십여 줄의 명령형 갱신으로 처리한다 (기능 전용 창 규칙).
/// </remarks>
public partial class FileTransferWindow : Window
{
    private const string NeedFolderTip = "받을 폴더를 먼저 여세요";
    private const string DisconnectedTip = "원격 PC 와의 연결이 끊겼습니다";
    private const string DisconnectedMessage
        = "원격 PC 와의 연결이 끊겼습니다. 원격 화면을 다시 연결한 뒤 파일 창을 열어 주세요. (내 PC 쪽은 계속 볼 수 있습니다.)";

    private readonly RemoteFileClient _files;
    private readonly ObservableCollection<TransferRow> _rows = [];

    private string _localPath = string.Empty;
    private string _remotePath = string.Empty;
    /// <summary>각 목록의 로드 세대 — 비동기 로드 도중 경로가 바뀌면 낡은 결과를 버린다.</summary>
    private int _localVersion;
    private int _remoteVersion;
    /// <summary>
    /// 이 세대의 로드가 성공(또는 봉인)으로 끝났는지 — 전송 완료 뒤 자동 새로고침의 조건.
    /// 실패한 로드는 대상 폴더를 방금 본 것이 아니므로 "이미 최신"으로 보지 않는다.
    /// </summary>
    private int _localSettled;
    private int _remoteSettled;
    private readonly PaneErrorState _errors = new();

    private bool _closed;
    /// <summary>원격 PC 와의 연결이 끊겨 버튼을 잠근 상태인지 (<see cref="MarkDisconnected"/> →/<see cref="UpdateButtons"/>).</summary>
    private bool _disconnected;

    public FileTransferWindow(RemoteFileClient files, int slot, string displayName, UiSettings ui)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(ui);
        _files = files;

        InitializeComponent();
        DarkTitleBar.Apply(this, "BgColor");
        Title = $"{displayName} · {slot}번 — 파일 전송";
        RemoteTitle.Text = $"원격 PC · {slot}번 {displayName}";

        // 다른 매니저 창(잠금화면·채팅·클립보드)과 같은 방식 — 이 창도 자기 스케일을 직접 받는다.
        ui.Attach(this, Root);
        var area = SystemParameters.WorkArea;
        Width = Math.Min(Width * ui.Scale, area.Width * 0.95);
        Height = Math.Min(Height * ui.Scale, area.Height * 0.95);

        TransferList.ItemsSource = _rows;
        UpdateButtons();

        // 창이 열린 뒤에 목록을 채운다 — 원격 목록 조회는 핸들러를 돌리는 스레드를 대기하므로
        // 창 생성 경로에서 await 하면 창이 뜨기 전에 시간을 끈다.
        Loaded += (_, _) =>
        {
            _ = ShowLocalAsync(string.Empty);
            _ = ShowRemoteAsync(string.Empty);
        };
    }

    // ---- 목록 표시 -------------------------------------------------------

    /// <summary>
    /// 내 PC 쪽 목록을 읽어 표시한다. <paramref name="path"/> 가 빈 문자열이면 드라이브 목록.
    /// 읽기는 스레드 풀에서 하고 세대 검사는 await 뒤에 한다 — 끝난 순서가 아니라 시작 순서가 선택된다.
    /// </summary>
    private async Task ShowLocalAsync(string path)
    {
        // Each call takes a new generation number; only the latest-started load may update the
        // pane or mark itself settled, so a slow earlier load finishing last is ignored.
        var version = ++_localVersion;
        try
        {
            await LoadLocalAsync(path, version);
        }
        finally
        {
            // Settled is recorded even when the load failed, but only for the current generation;
            // a superseded load leaves the older settled value, which then differs from
            // _localVersion and suppresses the post-transfer refresh.
            if (version == _localVersion)
                _localSettled = version;
        }
    }

    private async Task ShowRemoteAsync(string path, string? select = null)
    {
        // Returning before bumping _remoteVersion keeps the generation sealed by MarkDisconnected,
        // so settled stays equal to version and no refresh is attempted later.
        if (_disconnected) return; // 끊긴 연결에 목록 요청을 보내지 않는다 — 버튼은 잠겨 있지만 경로 입력 등이 여기로 온다.
        var version = ++_remoteVersion;
        try
        {
            await LoadRemoteAsync(path, select, version);
        }
        finally
        {
            if (version == _remoteVersion)
                _remoteSettled = version;
        }
    }

    private async Task LoadLocalAsync(string path, int version)
    {
        DirectoryListing listing;
        try
        {
            // An empty path means "list roots"; other listings are capped at 5000 entries and
            // report Truncated when the cap is hit.
            listing = path.Length == 0
                ? await Task.Run(FileSystemBrowser.ListRoots)
                : await Task.Run(() => FileSystemBrowser.List(path, 5000));
        }
        catch (Exception ex)
        {
            if (!_closed && version == _localVersion)
            {
                ShowError(FilePaneLogic.DescribeError(ex, remote: false), PaneErrorSource.Local);
                // The path box may hold text the user typed; restoring the last good path keeps
                // box and list in agreement after a failed navigation.
                LocalPathBox.Text = _localPath; // 옮기지 못했으면 입력줄을 되돌린다.
            }
            return;
        }

        // _closed is checked too because the window can close while the read runs on the thread
        // pool, and its controls must not be updated then.
        if (_closed || version != _localVersion) return; // await 사이에 밀려난 요청 — 새 경로의 목록을 덮지 않는다.
        _localPath = listing.Path;
        LocalPathBox.Text = listing.Path;
        LocalList.ItemsSource = listing.Entries.Select(e => new PaneItem(e)).ToList();
        ShowListingNotice(listing, PaneErrorSource.Local);
        UpdateButtons();
    }

    private async Task LoadRemoteAsync(string path, string? select, int version)
    {
        DirectoryListing listing;
        try
        {
            listing = path.Length == 0
                ? await _files.ListRootsAsync(default)
                : await _files.ListAsync(path, default);
        }
        catch (Exception ex)
        {
            if (!_closed && version == _remoteVersion)
            {
                ShowError(FilePaneLogic.DescribeError(ex, remote: true), PaneErrorSource.Remote);
                RemotePathBox.Text = _remotePath;
            }
            return;
        }

        if (_closed || version != _remoteVersion) return;
        _remotePath = listing.Path;
        RemotePathBox.Text = listing.Path;
        var items = listing.Entries.Select(e => new PaneItem(e)).ToList();
        RemoteList.ItemsSource = items;
        ShowListingNotice(listing, PaneErrorSource.Remote);

        // select names an entry to highlight after the reload, such as a freshly created folder;
        // if it is absent from the new listing nothing is selected.
        if (select is not null)
        {
            var target = items.FirstOrDefault(i => FilePaneLogic.SamePath(i.Entry.FullPath, select));
            if (target is not null)
            {
                RemoteList.SelectedItem = target;
                RemoteList.ScrollIntoView(target);
            }
        }
        UpdateButtons();
    }

    private void ShowListingNotice(DirectoryListing listing, PaneErrorSource source)
    {
        // Clearing happens before the truncation check so a truncated listing shows only the
        // truncation notice for this pane, not the previous failure.
        _errors.Succeeded(source); // 목록이 도착했다는 사실만으로 이 팬의 목록 실패 표시를 거둔다.
        if (listing.Truncated)
            _errors.Set(source, FilePaneLogic.TruncatedMessage);
        RenderErrors();
    }

    private void OnLocalUpClicked(object sender, RoutedEventArgs e) => _ = ShowLocalAsync(FilePaneLogic.ParentOf(_localPath));
    private void OnRemoteUpClicked(object sender, RoutedEventArgs e) => _ = ShowRemoteAsync(FilePaneLogic.ParentOf(_remotePath));
    private void OnLocalRefreshClicked(object sender, RoutedEventArgs e) => _ = ShowLocalAsync(_localPath);
    private void OnRemoteRefreshClicked(object sender, RoutedEventArgs e) => _ = ShowRemoteAsync(_remotePath);

    private void OnLocalPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var typed = LocalPathBox.Text.Trim();
        if (!FilePaneLogic.IsAcceptablePathInput(typed))
        {
            ShowError(FileErrors.Describe(FileErrorCode.InvalidPath), PaneErrorSource.Local); // 경로 형식
            return;
        }
        _ = ShowLocalAsync(typed);
    }

    private void OnRemotePathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var typed = RemotePathBox.Text.Trim();
        if (!FilePaneLogic.IsAcceptablePathInput(typed))
        {
            ShowError(FileErrors.Describe(FileErrorCode.InvalidPath), PaneErrorSource.Remote);
            return;
        }
        _ = ShowRemoteAsync(typed);
    }

    private void OnLocalListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OpenTarget(e, LocalList) is { } path) _ = ShowLocalAsync(path);
    }

    private void OnRemoteListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OpenTarget(e, RemoteList) is { } path) _ = ShowRemoteAsync(path);
    }

    private void OnLocalListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && LocalList.SelectedItem is PaneItem { IsContainer: true } item)
        {
            e.Handled = true;
            _ = ShowLocalAsync(item.Entry.FullPath);
        }
        else if (e.Key == Key.Back && _localPath.Length > 0) // ListView 는 Back 을 쓰지 않는다 — 네이티브 탐색기처럼 상위로.
        {
            e.Handled = true;
            _ = ShowLocalAsync(FilePaneLogic.ParentOf(_localPath));
        }
    }

    private void OnRemoteListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && RemoteList.SelectedItem is PaneItem { IsContainer: true } item)
        {
            e.Handled = true;
            _ = ShowRemoteAsync(item.Entry.FullPath);
        }
        else if (e.Key == Key.Back && _remotePath.Length > 0)
        {
            e.Handled = true;
            _ = ShowRemoteAsync(FilePaneLogic.ParentOf(_remotePath));
        }
    }

    /// <summary>더블클릭한 항목이 들어가기(폴더)를 할 수 있는 것일 때만 그 경로를 돌려준다.</summary>
    private static string? OpenTarget(MouseButtonEventArgs e, ListView list)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source) return null;
        // ContainerFromElement maps the clicked visual to its row; a double click on empty space
        // or a header yields no container and opens nothing.
        if (ItemsControl.ContainerFromElement(list, source) is not ListViewItem { Content: PaneItem { IsContainer: true } item })
            return null;
        return item.Entry.FullPath;
    }

    private async void OnRemoteNewFolderClicked(object sender, RoutedEventArgs e)
    {
        var parent = _remotePath;
        // New folders are only created inside an opened folder; at the root list there is no
        // parent to create in.
        if (parent.Length == 0) return;
        RemoteNewFolderButton.IsEnabled = false;
        try
        {
            var created = await _files.MakeDirectoryAsync(parent, "새 폴더", default);
            // Reload only if the pane still shows the parent; otherwise the user navigated away
            // during the request and the old folder must not reappear.
            if (!_closed && FilePaneLogic.SamePath(_remotePath, parent))
                await ShowRemoteAsync(parent, created); // 생성에 걸린 시간 동안 폴더를 옮겼다면 옛 폴더를 다시 보여 주지 않는다
        }
        catch (Exception ex)
        {
            if (!_closed) ShowError(FilePaneLogic.DescribeError(ex, remote: true), PaneErrorSource.Remote);
        }
        finally
        {
            // Re-enabling goes through UpdateButtons rather than setting true, so a disconnect
            // during the request keeps the button locked.
            if (!_closed) UpdateButtons();
        }
    }

    // ---- 전송 ---------------------------------------------------------------

    private void OnPaneSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void OnUploadClicked(object sender, RoutedEventArgs e)
        => StartFromSelection(TransferDirection.Upload, LocalList, _remotePath);

    private void OnDownloadClicked(object sender, RoutedEventArgs e)
        => StartFromSelection(TransferDirection.Download, RemoteList, _localPath);

    private void StartFromSelection(TransferDirection direction, ListView source, string destination)
    {
        // The destination is the other pane's current folder; an empty path means that pane is at
        // the root list and has no folder to receive into.
        if (destination.Length == 0)
        {
            ShowError("받을 폴더를 먼저 여세요.", PaneErrorSource.Transfer);
            return;
        }
        var selection = FilePaneLogic.BuildSelection(source.SelectedItems.OfType<PaneItem>().Select(i => i.Entry));
        if (selection.Error is not null)
        {
            ShowError(selection.Error, PaneErrorSource.Transfer);
            return;
        }
        // An empty selection is silently ignored, leaving any transfer error shown.
        if (selection.Paths.Count == 0) return;
        _errors.Succeeded(PaneErrorSource.Transfer);
        RenderErrors();
        _ = RunTransferAsync(direction, selection, destination);
    }

    private async Task RunTransferAsync(TransferDirection direction, TransferSelection selection, string destination)
    {
        var row = new TransferRow(direction, selection.Target);
        _rows.Add(row);
        // Rows accumulate until cleared; each row owns the CancellationTokenSource used for its
        // transfer.
        TransferList.ScrollIntoView(row);

        // 클라이언트 API 는 진행 보고를 호출 스레드와 무관하게 부른다(threading.md). 보고는 호출 순서대로
        // 도착하므로 각 보고를 곧장 올리는 InvokeAsync 의 발사 순서가 곧 적용 순서다.
        void OnProgress(TransferProgress p) => Dispatcher.InvokeAsync(() => row.Apply(p));

        TransferOutcome outcome;
        try
        {
            // 업로드는 destination 이 원격 대상 폴더, 다운로드는 로컬 대상 폴더.
            outcome = direction == TransferDirection.Upload
                ? await _files.UploadAsync(selection.Paths, destination, OnProgress, row.Cancellation.Token)
                : await _files.DownloadAsync(selection.Paths, destination, OnProgress, row.Cancellation.Token);
        }
        catch (Exception ex)
        {
            // 전송 API 는 실패를 결과로 돌려주지 예외로 던지지 않는다(file-transfer-guide.md 5) — 방어적 보간.
            outcome = new TransferOutcome(0, TransferStatus.Failed, FileErrorCode.Disconnected, ex.Message, 0);
        }
        // Finish runs on the UI thread after await, but progress updates queued by InvokeAsync may
        // still arrive after it; TransferRow must tolerate that order.
        row.Finish(outcome);

        // No refresh when nothing landed; a partial result with at least one completed file still
        // refreshes the destination.
        if (_closed || (outcome.FilesCompleted == 0 && outcome.Status != TransferStatus.Completed))
            return;

        // 전송이 끝난 쪽을 최신으로 다시 읽되, 그동안 폴더를 옮겨 버렸으면 그대로 둔다.
        if (direction == TransferDirection.Upload
            && _remoteSettled == _remoteVersion && FilePaneLogic.SamePath(_remotePath, destination))
            await ShowRemoteAsync(_remotePath);
        else if (direction == TransferDirection.Download
            && _localSettled == _localVersion && FilePaneLogic.SamePath(_localPath, destination))
            await ShowLocalAsync(_localPath);
    }

    private void OnCancelTransferClicked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TransferRow row }) row.Cancellation.Cancel();
    }

    private void OnCancelSelectedClicked(object sender, RoutedEventArgs e)
    {
        foreach (var row in TransferList.SelectedItems.OfType<TransferRow>().Where(r => r.CanCancel).ToList())
            row.Cancellation.Cancel();
    }

    private void OnCancelAllClicked(object sender, RoutedEventArgs e) => CancelAll();

    private void OnClearFinishedClicked(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows.Where(r => !r.CanCancel).ToList())
            _rows.Remove(row);
    }

    /// <summary>진행 중인 모든 전송을 취소한다 — 창을 닫거나 연결이 끊길 때. CTS 를 풀지는 않는다.</summary>
    private void CancelAll()
    {
        foreach (var row in _rows.Where(r => r.CanCancel).ToList())
            row.Cancellation.Cancel();
    }

    private void UpdateButtons()
    {
        var localReady = _localPath.Length > 0;
        var remoteReady = _remotePath.Length > 0;
        var linked = !_disconnected;
        LocalUpButton.IsEnabled = localReady;
        RemoteUpButton.IsEnabled = linked && remoteReady;
        RemoteRefreshButton.IsEnabled = linked;
        RemotePathBox.IsEnabled = linked;
        RemoteNewFolderButton.IsEnabled = linked && remoteReady;
        UploadButton.IsEnabled = linked && remoteReady && LocalList.SelectedItems.Count > 0;
        UploadButton.ToolTip = !linked ? DisconnectedTip
            : remoteReady ? "왼쪽에서 고른 항목을 원격 PC 의 현재 폴더로 보냅니다" : NeedFolderTip;
        DownloadButton.IsEnabled = linked && localReady && RemoteList.SelectedItems.Count > 0;
        DownloadButton.ToolTip = !linked ? DisconnectedTip
            : localReady ? "오른쪽에서 고른 항목을 내 PC 의 현재 폴더로 받습니다" : NeedFolderTip;
    }

    private void ShowError(string message, PaneErrorSource source)
    {
        _errors.Set(source, message);
        RenderErrors();
    }

    private void RenderErrors()
    {
        ErrorText.Text = _errors.Text;
        ErrorText.Visibility = _errors.HasAny ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 원격 PC 와의 연결이 끊겼다 — 이 창은 열린 채 안내만 남기고 원격 쪽 조작을 막는다
    /// (내 PC 쪽 탐색과 새로고침은 그대로 쓸 수 있다). 뒤늦게 도착한 원격 목록 응답이
    /// 끊김 안내 위에 현재 경로를 덮어씌우지 않도록 원격 로드 세대도 끝낸다.
    /// </summary>
    public void MarkDisconnected()
    {
        if (_closed || _disconnected) return;
        _disconnected = true;
        // Bumping the generation makes every in-flight remote load fail its version check, so its
        // result is dropped.
        ++_remoteVersion;        // 이미 날아간 원격 로드의 응답을 버린다
        _remoteSettled = _remoteVersion; // 버린 응답도 "정착" 이다 — 옛 폴더를 다시 그리지 않는다
        _errors.Set(PaneErrorSource.Session, DisconnectedMessage);
        RenderErrors();
        UpdateButtons();
    }

    protected override void OnClosed(EventArgs e)
    {
        // _closed is set before cancelling so transfer continuations that resume after
        // cancellation skip UI updates and refreshes.
        _closed = true;
        CancelAll();
        base.OnClosed(e);
    }
}
