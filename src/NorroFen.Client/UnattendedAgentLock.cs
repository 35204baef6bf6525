using System.Runtime.Versioning;

namespace NorroFen.Client;

/// <summary>
/// 무인 에이전트가 한 기기에서 하나만 돌도록 보장한다. 첫 인스턴스가 잠금을 쥐고
/// 있으면 두 번째 인스턴스는 잠금을 얻지 못한다. <c>Global\</c> 이름이라 PC 전체에서
/// 하나를 보장한다.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UnattendedAgentLock
{
    public const string DefaultName = @"Global\NorroFen.UnattendedAgent";

    /// <summary>
    /// 잠금을 얻으면 해제 핸들을, 이미 실행 중이면 null을 돌려준다.
    /// </summary>
    public static IDisposable? TryAcquire(string name = DefaultName)
    {
        Mutex mutex;

        try
        {
            // Not initially owned; ownership is taken only by the zero-timeout WaitOne below, so
            // the call never blocks.
            mutex = new Mutex(initiallyOwned: false, name, out _);
        }
        catch (UnauthorizedAccessException)
        {
            // 다른 세션이 먼저 만든 전역 뮤텍스는 열리지 않을 수 있다 — 이미 있다는 뜻이다.
            return null;
        }

        try
        {
            // A zero timeout returns at once: false means another instance holds the lock.
            if (mutex.WaitOne(TimeSpan.Zero))
            {
                return new Holder(mutex);
            }
        }
        catch (AbandonedMutexException)
        {
            // 소유자가 해제 없이 사라졌다(예: 프로세스 강제 종료) — 잠금은 잡힌 것이다.
            return new Holder(mutex);
        }

        // Only the handle is closed here; the other instance keeps the lock.
        mutex.Dispose();
        return null;
    }

    private sealed class Holder(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                // A mutex is owned by a thread, so Dispose should run on the thread that acquired
                // it.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // 잠금을 얻지 않은 스레드의 ReleaseMutex는 예외다 — 핸들만 닫는다.
            }

            mutex.Dispose();
        }
    }
}
