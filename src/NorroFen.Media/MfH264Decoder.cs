/*
 * Decodes H.264 Annex B access units into cropped BGRA frames through the Media Foundation H.264
 * decoder MFT. Create starts Media Foundation once per process, tries a D3D11-backed decoder when
 * asked, and otherwise builds a software one; both are the same Decoder class and differ only in
 * whether a device is held. Each Decode call checks the NAL headers, feeds one input sample,
 * drains every ready output, and converts the newest picture from NV12 to BGRA, either from a GPU
 * staging copy or from system memory. A DecodeBacklog judges whether pictures went in without
 * output. Errors are sorted into bad data, hardware failure or fatal, and a flush clears both the
 * MFT and the backlog.
 */
using System.Buffers;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using ResultCode = Vortice.MediaFoundation.ResultCode;

namespace NorroFen.Media;

/// <summary>
/// Windows 의 H.264 디코더(Media Foundation)다. <c>Microsoft H.264 Video Decoder MFT</c> 를
/// 쓴다 — D3D11 이 있으면 하드웨어에서 풀고, 없거나 되지 않으면 소프트웨어로 간다.
/// </summary>
/// <remarks>
/// 하드웨어 장치는 기본 어댑터에서 만들고, 다중 스레드 보호를 켠다.
/// </remarks>
[SupportedOSPlatform("windows")]
public static partial class MfH264Decoder
{
    /// <summary>인스턴스를 만들 때 쓰는, MFT 의 CLSID 다.</summary>
    private static readonly Guid DecoderClsid = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");

    /// <summary>
    /// Tried in this order; a device that supports neither level fails creation, so
    /// TryCreateHardware returns null and Create falls back to software.
    /// </summary>
    private static readonly FeatureLevel[] FeatureLevels =
    {
        FeatureLevel.Level_11_1,
        FeatureLevel.Level_11_0,
    };

    private static readonly object StartupLock = new();
    /// <summary>
    /// Set only after MFStartup succeeds, so a failed start is tried again on the next Create call;
    /// it is read and written only under StartupLock.
    /// </summary>
    private static bool _started;

    /// <summary>
    /// H.264 디코더를 하나 만든다.
    /// </summary>
    /// <exception cref="NotSupportedException">Media Foundation 이나 디코더가 없다.</exception>
    /// <exception cref="VideoDecodeException">만든 자리에서 디코더를 설정하지 못했다.</exception>
    public static IVideoDecoder Create(bool preferHardware)
    {
        // Media Foundation must be started before any MFT, media type or sample below is created.
        EnsureStarted();
        if (preferHardware)
        {
            // Null means some hardware step failed, including the Decoder constructor; the
            // software path below then runs with a fresh MFT.
            Decoder? hardware = TryCreateHardware();
            if (hardware is not null)
                return hardware;
        }
        IMFTransform transform = CreateTransform();
        try { return new Decoder(transform, null, null, null); }
        catch (Exception e)
        {
            // The Decoder never took ownership, so the transform is released here before the error
            // is wrapped as Fatal.
            transform.Dispose();
            throw new VideoDecodeException(VideoDecodeFailure.Fatal,
                "소프트웨어 H.264 디코더를 설정하지 못했다: " + e.Message, e);
        }
    }

    private static void EnsureStarted()
    {
        lock (StartupLock)
        {
            if (_started)
                return;
            Result result;
            // A missing DLL or entry point means the Media Foundation platform is absent, so it is
            // reported as NotSupportedException rather than as a decode failure.
            try { result = MFStartup(false); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                throw new NotSupportedException("Media Foundation 이 없다(Windows N/KN 판이면 미디어 기능 팩을 " +
                                                "설치해야 한다).", e);
            }
            if (result.Failure)
                throw new NotSupportedException($"Media Foundation 을 시작하지 못했다" +
                                                $"(0x{result.Code:X8}).");
            _started = true;
        }
    }

