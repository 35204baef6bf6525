using System.IO;
using System.Text.Json;

namespace NorroFen.Manager;

/// <summary>
/// <see cref="ManagerSettings"/> 를 사용자 프로필 아래의 JSON 파일로 읽고 쓴다.
/// </summary>
public static class ManagerSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroFen", "manager-settings.json");

    public static ManagerSettings Load() => LoadAt(FilePath);

    /// <summary>쓰기 오류(디스크·권한)는 던진다. UiSettings 가 받아 삼킨다.</summary>
    public static void Save(ManagerSettings settings) => SaveAt(FilePath, settings);

    /// <summary>
    /// A missing, unreadable or malformed file reads as the defaults, so a bad file never stops the
    /// start.
    /// </summary>
    internal static ManagerSettings LoadAt(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ManagerSettings>(File.ReadAllText(path), Options) ?? ManagerSettings.Default
                : ManagerSettings.Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return ManagerSettings.Default;
        }
    }

    internal static void SaveAt(string path, ManagerSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
    }
}
