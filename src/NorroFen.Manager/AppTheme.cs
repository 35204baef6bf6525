using System;
using System.Linq;
using System.Windows;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 런타임 밝기 토글 — 밝은 팔레트 리소스 딕셔너리를 병합 목록에 더하거나 빼고,
/// 제목표시줄 색을 다시 적용한다. 애니메이션 없는 즉시 전환.
/// </summary>
internal static class AppTheme
{
    private static readonly Uri LightPalette = new("pack://application:,,,/NorroFen.Manager;component/Palette.Light.xaml");
    private static ResourceDictionary? _light;

    public static void Apply(bool light)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        // One cached instance is reused so Contains and Remove match the exact dictionary that was
        // added.
        _light ??= new ResourceDictionary { Source = LightPalette };
        // Already in the requested state, so returning here avoids adding the dictionary twice and
        // avoids refreshing title bars needlessly.
        if (merged.Contains(_light) == light) return;

        // Light colours come from the dictionary appended last; removing it lets the base
        // palette's keys apply again.
        if (light) merged.Add(_light);
        else merged.Remove(_light);
        // 열린 창들의 제목표시줄 색 재적용.
        DarkTitleBar.RefreshAll();
    }
}