    /// <summary>COM 개체로 MFT 를 만들고 인터페이스 개체로 감싼다.</summary>
    private static IMFTransform CreateTransform()
    {
        unsafe
        {
            // Copied into locals because CoCreateInstance takes both GUIDs by reference.
            Guid clsid = DecoderClsid;
            Guid riid = typeof(IMFTransform).GUID;
            int hr = NativeMethods.CoCreateInstance(in clsid, 0, 1 /*CLSCTX_INPROC_SERVER*/, in riid, out nint p);
            // The code treats this result as the decoder class being absent and raises
            // NotSupportedException, the same exception type used when Media Foundation itself is
            // missing.
            if (hr == unchecked((int)0x80040154))
                throw new NotSupportedException("Microsoft H.264 디코더가 설치돼 있지 않다(Windows N/KN 판이면 " +
                                                "미디어 기능 팩을 설치해야 한다).");
            // Any other failure, or a success that returns a null pointer, is Fatal; the returned
            // wrapper owns the one COM reference from CoCreateInstance.
            if (hr < 0 || p == 0)
                throw new VideoDecodeException(VideoDecodeFailure.Fatal,
                    $"H.264 디코더를 만들지 못했다(0x{hr:X8}).");
            return new IMFTransform(p);
        }
    }

    /// <summary>D3D11 장치를 붙인 하드웨어 디코더를 만든다. 안 되면 null 을 돌려준다.</summary>
    private static Decoder? TryCreateHardware()
    {
        // These start as null so the catch block can release exactly what existed before the
        // failing step.
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        IMFDXGIDeviceManager? manager = null;
        IMFTransform? transform = null;
        try
        {
            // BgraSupport and VideoSupport are requested at creation; CheckError turns a failed
            // result into an exception that the catch below handles.
            D3D11.D3D11CreateDevice((IDXGIAdapter?)null, DriverType.Hardware,
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, FeatureLevels, out device, out context)
                .CheckError();
            // The device is handed to the MFT through the DXGI manager while this class also
            // copies and maps on its immediate context, so multithread protection is switched on
            // before the device is shared.
            using (ID3D11Multithread multithread = device!.QueryInterface<ID3D11Multithread>())
                multithread.SetMultithreadProtected(true);
            manager = MFCreateDXGIDeviceManager();
            manager.ResetDevice(device).CheckError();
            transform = CreateTransform();
            using (IMFAttributes attributes = transform.Attributes)
            {
                // An MFT that cannot report the D3D11-aware attribute, or reports zero, is treated
                // as unable to use the device.
                if (attributes.GetUInt32(TransformAttributeKeys.D3D11Aware, out uint aware).Failure || aware == 0)
                    throw new NotSupportedException("디코더가 D3D11 을 지원하지 않는다.");

                // Passing the manager pointer binds the decoder to this device; outputs may then
                // arrive as DXGI-backed buffers, which ConvertSample checks for.
                transform.ProcessMessage(TMessageType.SetD3DManager, (nuint)manager.NativePointer);
                return new Decoder(transform, device, context, manager);
            }
        }
        catch (Exception e)
        {
            // Every local that was created is released here, because the Decoder never received
            // them.
            transform?.Dispose();
            manager?.Dispose();
            context?.Dispose();
            device?.Dispose();
            // A NotSupportedException thrown while transform is still null, such as the
            // missing-decoder error from CreateTransform, is rethrown because the software path
            // calls CreateTransform too. The same exception from the D3D11-aware check, or any
            // other failure, returns null so that Create can fall back.
            if (e is NotSupportedException && transform is null)
                throw;
            return null;
        }
    }

