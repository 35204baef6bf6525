namespace NorroFen.Manager;

/// <summary>한 창 동안의 수신 통계.</summary>
internal readonly record struct VideoReceiveWindow(
    int Batches, int MaxBatch, int QueueWaitAvgMs, int QueueWaitMaxMs,
    int DecodeOnly, int DecodeOnlyAvgMs, int DecodeOnlyMaxMs,
    int DecodePicture, int DecodePictureAvgMs, int DecodePictureMaxMs,
    int BusyPercent, int Flushes, string KeyRequests,
    int Offered, int Replaced, int PresentDelayMaxMs, int WriteAvgMs, int WriteMaxMs,
    int Width, int Height)
{
    /// <summary>평균 17ms(60Hz 화면 한 장의 몫)를 안 넘기면 선을 따라간다.</summary>
    public const int SlowDecodeMs = 17;
    /// <summary>
    /// Four or more frames handled in one batch means frames piled up between wakeups.
    /// </summary>
    public const int BadBatch = 4;
    /// <summary>
    /// At 100 ms or more of queue wait, the worker thread is falling behind the socket.
    /// </summary>
    public const int BadQueueWaitMs = 100;
    /// <summary>화면이 프레임을 보여주기까지 기다린 최대 — 디코드는 그대로여도 움직임은 느려진다.</summary>
    public const int BadPresentDelayMs = 50;

    /// <summary>
    /// Any single threshold makes the window bad; KeyRequests counts as present when its text is
    /// non-empty.
    /// </summary>
    public bool LooksBad =>
        Flushes > 0 ||
        KeyRequests.Length > 0 ||
        MaxBatch >= BadBatch ||
        QueueWaitMaxMs >= BadQueueWaitMs ||
        DecodePictureAvgMs >= SlowDecodeMs ||
        PresentDelayMaxMs >= BadPresentDelayMs ||
        Replaced > 5 ||   // 보이기 전에 덮인 프레임이 많다
        BusyPercent >= 90;   // 수신 스레드가 한 창 내내 바빴다 — 선을 따라잡지 못한다

    public string Describe() =>
        $"{Width}x{Height} · 큐 대기 평균 {QueueWaitAvgMs}/최대 {QueueWaitMaxMs}ms · 묶음 {Batches}회 최대 {MaxBatch}장" +
        $" · 풀기만 {DecodeOnly}장 평균 {DecodeOnlyAvgMs}/최대 {DecodeOnlyMaxMs}ms" +
        $" · 풀기+변환 {DecodePicture}장 평균 {DecodePictureAvgMs}/최대 {DecodePictureMaxMs}ms" +
        $" · 수신 스레드 바쁨 {BusyPercent}%" +
        $" · 올림 {Offered}장(덮여 버림 {Replaced}, UI 지연 최대 {PresentDelayMaxMs}ms, 비트맵 복사 평균 {WriteAvgMs}/최대 {WriteMaxMs}ms)" +
        (Flushes > 0 ? $" · 큐 비움 {Flushes}회" : "") +
        (KeyRequests.Length > 0 ? $" · 키프레임 요청 {KeyRequests}" : "");
}
