namespace NorroFen.Security;

/// <summary>비밀번호 해시기 인터페이스 — 서버는 평문 비밀번호를 저장하지 않는다.</summary>
public interface IPasswordHasher
{
    /// <summary>솔트를 포함한 해시 문자열을 만든다.</summary>
    string Hash(string password);

    /// <summary>평문이 저장된 해시와 맞는지 상수 시간으로 검증한다.</summary>
    bool Verify(string password, string encodedHash);
}