    private sealed partial class Decoder : IVideoDecoder
    {
        /// <summary>
        /// Upper bound on ProcessOutput passes in one drain, stream-change passes included;
        /// reaching it is treated as a runaway decoder and raised as Fatal.
        /// </summary>
        private const int MaxOutputLoops = 16;
        /// <summary>
        /// Compares pictures fed against outputs produced across calls, and returns the verdict
        /// that Decode turns into BadData or HardwareFailed.
        /// </summary>
        private readonly DecodeBacklog _backlog;
        private bool _disposed;
        /// <summary>
        /// The crop rectangle applied in Convert; there the offsets and size are rounded down to
        /// even numbers so the half-resolution chroma rows stay aligned.
        /// </summary>
        private int _cropHeight;
        private int _cropWidth;
        private int _cropX;
        private int _cropY;
        /// <summary>
        /// Used only when the output buffer has no IMF2DBuffer, and then by its absolute value.
        /// </summary>
        private int _defaultStride;
        private readonly IMFTransform _transform;
        private readonly ID3D11Device? _device;
        private readonly ID3D11DeviceContext? _context;
        private readonly IMFDXGIDeviceManager? _manager;
        /// <summary>
        /// A CPU-readable NV12 copy target for GPU output; it is reused across frames and recreated
        /// only when the surface size changes.
        /// </summary>
        private ID3D11Texture2D? _staging;
        /// <summary>
        /// A supplied output sample that came back empty from ProcessOutputOnce; the next pass
        /// reuses its buffer instead of allocating a new one.
        /// </summary>
        private IMFSample? _spareSample;
        /// <summary>
        /// Counts successful outputs within one Decode call, including those left unconverted when
        /// no picture was wanted; the count is fed to the backlog.
        /// </summary>
        private int _outputsThisCall;
        private int _frameWidth;
        private int _frameHeight;
        private int _outputBufferSize;
        private int _outputAlignment;
        private int _spareSampleSize;
        /// <summary>
        /// True once any output has arrived since construction or since the last stream change;
        /// Failure uses it to tell a hardware decoder that never produced output apart from bad
        /// data in a working stream.
        /// </summary>
        private bool _streamConfirmed;
        /// <summary>
        /// True when the MFT allocates its own output samples, in which case no spare sample is
        /// supplied.
        /// </summary>
        private bool _providesSamples;
        /// <summary>
        /// When false, outputs are still drained and counted but not converted, which skips the
        /// NV12-to-BGRA work for that call.
        /// </summary>
        private bool _wantPicture = true;

        public Decoder(IMFTransform transform, ID3D11Device? device, ID3D11DeviceContext? context,
                   IMFDXGIDeviceManager? manager)
        {
            _transform = transform;
            _device = device;
            _context = context;
            _manager = manager;
            // Whether a device is present is the only thing that separates the hardware and
            // software decoders of this class.
            Kind = device is null ? VideoDecoderKind.Software : VideoDecoderKind.Hardware;

            bool lowLatency;
            using (IMFAttributes attributes = transform.Attributes)
                lowLatency = attributes.Set(CodecApi.LowLatency, 1u).Success;
            _backlog = new DecodeBacklog(lowLatency, Kind == VideoDecoderKind.Hardware);
            using (IMFMediaType input = MFCreateMediaType())
            {
                input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
                input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                // The input type is set before SelectOutputType because output types are listed
                // against it; only major type, subtype and progressive mode are declared.
                transform.SetInputType(0, input, 0);
            }

            SelectOutputType();
            // Streaming begins only after both types are set; Dispose sends the matching
            // end-of-stream and flush messages.
            transform.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
            transform.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
        }

        public VideoDecoderKind Kind { get; }

        public DecodedFrame? Decode(ReadOnlyMemory<byte> annexB, long ptsUs, bool keyFrame,
                                           bool wantPicture = true)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Empty input and data that fails LooksLikeH264 are rejected as BadData before
            // anything reaches the MFT, so neither the decoder nor the backlog changes.
            if (annexB.IsEmpty)
                throw new VideoDecodeException(VideoDecodeFailure.BadData, "빈 프레임이다.");
            if (!LooksLikeH264(annexB.Span, out bool hasPicture))
                throw new VideoDecodeException(VideoDecodeFailure.BadData, "H.264 NAL 로 읽히지 않는다.");

