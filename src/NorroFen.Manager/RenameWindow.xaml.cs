/*
 * Dialog that shows the slot's current name for editing and closes with a true result when OK is
 * clicked, so the caller can read the trimmed new name.
 */
using System.Windows;
using System.Windows.Controls;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 이름 변경창.
/// </summary>
public partial class RenameWindow : Window
{
    private readonly UiSettings _ui;

    public RenameWindow(UiSettings ui, int slot, string current)
    {
        _ui = ui;
        InitializeComponent();
        DarkTitleBar.Apply(this, "BgColor");
        _ui.Attach(this, Root);
        Caption.Text = $"{slot}번 자리의 새 이름";
        NameBox.Text = current;
        // Selecting all the text after load means typing replaces the old name.
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    /// <summary>
    /// 정해진 이름.
    /// </summary>
    public string NewName => NameBox.Text.Trim();

    private void OnOkClicked(object sender, RoutedEventArgs e) => DialogResult = true;
}
