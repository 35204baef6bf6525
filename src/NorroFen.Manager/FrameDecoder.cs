using System.IO;
using System.Windows.Media.Imaging;

namespace NorroFen.Manager;

/// <summary>프레임의 JPEG 바이트를 WPF 비트맵으로 바꾼다.</summary>
internal static class FrameDecoder
{
    /// <summary>
    /// 바이트를 <see cref="BitmapImage"/> 로 디코딩한다. 트랜스포트는 <c>VerifyChecksum</c> 꺼진 채 연결되므로(클라이언트 가이드 7) 호출자가
    /// 바이트를 망가뜨리지 않는다고 믿을 수 없다 — 호출자가 믿은 바로 그 전제로(가이드 5), 받은 데이터 파싱의 예외는 결과로 처리한다.
    /// 손상된 JPEG 한 프레임이 받는 스레드의 예외로 번지면 클라이언트의 다른 모든 채널이 멈춘다.
    /// </summary>
    public static BitmapImage? TryDecode(byte[] jpeg)
    {
        try
        {
            // A fresh MemoryStream wraps the caller's array for this decode only.
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // 스트림을 닫아도 비트맵이 유지되도록.
            image.StreamSource = new MemoryStream(jpeg);
            image.EndInit();
            // A frozen bitmap can be read from any thread; without Freeze it is tied to the thread
            // that created it.
            image.Freeze(); // 다른 스레드(UI)에서 쓸 것이므로 동결.
            return image;
        }
        catch (Exception)
        {
            // Any decode failure becomes null, so callers must treat null as a dropped frame.
            return null;
        }
    }
}