            DecodedFrame? latest = null;
            // Per-call state is reset here; _wantPicture keeps its value until the next Decode
            // call.
            _outputsThisCall = 0;
            _wantPicture = wantPicture;
            try
            {
                using IMFSample sample = CreateInputSample(annexB.Span, ptsUs, keyFrame);
                // A not-accepting reply means the MFT holds output it wants taken first, so the
                // code drains once and retries; a second refusal is raised after a flush.
                if (!TryProcessInput(sample))
                {
                    // 준비한 출력이 있으면 입력을 다시 받는다.
                    latest = DrainOutput(latest);
                    if (!TryProcessInput(sample))
                        throw Failure(ResultCode.Notaccepting.Code,
                                      "출력을 뺀 뒤에도 입력을 받지 않았다", null, flush: true);
                }
                // Draining after every accepted input returns pictures in the same call that
                // completed them; latest is the newest converted frame, and any older one has
                // already been released.
                latest = DrainOutput(latest);

                // The verdict is based on whether this input carried a slice, whether it was a
                // keyframe, how many outputs came out now, and whether the stream has ever
                // produced output. Any other verdict lets latest be returned, and latest may be
                // null.
                BacklogVerdict verdict =
                    _backlog.Record(hasPicture, keyFrame, _outputsThisCall, _streamConfirmed);
                switch (verdict)
                {
                    case BacklogVerdict.BadData:
                        throw new VideoDecodeException(VideoDecodeFailure.BadData, "디코더가 그림 조각 3장을 받고도 그림을 내지 않았다.");
                    case BacklogVerdict.HardwareFailed:
                        throw new VideoDecodeException(VideoDecodeFailure.HardwareFailed,
                            "하드웨어 디코더가 키프레임과 그 뒤 프레임을 내지 않았다.");
                }
                return latest;
            }
            catch (VideoDecodeException)
            {
                // The caller never receives latest when an exception is thrown, so its pooled
                // pixels are released here.
                latest?.Release();
                throw;
            }
            catch (Exception e)
            {
                latest?.Release();
                // SharpGen exceptions carry the MFT's result code; any other exception falls back
                // to its own HResult for the message.
                int hr = e is SharpGen.Runtime.SharpGenException g ? g.ResultCode.Code : e.HResult;
                throw new VideoDecodeException(VideoDecodeFailure.Fatal,
                    $"디코더 내부 오류(0x{hr:X8}): {e.Message}", e);
            }
        }

        /// <summary>
        /// Used for cleanup and inside Failure, where a second exception would hide the one being
        /// reported.
        /// </summary>
        private static void SafeRelease(Action release)
        {
            try { release(); }
            catch (Exception) { /* 놓기 실패는 이어서 하는 일을 막지 않는다 */ }
        }

        /// <summary>
        /// The listed codes are treated as loss of the graphics device; Failure turns them into
        /// Fatal instead of the hardware-failure category.
        /// </summary>
        private static bool IsDeviceLost(int hr)
        {
            uint u = unchecked((uint)hr);
            return u is 0x88760870 or (>= 0x887A0005 and <= 0x887A0007) or 0x887A0020;
        }

        private static bool LooksLikeH264(ReadOnlySpan<byte> data, out bool hasPicture)
        {
            hasPicture = false;
            // Only zero bytes may come before the first NAL; any other leading byte, or finding no
            // NAL at all, rejects the data.
            List<NalUnit> nals = H264Nal.Split(data);
            if (nals.Count == 0 || data[..nals[0].Start].ContainsAnyExcept((byte)0))
                return false;
            foreach (NalUnit nal in nals)
            {
                // 식별자 바이트 = forbidden(0) + nri(2) + type(5)
                int headerAt = nal.Start + (data[nal.Start + 2] == 1 ? 3 : 4);
                byte header = data[headerAt];
                int nri = (header >> 5) & 3;
                if ((header & 0x80) != 0)
                    return false;                       // forbidden_zero_bit
                // IDR, SPS and PPS units with nri zero are rejected, the listed non-reference
                // types are rejected if nri is non-zero, and any type outside the list fails the
                // whole unit.
                switch (header & 0x1F)
                {
                    case 1:                              // 비 IDR 조각
                        hasPicture = true;
                        break;
                    case H264Nal.Idr:                    // IDR 조각
                        if (nri == 0) return false;
                        hasPicture = true;
                        break;
                    case H264Nal.Sps:                    // SPS
                    case H264Nal.Pps:                    // PPS
                        if (nri == 0) return false;
                        break;
                    case 6:                              // SEI
                    case H264Nal.Aud:                    // AU 구분
                    case 10:
                    case 11:
                    case 12:
                        if (nri != 0) return false;
                        break;
                    case 13:                             // SPS 확장
                    case 14:
                    case 15:
                    case 19:                             // 보조 조각
                    case 20:
                    case 21:                             // 확장 조각
                        break;
                    default:
                        return false;
                }
            }
            // Reached only when every NAL passed; hasPicture is true if at least one slice was
            // seen.
            return true;
        }

