namespace NorroFen.FileTransfer;

/// <summary>
/// 상대가 보낸 경로와 이름의 검사. Agent 는 Windows 이므로 어느 OS 에서 돌든 Windows 이름 규칙으로 본다.
/// </summary>
public static class FileNames
{
    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// 로컬 절대 경로(드라이브나 루트부터)면 정규화한 경로를 돌려준다. 상대 경로·네트워크 경로(<c>\\server</c>)는 거짓.
    /// </summary>
    public static bool TryNormalizeLocalPath(string? path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            normalized = Path.GetFullPath(path);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// <c>/</c> 로 나눈 상대 경로의 모든 조각이 <see cref="IsValidName"/> 이면 참 — 받을 폴더 밖으로 나가지 못한다.
    /// </summary>
    public static bool IsSafeRelativePath(string? relativePath)
    {
        return !string.IsNullOrEmpty(relativePath) && relativePath.Split('/').All(IsValidName);
    }

    /// <summary>파일·폴더 이름 하나로 쓸 수 있으면 참(<c>.</c>·<c>..</c>, 구분자·예약 문자, 끝 점·공백은 거짓).</summary>
    public static bool IsValidName(string? name)
    {
        return !string.IsNullOrEmpty(name) && name.Length <= 255 && name is not ("." or "..")
            && name.IndexOfAny(InvalidNameChars) < 0 && !name.Any(char.IsControl)
            && !name.EndsWith('.') && !name.EndsWith(' ');
    }

    /// <summary>
    /// <paramref name="parent"/> 안에 같은 이름이 있으면 <c>이름 (2)</c>, <c>이름 (3)</c>… 처럼 비어 있는 이름을 돌려준다.
    /// 파일은 확장자 앞에 번호를 넣는다.
    /// </summary>
    public static string UniqueName(string parent, string name, bool isDirectory)
    {
        string stem = isDirectory ? name : Path.GetFileNameWithoutExtension(name);
        string extension = isDirectory ? string.Empty : Path.GetExtension(name);
        string candidate = name;
        for (int n = 2; Path.Exists(Path.Combine(parent, candidate)); n++)
        {
            candidate = FormattableString.Invariant($"{stem} ({n}){extension}");
        }
        return candidate;
    }
}
