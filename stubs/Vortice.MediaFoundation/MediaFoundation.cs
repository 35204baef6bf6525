// Stand-in for Vortice.MediaFoundation, which no registry serves here. It is not Media Foundation,
// the operating system's codec host: it holds only the types and members that NorroFen.Media's
// MfH264Decoder and GpuVideoPipeline call, shaped as they call them, on SharpGen.Runtime. Every
// entry point (MediaFactory) and every interface method throws PlatformNotSupportedException, so
// creating an H.264 decoder or encoder fails and the callers take their JPEG path.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Holds the factory entry points, the GUID and result constants, the enums, the structs and the
/// wrapper classes that the decoder and pipeline code compile against. The constants and structs
/// are plain values that work as written, so attribute keys and RegisterTypeInfo pairs can still be
/// built, while each factory call and each member of the wrapper classes throws the exception that
/// Unavailable creates.
/// </summary>
public static class MediaFactory
{
    internal static PlatformNotSupportedException Unavailable() =>
        new("이 빌드의 Vortice.MediaFoundation 은 대역이라 Media Foundation 을 부르지 못한다.");

    public static Result MFStartup(bool lite) => throw Unavailable();
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unavailable();
    public static IMFMediaType MFCreateMediaType() => throw Unavailable();
    public static IMFSample MFCreateSample() => throw Unavailable();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();
    public static IMFMediaBuffer MFCreateAlignedMemoryBuffer(int maxLength, int alignment) => throw Unavailable();
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex,
                                                           bool bottomUpWhenLinear) => throw Unavailable();
    public static IMFActivate[] MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType,
                                          RegisterTypeInfo? outputType) => throw Unavailable();
}

/// <summary>HRESULTs of Media Foundation that the callers compare against.</summary>
public static class ResultCode
{
    public static readonly Result Notaccepting = new(0xC00D36B5u);
    public static readonly Result NoMoreTypes = new(0xC00D36B9u);
    public static readonly Result TransformStreamChange = new(0xC00D6D61u);
    public static readonly Result TransformNeedMoreInput = new(0xC00D6D72u);
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MinimumDisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformAttributeKeys
{
    public static readonly Guid D3D11Aware = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid MftEnumHardwareVendorIdAttribute = new("3aecb0cc-035b-4bcc-8185-2b8d551ef3af");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public enum TMessageType : uint
{
    CommandFlush = 0,
    SetD3DManager = 2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

public enum ProcessOutputFlags { None = 0 }
public enum VideoInterlaceMode { Progressive = 2 }
public enum MediaEventTypes { TransformNeedInput = 601, TransformHaveOutput = 602 }
public enum AsyncCallbackFlags { None = 0 }

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public uint GetUInt32(Guid key) => throw MediaFactory.Unavailable();
    public Result GetUInt32(Guid key, out uint value) => throw MediaFactory.Unavailable();
    public ulong GetUInt64(Guid key) => throw MediaFactory.Unavailable();
    public Guid GetGUID(Guid key) => throw MediaFactory.Unavailable();
    public string GetString(Guid key) => throw MediaFactory.Unavailable();
    public byte[] GetBlob(Guid key) => throw MediaFactory.Unavailable();
    public Result Set(Guid key, uint value) => throw MediaFactory.Unavailable();
    public Result Set(Guid key, ulong value) => throw MediaFactory.Unavailable();
    public Result Set(Guid key, Guid value) => throw MediaFactory.Unavailable();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime
    {
        get => throw MediaFactory.Unavailable();
        set => throw MediaFactory.Unavailable();
    }

    public long SampleDuration
    {
        get => throw MediaFactory.Unavailable();
        set => throw MediaFactory.Unavailable();
    }

    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unavailable();
    public IMFMediaBuffer GetBufferByIndex(int index) => throw MediaFactory.Unavailable();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Unavailable();
}

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.Unavailable();
    public void ShutdownObject() => throw MediaFactory.Unavailable();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength
    {
        get => throw MediaFactory.Unavailable();
        set => throw MediaFactory.Unavailable();
    }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw MediaFactory.Unavailable();
    public void Unlock() => throw MediaFactory.Unavailable();
}

public class IMF2DBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public void Lock2D(out nint scanline0, out int pitch) => throw MediaFactory.Unavailable();
    public void Unlock2D() => throw MediaFactory.Unavailable();
}

public class IMFDXGIBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public uint SubresourceIndex => throw MediaFactory.Unavailable();
    public nint GetResource(Guid riid) => throw MediaFactory.Unavailable();
}

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject device) => throw MediaFactory.Unavailable();
}

[Guid("bf94c121-5b05-4e6f-8000-ba98961414e4")]
public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw MediaFactory.Unavailable();
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw MediaFactory.Unavailable();
    public IMFMediaType GetOutputCurrentType(int outputStreamId) => throw MediaFactory.Unavailable();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw MediaFactory.Unavailable();
    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.Unavailable();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw MediaFactory.Unavailable();
    /// <summary>
    /// Media Foundation reports need-more-input and stream-change through the Result that
    /// ProcessOutput returns, the codes that ResultCode lists; this stub throws instead, so a
    /// caller's output loop never receives those codes.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples,
                                out int status) => throw MediaFactory.Unavailable();
}

public class IMFMediaEventGenerator(nint nativePtr) : ComObject(nativePtr)
{
    public void BeginGetEvent(IMFAsyncCallback callback, object? state) => throw MediaFactory.Unavailable();
    public IMFMediaEvent EndGetEvent(IMFAsyncResult result) => throw MediaFactory.Unavailable();
}

public class IMFMediaEvent(nint nativePtr) : ComObject(nativePtr)
{
    public MediaEventTypes EventType => throw MediaFactory.Unavailable();
}

public class IMFAsyncResult(nint nativePtr) : ComObject(nativePtr);

public class IMFCollection(nint nativePtr) : ComObject(nativePtr);

public interface IMFAsyncCallback : ICallbackable
{
    Result GetParameters(out AsyncCallbackFlags flags, out int queue);
    Result Invoke(IMFAsyncResult asyncResult);
}
