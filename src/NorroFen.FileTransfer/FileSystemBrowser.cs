using System.IO;

namespace NorroFen.FileTransfer;

/// <summary>바탕 화면 등록 폴더 3종(없으면 null).</summary>
public sealed record ShortcutFolders(string? Desktop, string? Documents, string? Downloads);

/// <summary>디렉터리 목록. <paramref name="Path"/> 가 빈 문자열이면 루트 목록(바로가기 + 드라이브).</summary>
public sealed record DirectoryListing(string Path, IReadOnlyList<FileEntry> Entries, bool Truncated);

/// <summary>로컬 파일 시스템 목록 조회와 폴더 생성.</summary>
public static class FileSystemBrowser
{
    /// <summary>
    /// 파일 트리에서 제외하는 속성<br />
    /// 이 속성이 설정된 파일/폴더는 파일 트리에서 보이지 않습니다(시스템 파일/폴더).
    /// </summary>
    public const FileAttributes SkippedAttributes =
        FileAttributes.System;

    /// <summary>
    /// When this is unset or returns null, ListRoots falls back to the Environment special folders
    /// and to UserProfile\Downloads.
    /// </summary>
    public static Func<ShortcutFolders?>? ShortcutResolver
    {
        set;
        get;
    }

    /// <summary>
    /// 루트 목록: 바탕화면 등록 폴더(Desktop/Documents/Downloads, 실재할 때만) + 실제 드라이브.
    /// <see cref="DriveInfo.IsReady"/> 가 거짓이거나 조회에 실패한 드라이브는 조용히 건너뛴다.
    /// </summary>
    public static DirectoryListing ListRoots()
    {
        var entries = new List<FileEntry>();
        var shortcuts = ShortcutResolver?.Invoke()
            ?? new ShortcutFolders(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

        AddShortcut(entries, "바탕 화면", shortcuts.Desktop);
        AddShortcut(entries, "문서", shortcuts.Documents);
        AddShortcut(entries, "다운로드", shortcuts.Downloads);

        // Shortcut entries always come before drives, and drives keep the order GetDrives returns.
        foreach (var drive in DriveInfo.GetDrives())
        {
            string? label;
            long free;
            try
            {
                // IsReady and the property reads can throw for removable or network drives, so
                // each drive is checked inside its own try.
                if (!drive.IsReady)
                {
                    continue;
                }

                label = drive.VolumeLabel;
                free = drive.AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // "C:\" becomes "C:". With a volume label of "Data", the display is "Data (C:)".
            var name = drive.Name.TrimEnd('\\');
            var display = string.IsNullOrEmpty(label) ? name : $"{label} ({name})";
            // A drive's size field holds its free space, not the volume size.
            entries.Add(new FileEntry(display, drive.RootDirectory.FullName, FileEntryKind.Drive, free, default));
        }

        return new DirectoryListing(string.Empty, entries, false);
    }

    /// <summary>
    /// 한 단계 목록: 폴더 먼저(이름순) 다음 파일(이름순). — <paramref name="maxEntries"/> 를 넘는 부분은 버리고 <see cref="DirectoryListing.Truncated"/> 표시.
    /// 시스템 항목(=<see cref="SkippedAttributes"/>) 은 목록에 나타나지 않음.
    /// </summary>
    public static DirectoryListing List(string directory, int maxEntries)
    {
        ArgumentNullException.ThrowIfNull(directory);

        var info = new DirectoryInfo(directory);
        if (!info.Exists)
        {
            throw new DirectoryNotFoundException(directory);
        }

        // IgnoreInaccessible is false, so an access error during enumeration propagates to the
        // caller instead of shortening the list.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            AttributesToSkip = SkippedAttributes,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };

        var directories = new List<FileEntry>();
        var files = new List<FileEntry>();
        var truncated = false;

        // 항목 수 제한
        foreach (var entry in info.EnumerateFileSystemInfos("*", options))
        {
            // Counting stops before sorting. When truncated, the list is the first maxEntries in
            // enumeration order, not the first by name. A maxEntries of 0 or less yields an empty,
            // truncated list if any entry exists.
            if (directories.Count + files.Count >= maxEntries)
            {
                truncated = true;
                break;
            }

            if (entry is DirectoryInfo sub)
            {
                directories.Add(new FileEntry(sub.Name, sub.FullName, FileEntryKind.Directory, 0, sub.LastWriteTimeUtc));
            }
            else if (entry is FileInfo file)
            {
                files.Add(new FileEntry(file.Name, file.FullName, FileEntryKind.File, file.Length, file.LastWriteTimeUtc));
            }
        }

        directories.Sort(ByName);
        files.Sort(ByName);
        // Folders and files are sorted separately, so every folder precedes every file regardless
        // of name.
        directories.AddRange(files);
        return new DirectoryListing(info.FullName, directories, truncated);
    }

    /// <summary>
    /// 새 폴더 생성. 같은 이름이 있으면 고유한 이름으로 피함. 이름이 유효하지 않으면 <see cref="ArgumentException"/>,
    /// 부모가 없으면 <see cref="DirectoryNotFoundException"/>. 생성된 전체 경로를 반환.
    /// </summary>
    public static string MakeDirectory(string parent, string name)
    {
        ArgumentNullException.ThrowIfNull(parent);

        if (!FileNames.IsValidName(name))
        {
            throw new ArgumentException("폴더 이름이 올바르지 않습니다.", nameof(name));
        }

        if (!Directory.Exists(parent))
        {
            throw new DirectoryNotFoundException(parent);
        }

        // Validation happens before the existence check, so an invalid name throws
        // ArgumentException even when the parent is missing.
        var path = Path.Combine(parent, FileNames.UniqueName(parent, name, isDirectory: true));
        Directory.CreateDirectory(path);
        return path;
    }

    private static void AddShortcut(List<FileEntry> entries, string name, string? path)
    {
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
        {
            entries.Add(new FileEntry(name, path, FileEntryKind.Directory, 0, default));
        }
    }

    /// <summary>
    /// This is a case-insensitive ordinal comparison, with no culture-specific ordering.
    /// </summary>
    private static int ByName(FileEntry a, FileEntry b) =>
        string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
}
