using System.IO;
using NorroFen.FileTransfer;

namespace NorroFen.Manager;

/// <summary>파일 창의 값을 묶는 규칙들을 한곳에 모읍니다.</summary>
/// <remarks>
/// 경로를 다루는 계산, 전송할 항목을 고르는 <see cref="BuildSelection"/>, 오류를 문구로 바꾸는
/// <see cref="DescribeError"/>가 들어 있습니다.
/// </remarks>
public static class FilePaneLogic
{
    /// <summary>드라이브 전체를 고른 경우의 문구입니다 — 보낼 수 없다고 알려줍니다
    ///     (<see cref="BuildSelection"/>·<see cref="TransferSelection.Error"/>).</summary>
    public const string DriveOnlyMessage = "드라이브 전체는 보낼 수 없습니다. 폴더를 골라 주세요.";

    /// <summary>항목이 많아 목록 앞부분만 보일 때의 문구입니다.</summary>
    public static readonly string TruncatedMessage =
        FormattableString.Invariant($"항목이 많아 앞의 {5000:N0}개만 보입니다.");

    // --- 경로 ------------------------------------------------------

    /// <summary>
    /// 상위 경로를 구합니다. 드라이브 뿌리처럼 상위가 없으면 빈 문자열을 돌려줍니다
    /// (<c>Path.GetDirectoryName</c> 는 <c>null</c>).
    /// </summary>
    public static string ParentOf(string path)
    {
        // Trailing separators are stripped first so "C:\a\b\" yields "C:\a", not "C:\a\b"; a path
        // made only of separators becomes empty and returns empty.
        string trimmed = (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A drive root such as "C:\" trims to "C:", for which GetDirectoryName gives null, so the
        // caller gets an empty string instead.
        return trimmed.Length == 0 ? string.Empty : Path.GetDirectoryName(trimmed) ?? string.Empty;
    }

    /// <summary>끝 구분자만 다르고 같은 위치인지 봅니다(대소문자 무시 — Windows).</summary>
    public static bool SamePath(string? a, string? b)
    {
        // An empty or null side never matches, not even another empty one, so an unset folder is
        // never treated as the current one.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }

        return string.Equals(
            a.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            b.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>주소창에 적은 것이 이 창이 디렉터리로 받을 수 있는 형태인지 봅니다.</summary>
    /// <remarks>
    /// 빈 칸은 받습니다. 그 밖에는 완전한 절대 경로만 받습니다 — 상대 경로는 거절합니다.
    /// </remarks>
    public static bool IsAcceptablePathInput(string? text)
    {
        // A drive-relative form such as "C:foo" or a rooted "\foo" is not fully qualified and is
        // refused.
        return string.IsNullOrEmpty(text) || Path.IsPathFullyQualified(text);
    }

    // --- 전송할 선택 -----------------------------------------------

    /// <summary>들고 있는 항목에서 전송할 선택을 만듭니다.</summary>
    public static TransferSelection BuildSelection(IEnumerable<FileEntry> selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var all = selected.ToList();
        // Drives are dropped silently when mixed with other items; only a selection made entirely
        // of drives is refused.
        List<FileEntry> entries = all.Where(e => e.Kind != FileEntryKind.Drive).ToList();
        if (entries.Count == 0)
        {
            // An empty selection carries no error, so nothing is shown; drives alone produce the
            // drive message.
            return new TransferSelection(
                Array.Empty<string>(),
                string.Empty,
                all.Count > 0 ? DriveOnlyMessage : null);
        }

        // Three entries named a, b, c give "a 외 2개".
        string target = entries.Count == 1
            ? entries[0].Name
            : FormattableString.Invariant($"{entries[0].Name} 외 {entries.Count - 1}개");
        return new TransferSelection(
            entries.Select(e => e.FullPath).ToList(),
            target,
            null);
    }

    // --- 오류 ------------------------------------------------------

    /// <summary>예외를 눈에 보이게 풀어 적습니다.</summary>
    /// <remarks>
    /// 전송 오류는 <see cref="FileTransferException.Message"/>가 있으면 그대로, 없으면 그 코드의 문구로,
    /// 그 밖의 예외는 원격이면 원격 오류 문구로, 아니면 그 예외를 <see cref="FileErrors"/>로 분류한
    /// 일반 문구로 적습니다.
    /// </remarks>
    public static string DescribeError(Exception exception, bool remote)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception is FileTransferException transfer)
        {
            // A blank or whitespace message falls back to the code's wording, so the user never
            // sees an empty error.
            return string.IsNullOrWhiteSpace(transfer.Message)
                ? FileErrors.Describe(transfer.Code)
                : transfer.Message;
        }

        // Remote failures all share one wording because the local exception type says nothing
        // about the remote cause.
        return remote
            ? FileErrors.Describe(FileErrorCode.RemoteError)
            : FileErrors.Describe(FileErrors.Classify(exception));
    }
}
