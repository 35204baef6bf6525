namespace NorroFen.FileTransfer;

/// <summary>다운로드(이 PC → 조종 PC)와 메시지 인코드.</summary>
public sealed partial class RemoteFileService
{
    /// <summary>
    /// 요청한 경로의 매니페스트를 보내고 조종 PC 의 Ready 를 기다린 뒤 보낸다. 시작 전에 끝나면 슬롯을 직접 놓는다.
    /// </summary>
    private async Task RunDownloadAsync(ActiveTransfer active, DownloadRequest request)
    {
        TransferSender sender;
        TransferInfo info;
        try
        {
            SourceManifest manifest = ManifestBuilder.Build(request.Paths.Select(RequireLocalPath).ToArray(),
                _options.MaxManifestItems);
            sender = new TransferSender(active.TransferId, TransferDirection.Download, manifest.Items,
                manifest.SourcePaths, SendMessageAsync, _options.Transfer, _sink.Progress, null);
            info = new TransferInfo(active.TransferId, TransferDirection.Download,
                ManifestBuilder.CountFiles(manifest.Items), ManifestBuilder.SumBytes(manifest.Items));
            // Acks only follow chunks, but the sender is attached before the viewer can answer at all.
            active.Sender = sender;
            await SendMessageAsync(new DownloadManifest(active.TransferId, manifest.Items), active.Token)
                .ConfigureAwait(false);
            FileMessage first = await active.Ready.Task.WaitAsync(_options.Transfer.StallTimeout, active.Token)
                .ConfigureAwait(false);
            if (first is not TransferReady)
            {
                // 조종 PC 가 받기를 거절했다(TransferAbort).
                End(active);
                return;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            await AbortIfNotDisposingAsync(active, FileErrors.Classify(ex)).ConfigureAwait(false);
            End(active);
            return;
        }
        catch (Exception ex)
        {
            // Same wording rules as a failed request: only this code's own messages go out.
            if (ToReply(active.TransferId, ex) is RequestFailed failed)
            {
                await TrySendAsync(new TransferAbort(active.TransferId, failed.Code, failed.Message)).ConfigureAwait(false);
            }
            End(active);
            return;
        }
        await RunWithSinkAsync(active, info, sender.RunAsync).ConfigureAwait(false);
    }

    /// <summary>인코드. 목록이 한계를 넘으면 줄인 목록(<see cref="EncodeShrunkList"/>)으로 보낸다.</summary>
    private static byte[] Encode(FileMessage message)
    {
        try
        {
            return FileCodec.Encode(message);
        }
        catch (FileTransferException ex) when (ex.Code == FileErrorCode.TooMany && message is ListResponse list)
        {
            return EncodeShrunkList(list);
        }
    }
}