        private static unsafe IMFSample CreateInputSample(ReadOnlySpan<byte> data, long ptsUs, bool keyFrame)
        {
            using IMFMediaBuffer buffer = MFCreateMemoryBuffer(data.Length);
            // The buffer is locked only for the copy, and CurrentLength is set afterwards so the
            // MFT sees exactly data.Length valid bytes.
            buffer.Lock(out nint ptr, out int _, out _);
            try { data.CopyTo(new Span<byte>((void*)ptr, data.Length)); }
            finally { buffer.Unlock(); }
            buffer.CurrentLength = data.Length;
            IMFSample sample = MFCreateSample();
            sample.AddBuffer(buffer);
            // For example, 33,333 µs becomes 333,330; ConvertSample divides by 10 on the way back.
            sample.SampleTime = ptsUs * 10;              // 마이크로초 → 100나노초
            // The clean-point attribute marks the sample as a keyframe for the MFT; non-key
            // samples simply leave it unset.
            if (keyFrame)
                sample.Set(SampleAttributeKeys.CleanPoint, 1u);
            return sample;
        }

        private bool TryProcessInput(IMFSample sample)
        {
            try
            {
                _transform.ProcessInput(0, sample, 0);
                return true;
            }
            catch (SharpGen.Runtime.SharpGenException e)
                when (e.ResultCode.Code == ResultCode.Notaccepting.Code)
            {
                // Only the not-accepting result is a soft refusal; any other ProcessInput error
                // becomes a classified failure without a flush.
                return false;
            }
            catch (SharpGen.Runtime.SharpGenException e)
            {
                throw Failure(e.ResultCode.Code, "ProcessInput", e, flush: false);
            }
        }

        /// <summary>출력을 남김없이 뺀다. 마지막에 뺀 그림을 돌려준다.</summary>
        private DecodedFrame? DrainOutput(DecodedFrame? latest)
        {
            try
            {
                // Each pass asks for one output; a need-more-input reply ends the drain normally
                // and returns the newest frame.
                for (int loop = 0; loop < MaxOutputLoops; loop++)
                {
                    Result result = ProcessOutputOnce(out DecodedFrame? frame);
                    if (result.Code == ResultCode.TransformNeedMoreInput.Code)
                        return latest;
                    if (result.Code == ResultCode.TransformStreamChange.Code)
                    {
                        // 준비한 버퍼는 낡은 형식을 기대했다 — 출력 형식을 새로 고른다.
                        _streamConfirmed = false;
                        // Reselecting the type refreshes the buffer size, the alignment and the
                        // sample mode; the continue uses up one of the loop's passes.
                        try { SelectOutputType(); }
                        catch (SharpGen.Runtime.SharpGenException e)
                        {
                            throw Failure(e.ResultCode.Code, "출력 형식 다시 고르기", e, flush: true);
                        }
                        continue;
                    }
                    if (result.Failure)
                        throw Failure(result.Code, "ProcessOutput", null, flush: true);
                    // Only the newest picture is kept; an older one, from earlier in this drain or
                    // passed in from Decode's first drain, is released.
                    if (frame is not null)
                    {
                        latest?.Release();
                        latest = frame;
                    }
                }
                throw new VideoDecodeException(VideoDecodeFailure.Fatal, "디코더가 출력을 끝없이 낸다.");
            }
            catch
            {
                // Whatever frame is held is released before the exception leaves the drain.
                latest?.Release();
                throw;
            }
        }

        /// <summary>출력 한 번. 그림이 준비됐으면 <paramref name="frame"/> 을 채운다.</summary>
        private Result ProcessOutputOnce(out DecodedFrame? frame)
        {
            frame = null;
            // A sample is supplied only when the MFT does not allocate its own; TakeSpareSample
            // either reuses the spare or sizes a new one.
            IMFSample? suppliedSample = _providesSamples ? null : TakeSpareSample();
            var output = new OutputDataBuffer { StreamID = 0, Sample = suppliedSample };
            Result result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
            // Any event collection returned with the output is unused and is released at once,
            // even when the call failed.
            SafeRelease(() => output.Events?.Dispose());
            IMFSample? sample = suppliedSample ?? output.Sample;      // MFT 가 제공형이면 이쪽으로 온다
            bool handedOver = false;
            try
            {
                // A sample counts as output only when the call succeeds; _streamConfirmed is set
                // even if the picture is not converted.
                if (result.Success && sample is not null)
                {
                    handedOver = true;
                    if (_wantPicture)
                        frame = ConvertSample(sample);
                    _outputsThisCall++;
                    _streamConfirmed = true;
                }
            }
            finally
            {
                // A supplied sample that produced nothing is kept as the spare for the next pass;
                // a filled sample or one allocated by the MFT is disposed after ConvertSample has
                // copied out its pixels.
                if (suppliedSample is not null && !handedOver)
                    _spareSample = suppliedSample;
                else
                    sample?.Dispose();
            }
            return result;
        }

