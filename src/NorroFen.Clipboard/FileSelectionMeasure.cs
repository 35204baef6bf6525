/*
 * Counts the items and total bytes in a file and folder selection, walking folders depth-first
 * with an explicit stack and stopping as soon as either limit is exceeded. The returned record
 * carries the counts so far and whether a limit was crossed.
 */
namespace NorroFen.Clipboard;

/// <summary>선택 파일·폴더 목록의 항목 수와 전체 크기 측정.</summary>
public sealed record FileSelectionSize(int Items, long Bytes, bool OverLimit);

public static class FileSelectionMeasure
{
    /// <summary>복사할 파일 목록의 항목 수와 전체 크기. 폴더는 내부 파일까지 센다. 한도를 넘으면 중간에 멈춘다.</summary>
    public static FileSelectionSize Measure(IReadOnlyList<string> paths, int maxItems, long maxBytes)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // 링크·심볼릭 폴더까지 따라가면 순환·중복이 생길 수 있어 따라가지 않는다.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.System,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };

        var items = 0;
        long bytes = 0;
        var pending = new Stack<string>();

        foreach (var root in paths)
        {
            // Relative paths resolve against the process's current directory.
            var full = Path.GetFullPath(root);
            if (File.Exists(full))
            {
                items++;
                bytes += new FileInfo(full).Length;
            }
            else if (Directory.Exists(full))
            {
                // A folder counts as one item itself, and each entry inside it adds another.
                items++;
                pending.Push(full);
            }
            else
            {
                // A path that is neither a file nor a folder throws instead of being skipped.
                throw new FileNotFoundException("복사한 항목을 찾을 수 없습니다.", full);
            }

            // The test is strictly greater: with maxItems 2, two items pass and a third returns
            // OverLimit true with partial counts.
            if (items > maxItems || bytes > maxBytes) return new FileSelectionSize(items, bytes, true);

            while (pending.Count > 0)
            {
                // With IgnoreInaccessible false, an unreadable folder throws instead of being
                // skipped.
                foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos("*", options))
                {
                    // 링크·심볼릭 항목은 크기를 세지 않는다(따라가지 않으므로).
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    items++;
                    if (entry is FileInfo file) bytes += file.Length;
                    else pending.Push(entry.FullName);
                    if (items > maxItems || bytes > maxBytes) return new FileSelectionSize(items, bytes, true);
                }
            }
        }

        // Reached only when no check along the way went over either limit.
        return new FileSelectionSize(items, bytes, false);
    }
}
