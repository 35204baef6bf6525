using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace NorroFen.Clipboard;

/// <summary>
/// 직렬 작업 큐. 넣은 순서대로 하나씩 돌리고, 한 작업의 실패가 나머지를 멈추지 않는다.
/// <see cref="CompleteAsync"/> 뒤의 <see cref="Post"/> 는 거짓을 돌려준다.
/// </summary>
internal sealed class SerialWork
{
    private readonly Channel<Func<Task>> _queue =
        Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _loop;

    public SerialWork()
    {
        _loop = Task.Run(RunAsync);
    }

    public bool Post(Func<Task> work) => _queue.Writer.TryWrite(work);

    /// <summary>더 받지 않고, 이미 넣은 작업이 모두 끝나길 기다린다.</summary>
    public Task CompleteAsync()
    {
        _queue.Writer.TryComplete();
        return _loop;
    }

    private async Task RunAsync()
    {
        await foreach (Func<Task> work in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 한 작업의 실패는 그 작업으로 끝난다.
            }
        }
    }
}

/// <summary>받은 텍스트 합치기 — 몰려온 텍스트는 가장 새것 한 번만 쓴다.</summary>
internal static class TextCoalescing
{
    /// <summary>
    /// <paramref name="text"/> 를 최신으로 두고, 아직 돌지 않은 이전 텍스트의 작업은 빈 작업으로 만든다.
    /// 돌려준 작업은 그때까지 밀려나지 않았으면 <paramref name="apply"/> 를 부른다.
    /// </summary>
    public static Func<Task> Supersede(ref StrongBox<ClipText>? latest, ClipText text, Func<ClipText, Task> apply)
    {
        var box = new StrongBox<ClipText>(text);
        if (Interlocked.Exchange(ref latest, box) is { } previous)
        {
            Interlocked.Exchange(ref previous.Value!, null);
        }
        return () => Interlocked.Exchange(ref box.Value!, null) is { } current ? apply(current) : Task.CompletedTask;
    }
}
