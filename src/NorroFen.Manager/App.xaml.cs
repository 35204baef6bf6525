/*
 * Runs the Manager's startup and sign-in flow. A service provider supplies the UI settings and
 * main window, the theme is applied, and a startup update check may end the process. Otherwise a
 * loop tries the saved account, falls back to the login window, and registers the login until
 * registration yields a result. After that the main window is shown, a heartbeat keeper is started
 * for registered logins, a timer renews stale tokens, and a background update check runs. Sign-out
 * and log-out start a new process with the skip-login argument and shut down this one.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NorroFen.Client;
using NorroFen.Core;
using NorroFen.Security;

namespace NorroFen.Manager;

public partial class App : Application
{
    /// <summary>저장된 로그인을 건너뛰고 로그인 창을 띄운다. 로그아웃으로 재시작할 때 붙인다.</summary>
    private const string SkipAutoLoginArg = "--login";
    private ServiceProvider? _services;
    private NorroFen.Client.ManagerLoginClient? _loginClient;
    /// <summary>
    /// Set only when registration returned Registered with an ID. SignOut clears it before shutting
    /// down, so OnExit then has no keeper to stop.
    /// </summary>
    private ManagerLoginKeeper? _keeper;
    private System.Windows.Threading.DispatcherTimer? _tokenTimer;

    /// <summary>토큰 만료를 살피는 주기.</summary>
    private static readonly TimeSpan TokenCheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// OnStartup is async void, so this catch is the only handler for StartAsync failures. It must
    /// call Shutdown itself, because the explicit shutdown mode set below would otherwise leave the
    /// app running with no window.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LinkStats.Sink = ManagerLog.Info;
        ManagerLog.Info($"환경 — {SystemProbe.PowerText()} · {SystemProbe.NetworkText()}");

        // 로그인을 통과하는 동안 창이 없어도 앱이 닫히지 않게 한다.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            await StartAsync(e.Args);
        }
        catch (Exception ex)
        {
            AppDialog.Show(null, $"시작하지 못했습니다.\n\n{ex.Message}", "LandaRia Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private async Task StartAsync(string[] args)
    {
        // RestartToLogin passes this argument, so a restarted process always goes straight to the
        // login window.
        var skipAutoLogin = args.Contains(SkipAutoLoginArg);

        var services = new ServiceCollection();
        ConfigureServices(services);
        _services = services.BuildServiceProvider();

        var ui = _services.GetRequiredService<UiSettings>();
        AppTheme.Apply(ui.LightTheme);
        ui.ThemeChanged += (_, _) => AppTheme.Apply(ui.LightTheme);
        AppDialog.Ui = ui;

        // The update check runs before any login. A true result means the app must close to apply
        // the update.
        if (await TryUpdateOnStartupAsync(args)) { Shutdown(); return; }

        string? token = null;
        string? username = null;
        string? password = null;
        var authServerUrl = NorroFen.Client.EndpointDefaults.WebBaseUrl;
        string? signalingUrl = null;
        NorroFen.Client.ManagerLoginStart? login = null;
        NorroFen.Client.RenewingAccessToken? renewing = null;

        // 설정의 자동 로그인이 켜져 있으면 저장된 계정으로 곧장 들어간다. 자격증명이 거부되면
        // 평소의 로그인 창으로 물러난다.
        var tryAutoLogin = ManagerAutoLogin.ShouldTry(skipAutoLogin, ui.Current.AutoLogin);
        var enteredManually = false;
        // Only the first pass can use the saved credential, because tryAutoLogin is cleared right
        // away. A null from RegisterAsync (limit prompt declined, or a failure already shown)
        // sends every later pass to the login window.
        while (login is null)
        {
            token = null;

            var credential = tryAutoLogin ? CredentialStore.Load() : null;
            tryAutoLogin = false;
            if (credential is not null)
            {
                // The saved account signs in to the server it was saved for.
                authServerUrl = credential.AuthServer;
                var auth = await new NorroFen.Client.AuthClient(authServerUrl)
                    .LoginAsync(credential.Username, credential.Password);
                if (auth.Success)
                {
                    token = auth.Token;
                    username = credential.Username;
                    password = credential.Password;
                    signalingUrl = NorroFen.Client.EndpointDefaults.ResolveSignalingUrl(auth.SignalingUrl);
                }
            }

            enteredManually = token is null;
            if (token is null)
            {
                var loginWindow = CreateLoginWindow();
                if (loginWindow.ShowDialog() != true) { Shutdown(); return; }
                token = loginWindow.Token!;
                username = loginWindow.Username;
                password = loginWindow.Password;
                authServerUrl = loginWindow.AuthServerUrl;
                signalingUrl = loginWindow.SignalingUrl;
            }

            // 토큰은 같은 계정으로 다시 받아 갱신한다.
            _loginClient?.Dispose();
            // Per-pass copies keep the renewal lambda on this pass's account. The outer locals are
            // reassigned on later passes and would otherwise change what the lambda signs in with.
            var loginUsername = username;
            var loginPassword = password;
            var loginServerUrl = authServerUrl;
            renewing = new NorroFen.Client.RenewingAccessToken(token,
                async ct => await new NorroFen.Client.AuthClient(loginServerUrl).LoginAsync(loginUsername!, loginPassword!, ct), null, signalingUrl);
            _loginClient = new NorroFen.Client.ManagerLoginClient(authServerUrl, renewing.GetAsync);

            // quiet is false here, so a Failed outcome shows its error and returns null, which
            // repeats the loop.
            login = await RegisterAsync(_loginClient, quiet: false);
        }

        if (enteredManually) ui.SetAutoLogin(true);

        var main = _services.GetRequiredService<MainWindow>();
        main.LogoutRequested += (_, _) => LogOut(ui);
        main.SetSession(renewing, username!, authServerUrl, NorroFen.Client.EndpointDefaults.ResolveSignalingUrl(signalingUrl));
        main.Show();
        MainWindow = main;
        // Now that the main window exists, closing it ends the app instead of the explicit
        // shutdown used during login.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // Only a Registered outcome with an ID is kept alive by heartbeats; Unsupported or a quiet
        // Failed outcome runs without a keeper.
        if (login.Outcome == NorroFen.Client.ManagerLoginStartOutcome.Registered && login.LoginId is not null)
        {
            // The keeper's re-register callback runs quietly on this same client. If the login is
            // lost, it calls SignOut with a message.
            var client = _loginClient!;
            _keeper = new ManagerLoginKeeper(client, login.LoginId, login.HeartbeatSeconds,
                () => RegisterAsync(client, quiet: true), SignOut);
            _keeper.Start();
        }

        // 토큰이 만료된 채로 남지 않게 주기적으로 만료를 살핀다.
        renewing = renewing!;
        _tokenTimer = new System.Windows.Threading.DispatcherTimer { Interval = TokenCheckInterval };
        // Checks only every ten minutes. RenewAsync is started but not awaited, so a renewal still
        // in progress does not block the UI thread.
        _tokenTimer.Tick += (_, _) => { if (renewing.IsStale) renewing.RenewAsync(); };
        _tokenTimer.Start();

        // 로그인을 마친 뒤 백그라운드에서 업데이트를 확인한다.
        _ = CheckForUpdatesAsync();
    }

    /// <summary>로그인이 끊겼다 — 세션을 정리하고 로그인 창부터 다시 시작한다.</summary>
    private void SignOut(string message)
    {
        var main = MainWindow as MainWindow;
        // Sessions close before the message box, so nothing stays connected while the dialog waits
        // for the user.
        main?.CloseAllSessions();
        AppDialog.Show(main, message, "LandaRia Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        _keeper = null;
        RestartToLogin(main);
    }

    /// <summary>로그아웃 — 자동 로그인을 끄고 로그인 창으로 돌아간다.</summary>
    private void LogOut(UiSettings ui)
    {
        ui.SetAutoLogin(false);
        var main = MainWindow as MainWindow;
        main?.CloseAllSessions();
        RestartToLogin(main);
    }

    /// <summary>로그인 창부터 뜨도록 프로세스를 다시 띄우고 이 프로세스를 닫는다.</summary>
    private void RestartToLogin(MainWindow? main)
    {
        var exe = Environment.ProcessPath;
        // If the process path is unknown, no new process starts, but this one still shuts down.
        if (exe is not null) System.Diagnostics.Process.Start(exe, SkipAutoLoginArg);
        // Lets the main window close during Shutdown without its exit confirmation.
        main?.SkipExitPrompt();
        Shutdown();
    }

    /// <summary>시작할 때 새 버전을 확인해 받는다. 적용을 위해 앱을 닫아야 하면 true.</summary>
    private static async Task<bool> TryUpdateOnStartupAsync(string[] args)
    {
        // The dialog is created on the UI dispatcher only if the updater invokes the callback. The
        // finally block finishes it whether staging returns or throws, and a throw reaches the
        // catch in OnStartup.
        UpdateWindow? window = null;
        try
        {
            var updater = new NorroFen.Client.UpdateService(NorroFen.Client.EndpointDefaults.UpdateFeedUrl("console"));
            return await updater.TryStageOnStartupAsync(args, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60),
                currentVersion => Current.Dispatcher.Invoke(() =>
                {
                    window = new UpdateWindow(currentVersion);
                    window.Show();
                    return window;
                }),
                ct => NorroFen.Client.UpdatePolicy.ShouldUpdateAsync("console", NorroFen.Client.UpdateService.ResolveAppVersion(), message => ManagerLog.Info(message), ct));
        }
        finally
        {
            window?.Finish();
        }
    }

    /// <summary>백그라운드에서 새 버전을 확인해 받아 둔다.</summary>
    private static async Task CheckForUpdatesAsync()
    {
        // Runs fire-and-forget after login, so every exception is swallowed here rather than left
        // unobserved.
        try
        {
            await new NorroFen.Client.UpdateService(NorroFen.Client.EndpointDefaults.UpdateFeedUrl("console")).CheckAndStageAsync(
                true,
                false,
                ct => NorroFen.Client.UpdatePolicy.ShouldUpdateAsync("console", NorroFen.Client.UpdateService.ResolveAppVersion(), message => ManagerLog.Info(message), ct));
        }
        catch (Exception)
        {
            // 업데이트 확인이 실패해도 앱 사용에는 지장이 없다.
        }
    }

    private LoginWindow CreateLoginWindow()
    {
        // The scale setting is applied to the content and then to the window width. A scale of
        // 1.25 turns a 400-wide window into 500.
        var win = new LoginWindow("원격 뷰 · 제어·관리용", "Manager", false, false);
        var scale = _services!.GetRequiredService<UiSettings>().Scale;
        if (win.Content is FrameworkElement root)
        {
            UiScale.Apply(root, scale);
            win.Width *= scale;
        }
        return win;
    }

    /// <summary>Manager 로그인을 등록한다. 한도를 넘으면 사용자에게 묻고, quiet이면 실패를 알리지 않는다.</summary>
    private static async Task<ManagerLoginStart?> RegisterAsync(NorroFen.Client.ManagerLoginClient client, bool quiet)
    {
        // Registration first runs with the last argument false. On LimitReached the user is asked,
        // with No as the default; Yes retries with true. Registered and Unsupported are returned
        // as is. Failed is returned when quiet, or shown and turned into null otherwise. Any other
        // outcome, including a second LimitReached, yields null.
        var machineName = Environment.MachineName;
        var version = NorroFen.Client.UpdateService.ResolveAppVersion();
        var result = await client.StartAsync(machineName, version, false);
        if (result.Outcome == NorroFen.Client.ManagerLoginStartOutcome.LimitReached)
        {
            var answer = AppDialog.Show(null,
                NorroFen.Client.ManagerLoginPolicy.LimitPrompt(result, TimeZoneInfo.Local),
                "LandaRia Manager", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return null;
            result = await client.StartAsync(machineName, version, true);
        }
        switch (result.Outcome)
        {
            case NorroFen.Client.ManagerLoginStartOutcome.Registered:
            case NorroFen.Client.ManagerLoginStartOutcome.Unsupported:
                return result;
            case NorroFen.Client.ManagerLoginStartOutcome.Failed:
                if (quiet) return result;
                AppDialog.Show(null, result.Error ?? "Manager 로그인을 등록하지 못했습니다.", "LandaRia Manager", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            default:
                return null;
        }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddEvdebexSecurity();
        services.AddSingleton<UiSettings>();
        services.AddSingleton<MainWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // OnExit is synchronous, so it blocks on the keeper's stop. Exceptions are ignored
            // because the app is already exiting.
            _keeper?.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // 종료 직후라 예외를 흘리지 않는다.
        }

        // Stopping the timer first keeps a Tick from starting a renewal while the login client and
        // services are being disposed.
        _tokenTimer?.Stop();
        _loginClient?.Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }
}
