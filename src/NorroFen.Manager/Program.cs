namespace NorroFen.Manager;

using Velopack;

/// <summary>관리자 GUI 의 진입점 — Velopack 시작 훅을 돌린 뒤 STA 에서 App 을 실행한다.</summary>
public static class Program
{
    /// <summary>Velopack 훅을 처리하고 WPF 앱을 실행한다.</summary>
    [STAThread]
    public static void Main()
    {
        // Must run before any WPF setup, because Velopack install and update hooks may exit the
        // process here.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
