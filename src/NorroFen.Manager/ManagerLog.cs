using System.IO;

namespace NorroFen.Manager;

/// <summary>
/// Manager 의 진단 로그. 하루에 파일 하나(manager-yyyyMMdd.log)에 줄을 더하고, 여러 스레드가 불러도
/// 줄이 섞이지 않는다. 로그 창은 며칠 전인지로 그날 파일을 읽는다.
/// </summary>
public static class ManagerLog
{
    private static readonly object Gate = new();

    /// <summary>로그 파일이 놓이는 폴더.</summary>
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroFen", "logs");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    /// <summary>그날(현지 시각)의 로그 파일 경로.</summary>
    internal static string FileOf(DateTime day) => Path.Combine(Directory, $"manager-{day:yyyyMMdd}.log");

    private static void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            // A log that cannot be written must not break the caller, so disk and permission
            // errors are dropped.
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(FileOf(now), line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
