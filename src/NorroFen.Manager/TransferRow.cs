/*
 * Holds the bindable state of one transfer row. Apply fills it from progress reports while the
 * transfer runs, and Finish freezes it with the final outcome. CanCancel doubles as the "still
 * running" flag, so progress that arrives after Finish is ignored. Each property setter goes
 * through Set, which raises PropertyChanged only when the value actually changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using NorroFen.FileTransfer;

namespace NorroFen.Manager;

/// <summary>
/// 전송 목록의 한 줄. <see cref="FileTransferWindow"/>이 소유해 UI 스레드에서 채워지고 바뀌고 지워진다.
/// </summary>
public sealed class TransferRow : INotifyPropertyChanged
{
    private int _overallPercent;
    private string _fileText = "—";
    private string _currentText = string.Empty;
    private string _speedText = "—";
    private string _etaText = "—";
    private string _statusText = "대기";
    /// <summary>
    /// Stays true until Finish; Apply checks it before changing anything.
    /// </summary>
    private bool _canCancel = true;

    public TransferRow(TransferDirection direction, string target)
    {
        Direction = direction;
        DirectionText = direction == TransferDirection.Upload ? "↑ 업로드" : "↓ 다운로드";
        Target = target;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>이 줄의 전송만 끊는 취소 원.</summary>
    public CancellationTokenSource Cancellation { get; } = new();

    public TransferDirection Direction { get; }

    /// <summary>눈에 보이는 방향 — "↑ 업로드" / "↓ 다운로드". <see cref="Direction"/>은 로직 분기용이다.</summary>
    public string DirectionText { get; }

    public string Target { get; }

    /// <summary>"2 / 10" — 지금 보내는 파일의 순번 / 전체 파일 수.</summary>
    public string FileText
    {
        get => _fileText;
        private set => Set(ref _fileText, value);
    }

    /// <summary>"name.mp4 (37%)" — 지금 보내는 파일과 그 파일의 진행률(완료되면 비운다).</summary>
    public string CurrentText
    {
        get => _currentText;
        private set => Set(ref _currentText, value);
    }

    public int OverallPercent
    {
        get => _overallPercent;
        private set => Set(ref _overallPercent, value);
    }

    public string SpeedText
    {
        get => _speedText;
        private set => Set(ref _speedText, value);
    }

    public string EtaText
    {
        get => _etaText;
        private set => Set(ref _etaText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public bool CanCancel
    {
        get => _canCancel;
        private set => Set(ref _canCancel, value);
    }

    /// <summary>진행률 갱신. 이미 끝난 줄은 다시 칠하지 않는다.</summary>
    public void Apply(TransferProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // A late progress report after Finish would otherwise overwrite the final state.
        if (!CanCancel)
        {
            return;
        }

        StatusText = "전송 중";
        // Shows the 1-based number of the current file, capped at the file count. For example,
        // FilesDone 2 of 10 gives "3 / 10", and FilesDone 10 of 10 gives "10 / 10" rather than 11.
        FileText = string.Create(CultureInfo.InvariantCulture,
            $"{Math.Min(progress.FilesDone + 1, Math.Max(progress.FileCount, 1))} / {progress.FileCount}");
        CurrentText = string.Create(CultureInfo.InvariantCulture,
            $"{progress.CurrentName} ({TransferFormat.Percent(progress.CurrentFileBytes, progress.CurrentFileLength)}%)");
        OverallPercent = TransferFormat.Percent(progress.BytesDone, progress.BytesTotal);
        SpeedText = TransferFormat.Speed(progress.BytesPerSecond);
        // The ETA is estimated from the remaining bytes at the current rate.
        EtaText = TransferFormat.Eta(progress.BytesTotal - progress.BytesDone, progress.BytesPerSecond);
    }

    /// <summary>전송이 끝난 뒤의 결과로 이 줄을 확정한다(완료·취소·실패).</summary>
    public void Finish(TransferOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Clearing this both hides cancel and makes later Apply calls return early.
        CanCancel = false;
        SpeedText = "—";
        EtaText = string.Empty;
        switch (outcome.Status)
        {
            case TransferStatus.Completed:
                // Only completion forces 100% and clears the file text; cancelled and failed rows
                // keep the last progress.
                OverallPercent = 100;
                CurrentText = string.Empty;
                StatusText = "완료";
                break;
            case TransferStatus.Cancelled:
                // The message is appended only when it adds something beyond the standard
                // cancelled description.
                StatusText = string.IsNullOrEmpty(outcome.Message) || outcome.Message == FileErrors.Describe(FileErrorCode.Cancelled)
                    ? "취소됨"
                    : "취소됨: " + outcome.Message;
                break;
            default:
                // Uses the outcome's message, or describes its code when the message is empty.
                StatusText = "실패: " + (string.IsNullOrEmpty(outcome.Message)
                    ? FileErrors.Describe(outcome.Code)
                    : outcome.Message);
                break;
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event, which avoids redundant UI updates on every progress tick.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
