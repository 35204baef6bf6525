using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 앱 자체 알림창 — 시스템 MessageBox 대체. LandaRia Viewer 의 AppDialog 와 같은
/// 레이아웃·팔레트. 이 코드는 브러시를 직접 만들지 않고 리소스 키로만 참조한다.
/// </summary>
public partial class AppDialog : Window
{
    /// <summary>호스트(ViewModel)가 다이얼로그에 표시할 언어·표기 방식 설정을 연결해 둔다.</summary>
    public static UiSettings? Ui { get; set; }

    /// <summary>
    /// Starts as the Esc/close-box result and is overwritten only by a button click, so closing the
    /// window any other way returns the cancel value.
    /// </summary>
    private MessageBoxResult _result;

    private AppDialog(string message, string title, MessageBoxButton buttons,
        MessageBoxImage image, MessageBoxResult defaultResult)
    {
        InitializeComponent();
        DarkTitleBar.Apply(this, "BgColor");
        Ui?.Attach(this, Root);
        Title = title;

        var (head, body) = AppDialogText.Split(message);
        Heading.Text = head;
        Body.Text = body;
        // Collapsed when there is no second paragraph so the heading's 8-pixel top margin below
        // does not leave empty space.
        Body.Visibility = body.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Unknown or None images get an empty glyph, which collapses the icon column below rather
        // than leaving a blank gap.
        var (glyph, brushKey) = image switch
        {
            MessageBoxImage.Error => ("\uEA39", "DangerBrush"),
            MessageBoxImage.Warning => ("\uE7BA", "WarnBrush"),
            MessageBoxImage.Question => ("\uE9CE", "AccentBrush"),
            MessageBoxImage.Information => ("\uE946", "AccentBrush"),
            _ => (string.Empty, "AccentBrush"),
        };
        Glyph.Text = glyph;
        // A resource reference rather than a fixed brush lets the glyph recolour when the light
        // palette is added or removed while the dialog is open.
        Glyph.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        Glyph.Visibility = glyph.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // 버튼별 결과값·라벨(예/아니요 등) — OS 기본창(MessageBox.Show)과 같은 한글 문구.
        var choices = AppDialogText.Choices(buttons);
        // Seeded before any button exists so that a close without a click yields No for YesNo,
        // Cancel for OKCancel/YesNoCancel and OK for OK.
        _result = AppDialogText.CancelResult(buttons);
        // A defaultResult not among the choices (None included) falls back to the first choice, so
        // exactly one button is always IsDefault.
        var defaultChoice = choices.Any(c => c.Result == defaultResult)
            ? defaultResult
            : choices[0].Result;

        foreach (var (label, result) in choices)
        {
            var button = new Button
            {
                Content = label,
                Height = 34,
                MinWidth = 80,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = result == defaultChoice,
                IsCancel = result == _result,
            };
            // AccentButton(주황)는 긍정(OK/예)에만. 부정·보류(아니요 등)·취소는 GhostButton(회색) —
            // "아니요"로 데이터가 지워지는 파괴적 대화상자에서 기본(주황) 강조가 '긍정'으로 오해됐다.
            var isPositive = result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
            button.SetResourceReference(StyleProperty, isPositive ? "AccentButton" : "GhostButton");
            // Records the clicked result before closing; ShowDialog returns after this handler, so
            // Show reads the value set here.
            button.Click += (_, _) => { _result = result; Close(); };
            Buttons.Children.Add(button);

            // Focus is deferred to Loaded because the button cannot take keyboard focus before the
            // window is shown.
            if (result == defaultChoice)
                Loaded += (_, _) => button.Focus();
        }
    }

    /// <summary>
    /// 모달로 표시한다.
    /// owner 가 없거나 보이지 않으면 자신을 모니터 가운데에 배치한다(최소화된
    /// 주창을 owner 로 둘 때 다이얼로그가 엉뚱한 곳에 뜨지 않게).
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string message,
        string title = "LandaRia Manager", MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dialog = new AppDialog(message, title, buttons, image, defaultResult);
        if (owner != null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Without a visible owner the dialog is shown in the taskbar and kept topmost so a
            // modal window is not hidden behind other apps.
            dialog.ShowInTaskbar = true;
            dialog.Topmost = true;
        }
        dialog.ShowDialog();
        return dialog._result;
    }
}

/// <summary>
/// 버튼 조합별 선택지와 결과값 — OS 기본창(MessageBox)과 같은 한글 라벨.
/// WPF 가 OS 기본창에 한글 버튼 라벨을 넣지 않아 다이얼로그를 직접 만든다.
/// 순수 로직(시스템 의존 없음)이라 단위 테스트로 고정한다.
/// </summary>
public static class AppDialogText
{
    /// <summary>메시지를 본문·보조 문구로 나눈다 — 빈 줄(\n\n) 앞까지가 본문, 그 다음은 보조 문구.</summary>
    public static (string Heading, string Body) Split(string message)
    {
        // CRLF is normalised first so a blank line typed as "\r\n\r\n" still counts as the "\n\n"
        // separator; null becomes an empty heading.
        var text = (message ?? string.Empty).Replace("\r\n", "\n").Trim();
        var index = text.IndexOf("\n\n", StringComparison.Ordinal);
        // Example: "Saved.\n\nRestart needed" gives ("Saved.", "Restart needed"); text without a
        // blank line is all heading with an empty body.
        return index < 0
            ? (text, string.Empty)
            : (text[..index].Trim(), text[(index + 2)..].Trim());
    }

    /// <summary>선택지(라벨 + 결과값) — 표시 순서대로.</summary>
    public static IReadOnlyList<(string Label, MessageBoxResult Result)> Choices(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNo => new[] { ("예", MessageBoxResult.Yes), ("아니요", MessageBoxResult.No) },
        MessageBoxButton.YesNoCancel => new[] { ("예", MessageBoxResult.Yes), ("아니요", MessageBoxResult.No), ("취소", MessageBoxResult.Cancel) },
        MessageBoxButton.OKCancel => new[] { ("확인", MessageBoxResult.OK), ("취소", MessageBoxResult.Cancel) },
        _ => new[] { ("확인", MessageBoxResult.OK) },
    };

    /// <summary>Esc(다이얼로그 닫기)가 돌려줄 결과값 — 아니요/취소/OK 순. OS 기본창의 Esc 와 같은 발견 가능한 닫기 경로.</summary>
    public static MessageBoxResult CancelResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNo => MessageBoxResult.No,
        MessageBoxButton.YesNoCancel or MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
        _ => MessageBoxResult.OK,
    };
}
