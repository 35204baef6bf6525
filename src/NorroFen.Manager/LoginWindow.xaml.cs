using System.Windows;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 로그인 창. 계정으로 서버에 로그인하고, 성공하면 계정을 저장해 다음 자동 로그인에 쓴다.
/// 로그인하면 ShowDialog 가 true 를 돌려주고, 받은 토큰과 계정을 속성으로 내놓는다.
/// </summary>
public partial class LoginWindow : Window
{
    // Cancelled when the window closes, so a pending sign-in does not finish into a closed window.
    private readonly CancellationTokenSource _closing = new();

    /// <param name="showServer">서버 주소 칸을 보인다. 감추면 저장된 서버, 없으면 기본 서버를 쓴다.</param>
    /// <param name="showRemember">저장 여부를 고르는 칸을 보인다. 감추면 늘 저장한다.</param>
    public LoginWindow(string tagline, string appName, bool showServer, bool showRemember)
    {
        InitializeComponent();
        DarkTitleBar.Apply(this, "BgColor");
        Title = $"LandaRia {appName} — 로그인";
        AppNameText.Text = $"LandaRia {appName}";
        TaglineText.Text = tagline;
        ServerRow.Visibility = showServer ? Visibility.Visible : Visibility.Collapsed;
        RememberCheck.Visibility = showRemember ? Visibility.Visible : Visibility.Collapsed;

        // The saved account fills the server and the user name; the password is typed again.
        var saved = CredentialStore.Load();
        ServerBox.Text = saved?.AuthServer ?? EndpointDefaults.WebBaseUrl;
        UserBox.Text = saved?.Username ?? string.Empty;
        Loaded += (_, _) => { if (UserBox.Text.Length == 0) UserBox.Focus(); else PasswordInput.Focus(); };
    }

    public string? Token { get; private set; }
    public string? Username { get; private set; }
    public string? Password { get; private set; }
    public string AuthServerUrl { get; private set; } = EndpointDefaults.WebBaseUrl;
    public string? SignalingUrl { get; private set; }

    private async void OnLoginClicked(object sender, RoutedEventArgs e)
    {
        var server = ServerBox.Text.Trim();
        var user = UserBox.Text.Trim();
        var password = PasswordInput.Password;
        // An empty field is answered here; no request is sent.
        if (user.Length == 0 || password.Length == 0)
        {
            ShowError("아이디와 비밀번호를 입력하세요.");
            return;
        }

        LoginButton.IsEnabled = false;
        LoginButton.Content = "로그인 중…";
        ErrorText.Visibility = Visibility.Collapsed;
        AuthResult result;
        try
        {
            result = await new AuthClient(server).LoginAsync(user, password, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // A malformed server address fails before any request is made.
            ShowError(ex.Message);
            return;
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = "로그인";
        }

        if (!result.Success || string.IsNullOrEmpty(result.Token))
        {
            ShowError(result.Error ?? "로그인하지 못했습니다.");
            return;
        }

        if (RememberCheck.IsChecked == true)
        {
            // A failed save only loses the next auto-login; this sign-in still goes on.
            try { CredentialStore.Save(server, user, password); }
            catch (Exception ex) { ManagerLog.Warn($"[로그인] 계정을 저장하지 못했다: {ex.GetType().Name} {ex.Message}"); }
        }

        Token = result.Token;
        Username = user;
        Password = password;
        AuthServerUrl = server;
        SignalingUrl = result.SignalingUrl;
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        _closing.Cancel();
        base.OnClosed(e);
    }
}
