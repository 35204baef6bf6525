namespace NorroFen.FileTransfer;

/// <summary>전송 차례 — 한 번에 하나만 돈다.</summary>
public sealed partial class RemoteFileClient
{
    /// <summary>
    /// 차례를 얻어 <paramref name="run"/> 을 돌린다. <paramref name="waitForTurn"/> 이 거짓이면 앞 전송이 있을 때
    /// 기다리지 않고 Busy 로 답한다. 실패는 던지지 않고 결과로 돌려준다.
    /// </summary>
    private async Task<TransferOutcome> RunQueuedAsync(Func<int, ClientTransfer, CancellationToken, Task<TransferOutcome>> run,
                                                       bool waitForTurn, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref _nextId);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        if (!waitForTurn && !_queue.Wait(0))
        {
            return Outcome(id, TransferStatus.Failed, FileErrorCode.Busy, FileErrors.Describe(FileErrorCode.Busy));
        }
        if (waitForTurn)
        {
            try
            {
                await _queue.WaitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Stopped(id);
            }
        }

        var transfer = new ClientTransfer(id);
        Volatile.Write(ref _active, transfer);
        try
        {
            var task = RunCaughtAsync(id, transfer, run, linked.Token);
            transfer.Run = task;
            var outcome = await task.ConfigureAwait(false);
            // A transfer stopped by teardown reads as Disconnected, like every other teardown path.
            return outcome.Status == TransferStatus.Cancelled && _lifetime.IsCancellationRequested
                ? Stopped(id) with { FilesCompleted = outcome.FilesCompleted }
                : outcome;
        }
        finally
        {
            Volatile.Write(ref _active, null);
            _queue.Release();
        }
    }

    /// <summary>시작 대기·요청 보내기에서 난 예외를 결과로 바꾸고, 상대에게 멈춤을 알린다.</summary>
    private async Task<TransferOutcome> RunCaughtAsync(int id, ClientTransfer transfer,
        Func<int, ClientTransfer, CancellationToken, Task<TransferOutcome>> run, CancellationToken ct)
    {
        try
        {
            return await run(id, transfer, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or FileTransferException)
        {
            var outcome = ex is OperationCanceledException
                ? Stopped(id)
                : Outcome(id, TransferStatus.Failed, FileErrors.Classify(ex),
                          ex is FileTransferException ? ex.Message : FileErrors.Describe(FileErrorCode.Timeout));
            // Teardown (DisposeAsync) has already told the remote side.
            if (!_lifetime.IsCancellationRequested)
            {
                await TrySendAbortAsync(id, outcome.Code, outcome.Message!).ConfigureAwait(false);
            }
            return outcome;
        }
    }
}
