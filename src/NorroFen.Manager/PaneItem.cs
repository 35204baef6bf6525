/*
 * Wraps one FileEntry with the display strings an explorer pane binds to. Icon, size and date are
 * computed once in the constructor from the entry's kind, while Name and IsContainer read through
 * to the entry.
 */
using System.Globalization;
using NorroFen.FileTransfer;

namespace NorroFen.Manager;

/// <summary>탐색기 패널에 보여 줄 항목(<see cref="FileEntry"/> 하나)의 표시용 값.</summary>
public sealed class PaneItem
{
    public PaneItem(FileEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;

        Icon = entry.Kind switch
        {
            FileEntryKind.Drive => "💽",
            FileEntryKind.Directory => "📁",
            _ => "📄",
        };
        // Drives show free space with a "여유" prefix, and folders show no size.
        SizeText = entry.Kind switch
        {
            FileEntryKind.Drive => "여유 " + TransferFormat.Size(entry.Length),
            FileEntryKind.Directory => string.Empty,
            _ => TransferFormat.Size(entry.Length),
        };
        // A date is shown for files, and for folders only when LastWriteUtc is set. Drives never
        // show one, and the date is converted to local time in a fixed format.
        DateText = entry.Kind == FileEntryKind.File
                   || (entry.Kind == FileEntryKind.Directory && entry.LastWriteUtc != default)
            ? entry.LastWriteUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    public FileEntry Entry { get; }

    public string Icon { get; }

    public string Name => Entry.Name;

    public string SizeText { get; }

    public string DateText { get; }

    /// <summary>파일이 아닌 항목(드라이브·폴더)인가 — 열어서 들어갈 수 있다.</summary>
    public bool IsContainer => Entry.Kind != FileEntryKind.File;
}
