/*
 * Turns user-chosen paths into a flat list of transfer items with relative paths, plus a parallel
 * list of real source paths at matching indexes. A chosen file becomes one item; a chosen folder
 * is walked depth-first with an explicit stack, each folder item placed before its files, and
 * subfolders visited in ordinal name order while reparse points are skipped. Every item goes
 * through Add, which enforces the item cap and the relative-path check before appending to both
 * lists together. CountFiles and SumBytes total only the non-directory items of such a list.
 */
namespace NorroFen.FileTransfer;

/// <summary>
/// 보낼 항목 목록과 각 항목의 원본 경로(같은 순서).
/// </summary>
/// <param name="Items">전송 항목(폴더와 파일, 상대 경로)</param>
/// <param name="SourcePaths">각 항목의 실제 원본 경로</param>
public sealed record SourceManifest(IReadOnlyList<TransferItem> Items, IReadOnlyList<string> SourcePaths);

/// <summary>전송할 여러 항목들에 대한 매니페스트를 생성함.</summary>
public static class ManifestBuilder
{
    /// <summary>
    /// Throws on a drive root, a missing path, too many items or a refused name, so a caller never
    /// gets a partial manifest.
    /// </summary>
    public static SourceManifest Build(IReadOnlyList<string> absolutePaths, int maxItems)
    {
        ArgumentNullException.ThrowIfNull(absolutePaths);

        var items = new List<TransferItem>();
        var sources = new List<string>();
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            AttributesToSkip = FileSystemBrowser.SkippedAttributes,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };

        foreach (var raw in absolutePaths)
        {
            var root = Path.GetFullPath(raw);   // 상대 경로·'..' 정규화
            // Trimming the separator first makes "C:\Data\" give "Data" rather than an empty name,
            // while "C:\" still gives empty and is refused.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(root));
            if (string.IsNullOrEmpty(name))     // defend drive root
            {
                throw new FileTransferException(FileErrorCode.Refused, "드라이브 전체는 보낼 수 없습니다. 폴더를 골라 주세요.");
            }

            // A chosen file carries no folder prefix, so "C:\a\b.txt" becomes the relative path
            // "b.txt".
            if (File.Exists(root))
            {
                Add(items, sources, new TransferItem(name, false, new FileInfo(root).Length), root, maxItems);
                continue;
            }

            if (!Directory.Exists(root))
            {
                throw new FileNotFoundException("고른 항목을 찾을 수 없습니다.", root);
            }

            // 폴더는 트리 펼치기 — 하위의 ReparsePoint(심볼릭 링크/정션)는 따라가지 않음.
            AddTree(items, sources, Path.TrimEndingDirectorySeparator(root), name, options, maxItems);
        }

        return new SourceManifest(items, sources);
    }

    public static int CountFiles(IReadOnlyList<TransferItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var count = 0;
        foreach (var item in items)
        {
            if (!item.IsDirectory)
            {
                count++;
            }
        }

        return count;
    }

    public static long SumBytes(IReadOnlyList<TransferItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        long total = 0;
        foreach (var item in items)
        {
            // Folder items add zero, so a folder holding files of 10 and 20 bytes totals 30.
            total += item.IsDirectory ? 0 : item.Length;
        }

        return total;
    }

    private static void AddTree(List<TransferItem> items, List<string> sources, string rootPath, string rootName,
        EnumerationOptions options, int maxItems)
    {
        var pending = new Stack<(string Dir, string RelativePath)>();
        pending.Push((rootPath, rootName));
        while (pending.Count > 0)
        {
            var (dirPath, relative) = pending.Pop();
            // 폴더 항목을 그 안의 파일보다 먼저 넣음.
            Add(items, sources, new TransferItem(relative, true, 0), dirPath, maxItems);
            var children = new DirectoryInfo(dirPath).GetFileSystemInfos("*", options);
            // Ordinal comparison keeps the item order independent of culture; files are added in
            // this sorted order.
            Array.Sort(children, (a, b) => string.CompareOrdinal(a.Name, b.Name));

            // 재분석 지점(링크/정션)은 폴더든 파일이든 건너뜀.
            var directories = new List<DirectoryInfo>();
            foreach (var child in children)
            {
                if (child is DirectoryInfo subDirectory)
                {
                    if ((subDirectory.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        directories.Add(subDirectory);
                    }

                    continue;
                }

                if (child is FileInfo file && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    Add(items, sources, new TransferItem($"{relative}/{file.Name}", false, file.Length), file.FullName,
                        maxItems);
                }
            }

            // 역순으로 쌓아 이름 오름차순으로 꺼냄.
            for (var i = directories.Count - 1; i >= 0; i--)
            {
                // Relative paths always join with '/', whatever the platform separator, e.g.
                // "Data/sub/file.txt".
                pending.Push((directories[i].FullName, $"{relative}/{directories[i].Name}"));
            }
        }
    }

    private static void Add(List<TransferItem> items, List<string> sources, TransferItem item, string source, int maxItems)
    {
        // The cap is checked before adding and counts folder items too, so maxItems is the exact
        // maximum and 0 rejects the first item.
        if (items.Count >= maxItems)
        {
            throw new FileTransferException(FileErrorCode.TooMany, FileErrors.Describe(FileErrorCode.TooMany));
        }

        if (!FileNames.IsSafeRelativePath(item.RelativePath))
        {
            throw new FileTransferException(FileErrorCode.Refused, $"보낼 수 없는 이름입니다: {item.RelativePath}");
        }

        items.Add(item);
        sources.Add(source);
    }
}
