/*
 * Shows the PCs that fell outside the allowed device count and lets the user give each one a free
 * slot or delete it. Render sorts the list with PCs still trying to connect first and the most
 * recently displaced next, then rebuilds one card per PC. It skips the rebuild when a signature of
 * the visible data, the free slots and the busy flag has not changed, so a dropdown the user is
 * working in is not reset. Each slot pick is kept in _chosen by device id across rebuilds. Assign
 * and delete each set the busy state, call the API through a fresh client, show the outcome,
 * reload the overview and then clear the busy state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 허용 대수 밖으로 밀려난 PC(<see cref="DeviceOverview.Displaced"/>)를 보여주고 자리를 주는 창.
/// 팝업으로 열리면 닫기 버튼이 "나중에", 아니면 "닫기"가 된다.
/// 창은 스스로 주기적으로 읽지 않고, 새 명단은 ShowOverview 로 받는다.
/// </summary>
public partial class DisplacedDevicesWindow : Window
{
    /// <summary>
    /// Called once per operation; each client it returns is disposed when that operation's using
    /// block ends.
    /// </summary>
    private readonly Func<Task<DeviceApiClient>> _apiFactory;
    /// <summary>
    /// Slot picked for each device id, kept across rebuilds; Render drops ids that are no longer
    /// listed.
    /// </summary>
    private readonly Dictionary<string, int> _chosen = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced whole by ShowOverview; every card and the free-slot list are derived from it.
    /// </summary>
    private DeviceOverview _overview;
    /// <summary>
    /// Starts null, so the first Render always draws.
    /// </summary>
    private string? _renderedSignature;
    /// <summary>
    /// True while an assign or delete is running. It is part of the signature and blocks a second
    /// operation from starting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Checked after awaits in ReloadAsync so a closed window is not updated.
    /// </summary>
    private bool _closed;

    public DisplacedDevicesWindow(UiSettings ui, Func<Task<DeviceApiClient>> apiFactory,
                                  DeviceOverview overview, bool asPopup)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _apiFactory = apiFactory;
        _overview = overview;

        InitializeComponent();
        DarkTitleBar.Apply(this, "BgColor");
        ui.Attach(this, Root);
        // 창이 작업 영역보다 커지지 않게 — 아래 버튼이 밀려 보이지 않게.
        MaxHeight = SystemParameters.WorkArea.Height;

        // The caption appears only in popup mode.
        PopupCaption.Visibility = asPopup ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = asPopup ? "나중에" : "닫기";

        // _renderedSignature is still null here, so this call always builds the rows.
        Render();
    }

    /// <summary>새로 읽은 명단. 값이 달라졌을 때만 다시 그린다(입력 중 덮어쓰기 방지).</summary>
    public void ShowOverview(DeviceOverview overview)
    {
        _overview = overview;
        // Renders without force, so an identical list leaves the existing controls and the user's
        // choices untouched.
        Render();
    }

    private void Render(bool force = false)
    {
        // A null Displaced list counts as empty. Attempting PCs come first (true before false),
        // and within each group the newest DisplacedUtc comes first.
        DisplacedDeviceInfo[] devices = (_overview.Displaced ?? Array.Empty<DisplacedDeviceInfo>())
            .OrderByDescending(d => d.Attempting)
            .ThenByDescending(d => d.DisplacedUtc)
            .ToArray();
        // These free slot numbers feed every row's dropdown, and their order decides the fallback
        // pick.
        IReadOnlyList<int> free = DisplacedAlert.FreeSlots(_overview.MaxDevices, _overview.Slots);

        // Devices are joined by newline and their fields by "|", then "max:free:busy" is appended.
        // For example, with 3 allowed slots, free slots 2 and 3, and not busy, the tail is
        // "\n3:2,3:False". Any change in a shown field, a free slot or the busy flag forces a
        // rebuild.
        string signature = string.Join("\n", devices.Select(d => string.Join("|",
            d.Id, d.Attempting, d.Name, d.MachineName, d.LocalIp, d.PublicIp, d.PreviousSlot,
            DisplacedAlert.TakenLine(d, _overview.Slots)))) + $"\n{_overview.MaxDevices}:{string.Join(",", free)}:{_busy}";
        // SetBusy passes force, so toggling the busy state always redraws.
        if (!force && signature == _renderedSignature)
        {
            return;
        }
        _renderedSignature = signature;

        // 목록에서 사라진 PC의 선택은 버린다.
        foreach (string stale in _chosen.Keys.Where(id => devices.All(d => d.Id != id)).ToArray())
        {
            _chosen.Remove(stale);
        }

        // Every card is rebuilt from scratch, and closures in the old cards are discarded with
        // them.
        Rows.Children.Clear();
        EmptyText.Visibility = devices.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (DisplacedDeviceInfo device in devices)
        {
            Rows.Children.Add(BuildRow(device, free));
        }
    }

    /// <summary>
    /// Builds one card; its button and dropdown handlers capture this device.
    /// </summary>
    private Border BuildRow(DisplacedDeviceInfo device, IReadOnlyList<int> free)
    {
        var card = new Border { Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(16, 14, 16, 14) };
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");

        var layout = new StackPanel();
        card.Child = layout;

        var header = new DockPanel();
        var badge = new TextBlock
        {
            Text = device.Attempting ? "연결 시도 중" : "꺼짐",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badge.SetResourceReference(TextBlock.ForegroundProperty, device.Attempting ? "WarnBrush" : "MutedBrush");
        // The badge is docked right and added before the name, so the name takes the remaining
        // width and trims with an ellipsis.
        DockPanel.SetDock(badge, Dock.Right);
        header.Children.Add(badge);

        var name = new TextBlock
        {
            Text = DeviceName(device),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        header.Children.Add(name);
        layout.Children.Add(header);

        layout.Children.Add(MutedLine(DetailLine(device), new Thickness(0, 6, 0, 0)));
        layout.Children.Add(MutedLine(DisplacedAlert.TakenLine(device, _overview.Slots), new Thickness(0, 2, 0, 0)));

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Remove is added first, docked right, so it sits at the far right and assign sits to its
        // left. The last child (the hint or the dropdown) fills the rest.
        Button remove = ActionButton("삭제", "GhostButton");
        remove.Margin = new Thickness(8, 0, 0, 0);
        remove.Click += async (_, _) => await DeleteAsync(device);
        DockPanel.SetDock(remove, Dock.Right);
        actions.Children.Add(remove);

        Button assign = ActionButton("배정", "AccentButton");
        DockPanel.SetDock(assign, Dock.Right);
        actions.Children.Add(assign);

        // With no free slot, assign stays disabled and a hint replaces the dropdown.
        if (free.Count == 0)
        {
            assign.IsEnabled = false;
            var hint = MutedLine("빈 자리가 없습니다(허용 " + _overview.MaxDevices.ToString(CultureInfo.InvariantCulture)
                + "대). 자리를 비우거나 늘린 뒤 배정하세요.", new Thickness(0, 0, 12, 0));
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
            actions.Children.Add(hint);
        }
        else
        {
            var combo = new ComboBox { Height = 34, FontSize = 13, Margin = new Thickness(0, 0, 8, 0) };
            combo.ItemsSource = free.Select(n => new SlotChoice(n)).ToArray();
            combo.SetResourceReference(FrameworkElement.StyleProperty, "Dropdown");

            // The pick order is an earlier pick that is still free, then the previous slot if it
            // is free, then the first free slot. For example, with free slots [2,4] and previous
            // slot 4, no earlier pick gives 4; an earlier pick of 2 gives 2; an earlier pick of 3
            // that is now taken, with previous slot 1, gives 2.
            int selectedSlot = _chosen.TryGetValue(device.Id, out int picked) && free.Contains(picked)
                ? picked
                : (free.Contains(device.PreviousSlot) ? device.PreviousSlot : free[0]);
            // selectedSlot always comes from free, so the index is never -1 here.
            combo.SelectedIndex = IndexOf(free, selectedSlot);
            // Storing the fallback keeps the same pick across later rebuilds.
            _chosen[device.Id] = selectedSlot;
            // The handler is attached after SelectedIndex is set, so the initial selection does
            // not fire it.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is SlotChoice choice)
                {
                    _chosen[device.Id] = choice.Slot;
                }
            };
            assign.Click += async (_, _) =>
            {
                if (combo.SelectedItem is SlotChoice choice)
                {
                    await AssignAsync(device, choice.Slot);
                }
            };
            actions.Children.Add(combo);
        }

        // 처리 중에는 배정·삭제를 막는다.
        if (_busy)
        {
            assign.IsEnabled = false;
            remove.IsEnabled = false;
        }

        layout.Children.Add(actions);
        return card;
    }

    private async Task AssignAsync(DisplacedDeviceInfo device, int slot)
    {
        if (_busy)
        {
            return;
        }
        // Busy forces a rebuild with every assign and delete button disabled. The card that was
        // clicked is replaced during this step.
        SetBusy(true);
        try
        {
            string? problem;
            try
            {
                using DeviceApiClient api = await _apiFactory();
                AssignResult result = await api.AssignDisplacedAsync(device.Id, slot);
                // A null problem means success. Any result not listed here gets the generic retry
                // message.
                problem = result switch
                {
                    AssignResult.Assigned => null,
                    AssignResult.Occupied => "이미 다른 PC 가 쓰는 자리입니다.",
                    AssignResult.NotFound => "이미 배정되었거나 삭제된 PC 입니다.",
                    AssignResult.SlotOutOfRange => "허용 대수 밖의 자리입니다.",
                    _ => "배정하지 못했습니다. 잠시 뒤 다시 시도하세요.",
                };
            }
            catch (Exception ex)
            {
                problem = "배정하지 못했습니다: " + ex.Message;
            }

            if (problem is null)
            {
                ShowMessage($"{slot}번 자리에 배정했습니다.", success: true);
            }
            else
            {
                ShowMessage(problem);
            }
            // Reloads even after a failure, because the server list may have changed, for example
            // on an Occupied or NotFound.
            await ReloadAsync();
        }
        finally
        {
            // Clears busy and re-enables the rows even if an exception escapes above.
            SetBusy(false);
        }
    }

    private async Task DeleteAsync(DisplacedDeviceInfo device)
    {
        // The busy check short-circuits before the dialog. The dialog defaults to No, and any
        // answer other than Yes aborts.
        if (_busy
            || AppDialog.Show(this,
                   "이 PC 의 등록을 지웁니다. 그 PC 는 다시 등록해야 연결됩니다. 계속할까요?",
                   "자리 없는 PC 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                   MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        SetBusy(true);
        try
        {
            string? problem;
            try
            {
                using DeviceApiClient api = await _apiFactory();
                // A false result means the server no longer has this entry.
                problem = await api.DeleteDisplacedAsync(device.Id) ? null : "이미 배정되었거나 삭제된 PC 입니다.";
            }
            catch (Exception ex)
            {
                problem = "삭제하지 못했습니다: " + ex.Message;
            }

            // On success problem is null, which hides any earlier message.
            ShowMessage(problem);
            await ReloadAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>처리(배정·삭제) 직후 목록을 서버에서 다시 읽는다 — 다른 곳에서 바뀌었을 수 있다.</summary>
    private async Task ReloadAsync()
    {
        try
        {
            using DeviceApiClient api = await _apiFactory();
            DeviceOverview overview = await api.GetOverviewAsync();
            // The window may have closed during the awaits.
            if (!_closed)
            {
                ShowOverview(overview);
            }
        }
        catch (Exception ex)
        {
            // 읽기 실패해도 떠 있는 안내(배정·삭제 결과)는 덮지 않고, 목록은 마지막 상태로 둔다.
            if (!_closed && MessageText.Visibility != Visibility.Visible)
            {
                ShowMessage("목록을 다시 읽지 못했습니다: " + ex.Message);
            }
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Forcing the rebuild makes every button reflect the new flag.
        Render(force: true);
    }

    private void ShowMessage(string? message, bool success = false)
    {
        // The message is red unless success is set.
        MessageText.SetResourceReference(TextBlock.ForegroundProperty, success ? "SuccessBrush" : "DangerBrush");
        MessageText.Text = message ?? string.Empty;
        // A null message hides the message line.
        MessageText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        base.OnClosed(e);
    }

    /// <summary>
    /// Uses Name, then MachineName, then a placeholder; whitespace-only values count as missing.
    /// </summary>
    private static string DeviceName(DisplacedDeviceInfo device) =>
        !string.IsNullOrWhiteSpace(device.Name) ? device.Name :
        (!string.IsNullOrWhiteSpace(device.MachineName) ? device.MachineName : "이름 없는 PC");

    /// <summary>
    /// Parts are joined with " · ", with the public IP listed before the LAN IP and joined by " /
    /// ". For example, machine "A", no IPs and previous slot 3 give "A · 이전 3번".
    /// </summary>
    private static string DetailLine(DisplacedDeviceInfo device)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(device.MachineName))
        {
            parts.Add(device.MachineName);
        }
        string? ip = string.Join(" / ", new[]
        {
            device.PublicIp is { Length: > 0 } publicIp ? "공인 " + publicIp : null,
            device.LocalIp is { Length: > 0 } localIp ? "LAN " + localIp : null,
        }.Where(part => part is not null));
        if (ip.Length > 0)
        {
            parts.Add(ip);
        }
        parts.Add("이전 " + device.PreviousSlot.ToString(CultureInfo.InvariantCulture) + "번");
        return string.Join(" · ", parts);
    }

    private static TextBlock MutedLine(string text, Thickness margin)
    {
        var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = margin };
        line.SetResourceReference(FrameworkElement.StyleProperty, "Muted");
        return line;
    }

    private static Button ActionButton(string label, string style)
    {
        var button = new Button
        {
            Content = label,
            Height = 34,
            MinWidth = 72,
            FontSize = 13,
            Padding = new Thickness(12, 0, 12, 0),
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        return button;
    }

    private static int IndexOf(IReadOnlyList<int> list, int value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
            {
                return i;
            }
        }
        // Returns -1 when the value is absent.
        return -1;
    }

    private sealed record SlotChoice(int Slot)
    {
        /// <summary>
        /// This text is what the dropdown shows; for example, slot 2 shows "2번 자리".
        /// </summary>
        public override string ToString() => Slot.ToString(CultureInfo.InvariantCulture) + "번 자리";
    }
}