        /// <summary>준비한 출력 버퍼를 가져간다 — 미리 만들어 두고 계속 돌린다.</summary>
        private IMFSample TakeSpareSample()
        {
            // The size covers both the MFT's reported need and a full NV12 frame, which is
            // width×height bytes of luma plus half that again for chroma; for 1920×1088 that is
            // 3,133,440 bytes.
            int size = Math.Max(_outputBufferSize, _frameWidth * _frameHeight * 3 / 2);
            IMFSample? spare = _spareSample;
            _spareSample = null;
            // A spare smaller than the current need, as after a format change, is dropped and
            // replaced.
            if (spare is not null && _spareSampleSize >= size)
                return spare;
            // The aligned allocator takes the alignment minus one, so an alignment of 16 passes
            // 15; an alignment of 0 or 1 gets a plain buffer.
            spare?.Dispose();
            using IMFMediaBuffer buffer = _outputAlignment > 1
                ? MFCreateAlignedMemoryBuffer(size, _outputAlignment - 1)
                : MFCreateMemoryBuffer(size);
            var sample = MFCreateSample();
            sample.AddBuffer(buffer);
            // Later calls compare the current need against this recorded size to decide whether
            // the spare can be reused.
            _spareSampleSize = size;
            return sample;
        }

        /// <summary>NV12 출력 형식을 고른다.</summary>
        private void SelectOutputType()
        {
            // Output types are tried in index order; the first NV12 type is set, and running out
            // of types without finding NV12 is Fatal.
            for (int index = 0; ; index++)
            {
                IMFMediaType type;
                try { type = _transform.GetOutputAvailableType(0, index); }
                catch (SharpGen.Runtime.SharpGenException e)
                    when (e.ResultCode.Code == ResultCode.NoMoreTypes.Code)
                {
                    throw new VideoDecodeException(VideoDecodeFailure.Fatal, "디코더가 NV12 출력을 내지 않는다.", e);
                }
                using (type)
                {
                    if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
                        continue;
                    _transform.SetOutputType(0, type, 0);
                    ReadFormat(type);
                    break;
                }
            }
            // Stream info is read after SetOutputType so that the size, alignment and sample flags
            // match the format just chosen.
            OutputStreamInfo streamInfo = _transform.GetOutputStreamInfo(0);
            // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
            _providesSamples = (streamInfo.Flags & 0x300) != 0;
            _outputBufferSize = streamInfo.Size;
            _outputAlignment = streamInfo.Alignment;
        }

        private DecodedFrame ConvertSample(IMFSample sample)
        {
            long pts;
            // A sample without a time gets pts 0 instead of failing the frame.
            try { pts = sample.SampleTime / 10; }
            catch (SharpGen.Runtime.SharpGenException) { pts = 0; }
            using IMFMediaBuffer buffer = sample.GetBufferByIndex(0);
            using IMFDXGIBuffer? dxgi = buffer.QueryInterfaceOrNull<IMFDXGIBuffer>();
            // A DXGI-backed buffer goes through the GPU copy only when this decoder holds a device
            // context; otherwise the buffer is locked as system memory.
            return dxgi is not null && _context is not null
                ? ConvertGpu(dxgi, pts)
                : ConvertMemory(buffer, pts);
        }

