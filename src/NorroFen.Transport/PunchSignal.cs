namespace NorroFen.Transport;

/// <summary>#14: 중계(WSS)로 관통 의사를 왕복시키는 시그널(JSON 텍스트). 서버는 OBJ에 훤히 보되 중계이므로 무해.</summary>
public static class PunchSignal
{
    /// <summary>
    /// These are the JSON type values. Both peers must use the same text.
    /// </summary>
    public const string OfferType = "punch-offer";
    public const string AnswerType = "punch-answer";
    public const string CloseType = "punch-close";
}
