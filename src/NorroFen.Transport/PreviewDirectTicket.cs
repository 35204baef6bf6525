namespace NorroFen.Transport;

/// <summary>
/// 표 하나. 보낼 제안 블록과 링크를 기다리는 <see cref="LinkTask"/>를 든다.
/// <c>Dispose</c>는 표를 거두고 기다림을 null 로 끝낸다.
/// </summary>
public sealed class PreviewDirectTicket : IDisposable
{
    private readonly Action _cancel;
    private readonly Task<DirectSessionLink?> _link;

    internal PreviewDirectTicket(
        byte[] offerPayload,
        Task<DirectSessionLink?> link,
        Action cancel)
    {
        OfferPayload = offerPayload;
        _link = link;
        _cancel = cancel;
    }

    /// <summary>보낼 제안 블록.</summary>
    public byte[] OfferPayload { get; }

    /// <summary>Agent가 붙으면 링크로, 표를 거두면 null 로 끝난다. 시간 제한은 호출자가 건다.</summary>
    public Task<DirectSessionLink?> LinkTask => _link;

    /// <summary>
    /// May be called after the agent connected; the link already delivered stays valid and the
    /// cancel becomes a no-op on the completed task.
    /// </summary>
    public void Dispose() => _cancel();
}
