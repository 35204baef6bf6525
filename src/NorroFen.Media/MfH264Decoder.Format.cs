using System.Buffers.Binary;
using Vortice.MediaFoundation;

namespace NorroFen.Media;

public static partial class MfH264Decoder
{
    private sealed partial class Decoder
    {
        /// <summary>출력 형식에서 평면 크기, 보여 줄 영역, 기본 스트라이드를 읽는다.</summary>
        private void ReadFormat(IMFMediaType type)
        {
            // The frame size packs the width into the high 32 bits and the height into the low 32.
            ulong size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            _frameWidth = (int)(size >> 32);
            _frameHeight = (int)(uint)size;

            // 디코더는 평면을 16 의 배수로 맞춘다(1080 줄이면 1088 줄). 실제 그림은 최소 표시 영역이고,
            // 그것이 없으면 평면 전체다.
            (_cropX, _cropY, _cropWidth, _cropHeight) = (0, 0, _frameWidth, _frameHeight);
            byte[]? area = null;
            try { area = type.GetBlob(MediaTypeAttributeKeys.MinimumDisplayAperture); }
            catch (SharpGen.Runtime.SharpGenException) { }
            // MFVideoArea: two MFOffsets (a 16-bit fraction, then the 16-bit whole value) and a
            // SIZE of two 32-bit values, little-endian.
            if (area is { Length: >= 16 })
            {
                _cropX = BinaryPrimitives.ReadInt16LittleEndian(area.AsSpan(2));
                _cropY = BinaryPrimitives.ReadInt16LittleEndian(area.AsSpan(6));
                _cropWidth = BinaryPrimitives.ReadInt32LittleEndian(area.AsSpan(8));
                _cropHeight = BinaryPrimitives.ReadInt32LittleEndian(area.AsSpan(12));
            }

            // The stride is stored as a 32-bit value that may be negative for bottom-up images.
            // Without one, an NV12 luma row is exactly the frame width.
            _defaultStride = type.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out uint stride).Success
                ? unchecked((int)stride)
                : _frameWidth;
        }
    }
}
