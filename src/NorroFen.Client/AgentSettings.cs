using System.Text.Json;

namespace NorroFen.Client;

/// <summary>무인 에이전트의 설정 — 서버가 배정한 슬롯.</summary>
public sealed record AgentSettings(int Slot);

/// <summary>에이전트 설정을 사용자 로컬 앱 데이터의 JSON 파일에 둔다.</summary>
public static class AgentSettingsStore
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroFen", "agent.json");

    public static void Save(AgentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}
