using System.ComponentModel;
using System.Windows;

namespace NorroFen.Manager;

/// <summary>
/// 소프트웨어 업데이트 진행창. 내려받는 동안은 닫을 수 없다.
/// 내려받기가 끝나면 <see cref="Finish"/>가 닫아 준다.
/// </summary>
public partial class UpdateWindow : Window, IProgress<int>
{
    /// <summary>
    /// Remains false until Finish, and OnClosing uses it to refuse every close before then.
    /// </summary>
    private bool _done;

    public UpdateWindow(string version)
    {
        InitializeComponent();
        Client.DarkTitleBar.Apply(this, "BgColor");
        // Ui may be null, and then no scale is applied to this window.
        AppDialog.Ui?.Attach(this, Root);
        Heading.Text = $"새 버전({version})으로 업데이트하는 중";
    }

    /// <summary>내려받기 진행률(0~100)을 알려 준다. 스레드 어디서 불러도 된다.</summary>
    public void Report(int value) => Dispatcher.BeginInvoke(() =>
    {
        // Values outside 0..100 are clamped rather than rejected, so 130 shows 100%.
        var percent = Math.Clamp(value, 0, 100);
        Progress.Value = percent;
        Percent.Text = percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    });

    /// <summary>내려받기가 끝났다. 이제 창을 닫는다.</summary>
    public void Finish()
    {
        _done = true;
        // _done must be set before Close, or OnClosing would cancel this close too.
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 내려받는 동안은 닫지 않는다.
        e.Cancel = !_done;
        // When not done, the user's close request is cancelled.
        base.OnClosing(e);
    }
}
