namespace NorroFen.FileTransfer;

/// <summary>
/// 보내기 작업을 취소 토큰으로 기다림. 취소로 먼저 돌아와도<br />
/// 남은 보내기 작업의 예외는 관찰되도록 함.
/// </summary>
public static class LinkSendWait
{
    public static Task Detached(Task send, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(send);

        // If the send is already finished, or the token can never fire, the caller observes the
        // send directly and no continuation is needed.
        if (send.IsCompleted || !cancellationToken.CanBeCanceled)
        {
            return send;
        }

        // 취소로 먼저 돌아간 뒤 보내기 작업이 실패해도 UnobservedTaskException 으로 남지 않도록 예외를 관찰해 둔다.
        _ = send.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // If the token fires first, this returns a cancelled task while the send keeps running.
        // The continuation above still reads its fault.
        return send.WaitAsync(cancellationToken);
    }
}
