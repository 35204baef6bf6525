namespace NorroFen.Media;

/// <summary><see cref="DecodeBacklog.Record"/> 의 판정.</summary>
internal enum BacklogVerdict { Ok, BadData, HardwareFailed }

/// <summary>
/// 디코더가 그림 조각을 받고도 그림을 내지 않는 것을 호출을 넘어 센다. 저지연 모드의 디코더는 받은 그림을 곧바로
/// 내므로, 그림 없이 그림 조각 3장이 쌓이면 데이터가 풀리지 않는 것이다. 하드웨어가 이 스트림을 한 번도 풀지 못한
/// 채 키프레임과 그 뒤 프레임에 답하지 않으면 하드웨어가 이 스트림을 못 푸는 것이다.
/// </summary>
internal sealed class DecodeBacklog(bool lowLatency, bool hardware)
{
    private const int PictureLimit = 3;
    private const int KeyFrameLimit = 2;
    /// <summary>
    /// Without low latency the decoder may hold pictures for reordering, up to H.264's largest
    /// picture buffer of 16 frames, so both limits move up by that much.
    /// </summary>
    private const int ReorderFrames = 16;

    private readonly int _slack = lowLatency ? 0 : ReorderFrames;
    private int _pictures;              // 마지막 출력 뒤로 받은 그림 조각
    private int _sinceKeyFrame = -1;    // 답 없는 키프레임부터 받은 그림 조각, 없으면 -1

    public BacklogVerdict Record(bool hasPicture, bool keyFrame, int outputs, bool streamConfirmed)
    {
        // Any output means the decoder keeps up, so the count starts over.
        if (outputs > 0)
        {
            Reset();
            return BacklogVerdict.Ok;
        }
        if (!hasPicture)
            return BacklogVerdict.Ok;
        _pictures++;
        if (keyFrame)
            _sinceKeyFrame = 0;
        if (_sinceKeyFrame >= 0)
            _sinceKeyFrame++;
        BacklogVerdict verdict =
            hardware && !streamConfirmed && _sinceKeyFrame >= KeyFrameLimit + _slack ? BacklogVerdict.HardwareFailed
            : _pictures >= PictureLimit + _slack ? BacklogVerdict.BadData
            : BacklogVerdict.Ok;
        // A verdict also starts the count over, so one backlog is reported once.
        if (verdict != BacklogVerdict.Ok)
            Reset();
        return verdict;
    }

    public void Reset()
    {
        _pictures = 0;
        _sinceKeyFrame = -1;
    }
}
