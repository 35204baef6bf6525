using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NorroFen.Clipboard;

namespace NorroFen.Manager;

/// <summary>
/// Windows 클립보드. 클립보드 API 는 STA 스레드를 요구하므로 전용 STA 스레드에서 모든 작업을 돌리고,
/// 메시지 전용 창으로 클립보드 변경(WM_CLIPBOARDUPDATE)을 듣는다. 이 객체가 쓴 변경은 클립보드
/// 시퀀스 번호로 알아보고 OwnWrite 로 알린다.
/// </summary>
internal sealed class StaClipboardAccess : IClipboardAccess
{
    private const int WmClipboardUpdate = 0x031D;
    private const int CantOpenRetries = 10;
    private static readonly TimeSpan CantOpenDelay = TimeSpan.FromMilliseconds(50);

    private readonly Dispatcher _dispatcher;
    private HwndSource? _listener;
    // The clipboard sequence number right after this object's last write; 0 means none yet.
    private uint _ownSequence;

    public StaClipboardAccess()
    {
        var ready = new TaskCompletionSource<Dispatcher>();
        var thread = new Thread(() =>
        {
            ready.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "클립보드" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        _dispatcher = ready.Task.GetAwaiter().GetResult();
        try
        {
            _dispatcher.Invoke(() =>
            {
                // A message-only window: it is never shown and only receives the clipboard notices.
                _listener = new HwndSource(new HwndSourceParameters("NorroFenClipboard") { ParentWindow = new IntPtr(-3) });
                _listener.AddHook(OnMessage);
                if (!AddClipboardFormatListener(_listener.Handle))
                    throw new ClipboardUnavailableException("클립보드 변경을 들을 수 없습니다.");
            });
        }
        catch
        {
            // The caller gets no object to dispose, so the clipboard thread is ended here.
            Dispose();
            throw;
        }
    }

    public event EventHandler<ClipboardChangedEventArgs>? Changed;

    public Task<ClipboardSnapshot> ReadAsync() => RunAsync(() =>
    {
        if (System.Windows.Clipboard.ContainsFileDropList())
            return ClipboardSnapshot.OfFiles([.. System.Windows.Clipboard.GetFileDropList().Cast<string>()]);
        if (System.Windows.Clipboard.ContainsText())
            return ClipboardSnapshot.OfText(System.Windows.Clipboard.GetText());
        var data = System.Windows.Clipboard.GetDataObject();
        return data is null || data.GetFormats().Length == 0 ? ClipboardSnapshot.Empty : ClipboardSnapshot.Other;
    });

    public Task SetTextAsync(string text) => RunAsync(() =>
    {
        System.Windows.Clipboard.SetText(text);
        return _ownSequence = GetClipboardSequenceNumber();
    });

    public Task SetFilesAsync(IReadOnlyList<string> files) => RunAsync(() =>
    {
        var list = new StringCollection();
        list.AddRange([.. files]);
        System.Windows.Clipboard.SetFileDropList(list);
        return _ownSequence = GetClipboardSequenceNumber();
    });

    public Task<bool> ClearIfOwnedAsync() => RunAsync(() =>
    {
        if (_ownSequence == 0 || GetClipboardSequenceNumber() != _ownSequence) return false;
        System.Windows.Clipboard.Clear();
        _ownSequence = 0;
        return true;
    });

    public void Dispose()
    {
        if (_dispatcher.HasShutdownStarted) return;
        _dispatcher.Invoke(() =>
        {
            if (_listener is not null)
            {
                RemoveClipboardFormatListener(_listener.Handle);
                _listener.Dispose();
                _listener = null;
            }
        });
        _dispatcher.InvokeShutdown();
    }

    private IntPtr OnMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmClipboardUpdate)
        {
            var own = _ownSequence != 0 && GetClipboardSequenceNumber() == _ownSequence;
            Changed?.Invoke(this, new ClipboardChangedEventArgs(own));
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs on the clipboard thread. Another program holding the clipboard open makes the call
    /// fail for a moment, so it is retried before ClipboardUnavailableException.
    /// </summary>
    private Task<T> RunAsync<T>(Func<T> work) => _dispatcher.InvokeAsync(async () =>
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return work();
            }
            catch (Exception ex) when (ex is COMException or ExternalException)
            {
                if (attempt == CantOpenRetries) throw new ClipboardUnavailableException("클립보드를 다른 프로그램이 쓰고 있습니다.", ex);
                await Task.Delay(CantOpenDelay);
            }
        }
    }).Task.Unwrap();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