        private DecodedFrame ConvertGpu(IMFDXGIBuffer dxgi, long ptsUs)
        {
            // The decoder's surface may be one slice of a texture array, so the copy below uses
            // the buffer's subresource index.
            using var surface = new ID3D11Texture2D(dxgi.GetResource(typeof(ID3D11Texture2D).GUID));
            Texture2DDescription description = surface.Description;
            // Only the width and height are compared, since the staging format is always NV12.
            if (_staging is null || _staging.Description.Width != description.Width ||
                _staging.Description.Height != description.Height)
            {
                _staging?.Dispose();
                _staging = null;
                _staging = _device!.CreateTexture2D(new Texture2DDescription
                {
                    Width = description.Width,
                    Height = description.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.NV12,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read,
                });
            }
            ID3D11DeviceContext context = _context!;
            // The copy and the read-only Map run on the same context, so the mapped data holds the
            // copied frame.
            context.CopySubresourceRegion(_staging, 0, 0, 0, 0, surface, dxgi.SubresourceIndex);
            MappedSubresource map = context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                int height = (int)description.Height;
                int pitch = (int)map.RowPitch;
                // The length assumes NV12 at the mapped pitch: height rows of luma plus height/2
                // rows of chroma.
                long length = (long)pitch * height * 3 / 2;
                return Convert(map.DataPointer, length, pitch,
                               (int)description.Width, height, ptsUs);
            }
            finally
            {
                // Unmap runs after Convert has copied into its own arrays, so the returned frame
                // never points at mapped memory.
                context.Unmap(_staging, 0);
            }
        }

        private DecodedFrame ConvertMemory(IMFMediaBuffer buffer, long ptsUs)
        {
            // IMF2DBuffer 가 있으면 그 스트라이드로 읽는다 — 아래에서 위로 쌓인(스트라이드가 음수인)
            // 출력은 다루지 않는다. 없으면 출력 형식의 기본 스트라이드로 읽는다.
            using IMF2DBuffer? twoDimensional = buffer.QueryInterfaceOrNull<IMF2DBuffer>();
            if (twoDimensional is not null)
            {
                twoDimensional.Lock2D(out nint scan0, out int pitch);
                try
                {
                    if (pitch <= 0)
                        throw new VideoDecodeException(VideoDecodeFailure.Fatal, "아래에서 위로 쌓인 출력은 다루지 않는다.");
                    // The plane size comes from the frame size held for the current output type,
                    // not from the buffer.
                    return Convert(scan0, (long)pitch * _frameHeight * 3 / 2,
                                   pitch, _frameWidth, _frameHeight, ptsUs);
                }
                finally { twoDimensional.Unlock2D(); }
            }
            // Without IMF2DBuffer, the locked current length is passed, so Convert checks the real
            // buffer size against pitch×height×3/2.
            buffer.Lock(out nint pointer, out _, out int length);
            try { return Convert(pointer, length, Math.Abs(_defaultStride), _frameWidth, _frameHeight, ptsUs); }
            finally { buffer.Unlock(); }
        }

        /// <summary>NV12 를 BGRA 로 바꿔 보낼 수 있는 <see cref="DecodedFrame"/> 으로 돌린다.</summary>
        private unsafe DecodedFrame Convert(nint source, long length, int pitch,
                                     int planeWidth, int planeHeight, long ptsUs)
        {
            // Offsets and sizes are rounded down to even because each NV12 chroma sample covers
            // 2×2 luma pixels; cropX 3 becomes 2, and a width of 1279 becomes 1278.
            int left = _cropX & ~1;
            int top = _cropY & ~1;
            int width = Math.Min(_cropWidth, planeWidth - left) & ~1;
            int height = Math.Min(_cropHeight, planeHeight - top) & ~1;
            // Rejects an empty crop, a pitch narrower than the plane, or a source shorter than
            // pitch×planeHeight×3/2 bytes.
            if (width <= 0 || height <= 0 || pitch < planeWidth || length < (long)pitch * planeHeight * 3 / 2)
                throw new VideoDecodeException(VideoDecodeFailure.Fatal,
                    $"출력 형식이 이상하다({planeWidth}x{planeHeight}, pitch {pitch}, {length} 바이트).");

            int destinationPitch = width * 4;
            // The rented array may be larger than needed; on success the DecodedFrame receives it
            // together with its pitch and size.
            byte[] result = ArrayPool<byte>.Shared.Rent(destinationPitch * height);
            try
            {
                ReadOnlySpan<byte> nv12 = new(((void*)source), checked((int)length));
                // Direct conversion works when the crop starts at the origin and covers every row;
                // a narrower width is handled by passing the source pitch.
                if (left == 0 && top == 0 && height == planeHeight)
                {
                    Nv12Converter.ToBgra(nv12, width, height, pitch, result, destinationPitch);
                }
                else
                {
                    // 오릴 범위가 평면 전체가 아니면 밝기 평면과 색 평면을 따로 오려 붙인 뒤 바꾼다 —
                    // 색 평면이 밝기 평면과 어긋나지 않게 한다.
                    int plane = width * height * 3 / 2;
                    byte[] cropped = ArrayPool<byte>.Shared.Rent(plane);
                    try
                    {
                        // Chroma begins after planeHeight luma rows at the source pitch; for a
                        // 1920×1088 plane with pitch 2048 that is 2,228,224 bytes, and crop row r
                        // reads chroma row top/2 + r.
                        long chroma = (long)pitch * planeHeight;
                        for (int row = 0; row < height; row++)
                            nv12.Slice((int)((long)(top + row) * pitch + left), width)
                                .CopyTo(cropped.AsSpan(row * width));
                        for (int row = 0; row < height / 2; row++)
                            nv12.Slice((int)(chroma + (long)(top / 2 + row) * pitch + left), width)
                                .CopyTo(cropped.AsSpan(width * height + row * width));
                        // The packed copy uses width as its pitch; a 1920×1080 crop packs into
                        // 3,110,400 bytes.
                        Nv12Converter.ToBgra(cropped.AsSpan(0, plane), width, height, width,
                                             result, destinationPitch);
                    }
                    finally { ArrayPool<byte>.Shared.Return(cropped); }
                }
            }
            catch
            {
                // Returned to the pool only on failure; on success the array belongs to the frame.
                ArrayPool<byte>.Shared.Return(result);
                throw;
            }
            return new DecodedFrame(width, height, destinationPitch, result, ptsUs);
        }

        /// <summary>디코더 오류를 하드웨어/데이터/치명으로 가른다.</summary>
        private VideoDecodeException Failure(int hr, string what, Exception? inner, bool flush)
        {
            string detail = $"{what} 실패(0x{hr:X8}).";
            // Device loss is checked first, from the code or from the device's removal reason, and
            // is Fatal with no flush.
            if (IsDeviceLost(hr) || _device is { DeviceRemovedReason.Failure: true })
                return new VideoDecodeException(VideoDecodeFailure.Fatal, "그래픽 장치를 잃었다: " + detail, inner);
            if (flush)
            {
                // The flush clears the MFT's queued data and the backlog's counts together, so
                // both start again from the same point.
                SafeRelease(() => _transform.ProcessMessage(TMessageType.CommandFlush, 0));
                _backlog.Reset();
            }
            // HardwareFailed is used only for a hardware decoder that has produced nothing since
            // start or since the last format change; once output has flowed, failures count as bad
            // data.
            return Kind == VideoDecoderKind.Hardware && !_streamConfirmed
                ? new VideoDecodeException(VideoDecodeFailure.HardwareFailed, "하드웨어 디코더가 이 스트림을 풀지 못했다: " + detail, inner)
                : new VideoDecodeException(VideoDecodeFailure.BadData, "프레임을 풀지 못했다: " + detail, inner);
        }

        public void Dispose()
        {
            // Repeat calls return at once; any later Decode call throws ObjectDisposedException.
            if (_disposed)
                return;
            _disposed = true;
            // End-of-stream and flush share one guard, so a failed notification skips the flush;
            // each later release has its own guard, so one failure does not stop the rest.
            SafeRelease(() =>
            {
                _transform.ProcessMessage(TMessageType.NotifyEndOfStream, 0);
                _transform.ProcessMessage(TMessageType.CommandFlush, 0);
            });
            // The spare sample and the staging texture go first, before the transform and manager
            // they came from or rely on.
            SafeRelease(() => _spareSample?.Dispose());
            SafeRelease(() => _staging?.Dispose());
            SafeRelease(() => _transform.Dispose());
            SafeRelease(() => _manager?.Dispose());
            SafeRelease(() => _context?.Dispose());
            // 장치를 마지막까지 붙잡고, 그 위에 만든 것이 먼저 놓이게 한다.
            SafeRelease(() => _device?.Dispose());
        }
    }
}
