/*
 * Captures one monitor with DXGI desktop duplication, keeps the latest desktop image in a GPU
 * texture, draws the cursor into a second copy and encodes that copy to H.264 with a hardware
 * Media Foundation encoder. Create, or CreateOffscreen for runs without capture, builds a
 * multithread-protected D3D11 device and the two BGRA textures. Configure must run before Encode;
 * it builds an Encoder that reads the composite texture. Each cycle calls Acquire or LoadImage to
 * refresh the composite, then Encode scales and converts it to NV12 in a four-texture ring and
 * hands it to the encoder. With an asynchronous encoder, EventPump turns its need-input and
 * have-output events into semaphore counts that Encode waits on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using NorroFen.Core;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using Vortice.Mathematics;

namespace NorroFen.Media;

/// <summary>DXGI 중복 캡처 → 비디오 프로세서(BGRA→NV12 + 스케일) → 하드웨어 H.264 인코더.
/// 중복 캡처는 변경된 픽처만 내므로 정적인 화면에서는 아무 일도 하지 않고,
/// 프레임 사이에 커서를 직접 그려 넣어 모양 변화가 프레임 단위로 따라가게 한다.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class GpuVideoPipeline : IVideoPipeline, IDisposable
{
    public int SourceWidth { get; }
    public int SourceHeight { get; }

    /// <summary>
    /// The exception type depends on the enumerated count. Zero encoders gives
    /// NotSupportedException, and some encoders that all failed give InvalidOperationException.
    /// Per-encoder messages are joined with "; " inside parentheses, so two failures read " (A: x;
    /// B: y)" and no failures add nothing.
    /// </summary>
    public static Exception NoEncoderFailure(int enumeratedCount, IReadOnlyList<string> failures)
    {
        string detail = failures.Count > 0 ? " (" + string.Join("; ", failures) + ")" : string.Empty;
        return enumeratedCount == 0
            ? new NotSupportedException("쓸 수 있는 하드웨어 H.264 인코더가 없습니다." + detail)
            : new InvalidOperationException("하드웨어 H.264 인코더를 열지 못했습니다." + detail);
    }

    /// <summary>
    /// Walks adapters and then their outputs in enumeration order, and returns the first output
    /// that matches. The returned adapter and output belong to the caller, while every non-matching
    /// one is disposed on the spot. Returns (null, null) when nothing matches.
    /// </summary>
    private static (IDXGIAdapter1? Adapter, IDXGIOutput? Output) FindOutput(IDXGIFactory1 factory, string? deviceName)
    {
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out IDXGIAdapter1 adapter).Success; adapterIndex++)
        {
            for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out IDXGIOutput output).Success; outputIndex++)
            {
                OutputDescription description = output.Description;
                // 이름이 없으면 데스크톱 좌표의 원점에 놓인 주 모니터를 고른다
                bool match = deviceName == null
                    ? description.DesktopCoordinates.Left == 0 && description.DesktopCoordinates.Top == 0
                    : string.Equals(description.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase);
                if (match) return (adapter, output);
                output.Dispose();
            }
            adapter.Dispose();
        }
        return (null, null);
    }

    /// <summary>
    /// A named monitor is looked up first, and if that name is not found the primary monitor is
    /// used instead. When neither is found the method throws.
    /// </summary>
    public static GpuVideoPipeline Create(bool showCursor = true, string? deviceName = null)
    {
        // 중복 캡처는 Default 데스크톱을 비춘다. UAC·로그온 화면에서도 그 화면을 계속
        // 따라가려면 캡처 스레드가 입력 데스크톱과 같은 데스크톱에 붙어 있어야 한다.
        InputDesktop.FollowOnCurrentThread();

        // Media Foundation is started here, before any encoder is later enumerated or activated on
        // this pipeline.
        MediaFactory.MFStartup(false).CheckError();
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

        IDXGIAdapter1? adapter = null;
        IDXGIOutput? output = null;
        if (deviceName != null)
        {
            // 호출자가 고른 모니터 — 어느 GPU에 붙어 있든 그 GPU 위에 중복 캡처를 만든다.
            (adapter, output) = FindOutput(factory, deviceName);
        }
        if (output == null)
        {
            (adapter, output) = FindOutput(factory, null);
        }
        if (adapter == null || output == null)
        {
            throw new InvalidOperationException("주 모니터를 찾지 못했습니다.");
        }

        // The adapter and output are disposed when this block ends, whether or not the pipeline
        // was built.
        using (adapter)
        using (output)
        {
            ID3D11Device? device = null;
            ID3D11DeviceContext? context = null;
            IDXGIOutputDuplication? duplication = null;
            try
            {
                // DriverType.Unknown is the type D3D11CreateDevice requires when an explicit
                // adapter is passed. VideoSupport is needed for the video processor interfaces the
                // encoder uses. Feature level 11_1 is tried first, then 11_0.
                D3D11.D3D11CreateDevice(
                    adapter,
                    DriverType.Unknown,
                    DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                    new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
                    out device,
                    out _,
                    out context).CheckError();

                // 중복 캡처의 AcquireNextFrame/ReleaseFrame과 인코더의 ProcessInput/ProcessOutput은
                // 서로 다른 스레드에서 같은 디바이스를 쓴다. 디바이스가 멀티스레드 보호 상태가 아니면
                // 이 둘이 겹쳐 디바이스가 제거된다(DEVICE_REMOVED)
                using (ID3D11Multithread mt = device.QueryInterface<ID3D11Multithread>())
                    mt.SetMultithreadProtected(true);

                using var output1 = output.QueryInterface<IDXGIOutput1>();
                duplication = output1.DuplicateOutput(device);
                // The duplication's mode size is used as the source size, and every texture and
                // the video processor input are sized from it.
                OutduplDescription description = duplication.Description;
                ModeDescription mode = description.ModeDescription;

                // The output's desktop origin is kept so DrawCursor can turn screen cursor
                // positions into positions on this output's image.
                RawRect bounds = output.Description.DesktopCoordinates;
                // The adapter vendor ID is passed on so that Configure can prefer an encoder from
                // the same vendor.
                return new GpuVideoPipeline(device, context, duplication, adapter.Description1.VendorId,
                    bounds.Left, bounds.Top, (int)mode.Width, (int)mode.Height, showCursor);
            }
            catch
            {
                // Resources are released in the reverse order of creation before the exception
                // continues.
                duplication?.Dispose();
                context?.Dispose();
                device?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Negative timeouts are clamped to 0. A DXGI wait timeout maps to NoChange and access lost
    /// maps to Lost. Any other failure, or an offscreen pipeline with no duplication, maps to
    /// Unavailable.
    /// </summary>
    public DuplicationStatus Acquire(int timeoutMs)
    {
        if (_duplication == null) return DuplicationStatus.Unavailable;

        Result result = _duplication.AcquireNextFrame((uint)Math.Max(0, timeoutMs), out OutduplFrameInfo frameInfo, out IDXGIResource? resource);
        if (result.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code) return DuplicationStatus.NoChange;
        if (result.Code == Vortice.DXGI.ResultCode.AccessLost.Code) return DuplicationStatus.Lost;
        if (result.Failure) return DuplicationStatus.Unavailable;

        try
        {
            // 새 화면 없이 커서만 바뀐 프레임(LastPresentTime=0)은 원본을 덮어쓰지 않는다
            if (resource != null && (frameInfo.LastPresentTime != 0 || !_haveImage))
            {
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                _context.CopyResource(_clean, texture);
                _haveImage = true;
            }
        }
        finally
        {
            resource?.Dispose();
            // ReleaseFrame runs in finally after every successful AcquireNextFrame, because the
            // next AcquireNextFrame needs the previous frame released.
            _duplication.ReleaseFrame();
        }

        // The composite is refreshed from the clean image on every new frame, including
        // cursor-only ones, so the cursor drawn last time is erased before it is drawn again.
        _context.CopyResource(_composite, _clean);
        if (_showCursor) DrawCursor();
        // NewFrame is returned even when only the cursor changed, so the caller encodes cursor
        // movement too.
        return DuplicationStatus.NewFrame;
    }

    /// <summary>인코더가 시작할 때 적용하는 매개 변수.</summary>
    internal EncoderTuning Tuning { get; set; } = EncoderTuning.Default;

    /// <summary>만들어진 인코더가 실제로 받아들인 매개 변수.</summary>
    internal string TuningReport => _encoder?.TuningReport ?? string.Empty;

    /// <summary>실제로 화면에 내지는 않는 파이프라인. 캡처 없이
    /// 인코딩 경로를 실행해 보기 위한 것이다.</summary>
    internal static GpuVideoPipeline CreateOffscreen(int width, int height)
    {
        // The first adapter is used, and CheckError throws when the system has none.
        MediaFactory.MFStartup(false).CheckError();
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        factory.EnumAdapters1(0, out IDXGIAdapter1? adapter).CheckError();
        using (adapter)
        {
            D3D11.D3D11CreateDevice(
                adapter,
                DriverType.Unknown,
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
                out ID3D11Device device,
                out _,
                out ID3D11DeviceContext context).CheckError();

            try
            {
                using (ID3D11Multithread mt = device.QueryInterface<ID3D11Multithread>())
                    mt.SetMultithreadProtected(true);

                // No duplication and no cursor drawing, so Acquire on this pipeline always returns
                // Unavailable and images come only from LoadImage.
                return new GpuVideoPipeline(device, context, duplication: null,
                    adapter!.Description1.VendorId, originX: 0, originY: 0, width, height, showCursor: false);
            }
            catch
            {
                // As in Create, the device and context are released before the exception goes on.
                context.Dispose();
                device.Dispose();
                throw;
            }
        }
    }

    /// <summary>캡처 대신 주어진 BGRA 화면을 원본에 넣는다.</summary>
    internal unsafe void LoadImage(byte[] bgra)
    {
        // The row pitch is SourceWidth * 4 bytes, so bgra must hold at least SourceWidth *
        // SourceHeight * 4 bytes; a 1920-wide source gives 7680 bytes per row. The copy into
        // _composite makes the image visible to Encode without a cursor.
        fixed (byte* data = bgra)
            _context.UpdateSubresource(_clean, 0, null, (nint)data, (uint)(SourceWidth * 4), 0);
        _context.CopyResource(_composite, _clean);
        _haveImage = true;
    }

    /// <summary>
    /// Any previous encoder is disposed and the field cleared before a new one is built. If
    /// construction throws, the pipeline is left without an encoder and Encode throws until
    /// Configure succeeds. Fps is clamped to 1..60, so 120 becomes 60 and 0 becomes 1. When
    /// congested is set, the Tuning property is ignored in favour of EncoderTuning.Congested.
    /// </summary>
    public void Configure(int outWidth, int outHeight, int bitrateKbps, int fps = 60, bool congested = false)
    {
        _encoder?.Dispose();
        _encoder = null;
        var tuning = (congested ? EncoderTuning.Congested : Tuning) with { Fps = Math.Clamp(fps, 1, 60) };
        _encoder = new Encoder(_device, _context, _composite, _adapterVendorId,
            SourceWidth, SourceHeight, outWidth, outHeight, bitrateKbps, tuning);
    }

    public EncodedPacket Encode(bool forceKeyFrame)
    {
        Encoder encoder = _encoder ?? throw new InvalidOperationException("Configure 를 먼저 불러야 합니다.");
        return encoder.Encode(forceKeyFrame);
    }

    /// <summary>
    /// Does nothing before Configure has built an encoder.
    /// </summary>
    public void SetBitrate(int kbps) => _encoder?.SetBitrate(kbps);

    private static void SafeRelease(Action release)
    {
        try { release(); } catch (Exception) { /* 해제 경로의 예외는 원 원인을 가리므로 삼킨다 */ }
    }

    /// <summary>
    /// Draws the system cursor onto _composite through GDI. It returns early when the cursor is
    /// hidden or has no handle.
    /// </summary>
    private void DrawCursor()
    {
        const int CursorShowing = 1;
        const int DiNormal = 3;

        var cursorInfo = new NativeMethods.CursorInfo { Size = Marshal.SizeOf<NativeMethods.CursorInfo>() };
        if (!NativeMethods.GetCursorInfo(ref cursorInfo) || (cursorInfo.Flags & CursorShowing) == 0 || cursorInfo.Cursor == 0)
            return;

        int hotspotX = 0;
        int hotspotY = 0;
        // When GetIconInfo fails, the hotspot stays at 0,0 and the cursor's top-left is drawn at
        // the pointer position.
        if (NativeMethods.GetIconInfo(cursorInfo.Cursor, out NativeMethods.IconInfo iconInfo))
        {
            hotspotX = iconInfo.HotspotX;
            hotspotY = iconInfo.HotspotY;
            // GetIconInfo 가 만든 비트맵은 호출자가 지워야 한다
            if (iconInfo.Mask != 0) NativeMethods.DeleteObject(iconInfo.Mask);
            if (iconInfo.Color != 0) NativeMethods.DeleteObject(iconInfo.Color);
        }

        using IDXGISurface1 surface = _composite.QueryInterface<IDXGISurface1>();
        // GetDC works only because both textures were created GdiCompatible. Passing false keeps
        // the existing pixels, so the cursor lands over the screen image.
        nint dc = surface.GetDC(false);
        try
        {
            // Screen coordinates are shifted by the output origin and the hotspot. For a pointer
            // at (2000, 300) on an output at (1920, 0) with hotspot (5, 5), the icon is drawn at
            // (75, 295).
            NativeMethods.DrawIconEx(dc, cursorInfo.X - _originX - hotspotX, cursorInfo.Y - _originY - hotspotY,
                cursorInfo.Cursor, 0, 0, 0, 0, DiNormal);
        }
        finally
        {
            // The DC must be released before the texture is used by D3D again, so this runs in
            // finally even if drawing throws.
            surface.ReleaseDC(null);
        }
    }
}

/// <summary>GPU 파이프라인의 자원 관리와 비디오 처리 조각 묶음.</summary>
sealed partial class GpuVideoPipeline
{
    /// <summary>
    /// Number of NV12 textures the video processor writes in turn, one per Encode call.
    /// </summary>
    private const int NvRingSize = 4;
    /// <summary>
    /// Scheduled key frame interval in frames; at 60 fps, 3600 frames means one every 60 seconds
    /// unless a key frame is forced.
    /// </summary>
    internal const uint GopFrames = 3600u;

    /// <summary>
    /// The longest time Encode waits for each encoder event before throwing TimeoutException.
    /// </summary>
    private static readonly TimeSpan EventTimeout = TimeSpan.FromMilliseconds(500);

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutputDuplication? _duplication;
    private readonly uint _adapterVendorId;
    private readonly int _originX;
    private readonly int _originY;

    /// <summary>
    /// Holds the last full desktop image and is never drawn on, so cursor-only frames can rebuild
    /// the composite from it.
    /// </summary>
    private readonly ID3D11Texture2D _clean;       // DWM BGRA 원본
    private readonly ID3D11Texture2D _composite;   // 커서를 그려 넣은 작업본
    private readonly bool _showCursor;
    /// <summary>
    /// Becomes true once _clean holds a real image. Until then the first duplicated frame is copied
    /// even if it reports no new present.
    /// </summary>
    private bool _haveImage;

    private Encoder? _encoder;

    private GpuVideoPipeline(ID3D11Device device, ID3D11DeviceContext context,
        IDXGIOutputDuplication? duplication, uint adapterVendorId, int originX, int originY, int width, int height, bool showCursor)
    {
        _showCursor = showCursor;
        _device = device;
        _context = context;
        _duplication = duplication;
        _adapterVendorId = adapterVendorId;
        _originX = originX;
        _originY = originY;
        SourceWidth = width;
        SourceHeight = height;

        // 정적 이미지를 깨끗한 원본에 직접 그리면 다음 프레임에 커서가 남는다.
        // 그래서 원본과 그리기용 사본을 분리한다.
        var sourceDescription = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            MiscFlags = ResourceOptionFlags.GdiCompatible,
        };
        _clean = device.CreateTexture2D(sourceDescription);
        // If the second texture cannot be created, the first is disposed so the constructor does
        // not leak it.
        try { _composite = device.CreateTexture2D(sourceDescription); }
        catch { _clean.Dispose(); throw; }
    }
}

/// <summary>입력/출력 NV12 프레임 처리 및 Media Foundation 인코더 구현부.</summary>
sealed partial class GpuVideoPipeline
{
    private sealed partial class Encoder : IDisposable
    {
        private readonly ID3D11DeviceContext _context;
        private readonly ID3D11Texture2D _input;
        /// <summary>
        /// Ring of NV12 outputs. Cycling four textures means a texture handed to the encoder is not
        /// rewritten by the next three Blt calls.
        /// </summary>
        private readonly ID3D11Texture2D[] _ring = new ID3D11Texture2D[NvRingSize];
        private readonly ID3D11VideoProcessorOutputView[] _ringViews = new ID3D11VideoProcessorOutputView[NvRingSize];
        /// <summary>
        /// Counts the encoder's need-input events. Encode consumes one per frame before calling
        /// ProcessInput.
        /// </summary>
        private readonly SemaphoreSlim _needInput = new(0);
        /// <summary>
        /// Counts the encoder's have-output events. Encode consumes one per frame before pulling
        /// output.
        /// </summary>
        private readonly SemaphoreSlim _haveOutput = new(0);
        /// <summary>
        /// Origin for sample timestamps, so the first frame's time is close to zero.
        /// </summary>
        private readonly long _startTicks = Stopwatch.GetTimestamp();

        private ID3D11VideoDevice? _videoDevice;
        private ID3D11VideoContext? _videoContext;
        private ID3D11VideoProcessorEnumerator? _enumerator;
        private ID3D11VideoProcessor? _processor;
        private ID3D11VideoProcessorInputView? _inputView;
        private IMFDXGIDeviceManager? _deviceManager;
        private IMFTransform? _transform;
        private ICodecApi? _codec;
        private List<IMFActivate>? _activates;
        private IMFActivate? _chosenActivate;
        private EventPump? _pump;
        private EncoderTuning _tuning = EncoderTuning.Default;
        private int _ringIndex;
        private byte[]? _parameterSets;
        private bool _disposed;

        public string TuningReport { get; private set; } = string.Empty;

        public Encoder(ID3D11Device device, ID3D11DeviceContext context, ID3D11Texture2D input,
            uint adapterVendorId,
            int sourceWidth, int sourceHeight, int outWidth, int outHeight, int bitrateKbps, EncoderTuning tuning)
        {
            _context = context;
            _input = input;
            _tuning = tuning;

            try
            {
                Initialize(device, adapterVendorId, sourceWidth, sourceHeight, outWidth, outHeight, bitrateKbps);
            }
            catch
            {
                // On failure the partly built encoder is disposed before the exception continues.
                Dispose();
                throw;
            }
        }

        private void Initialize(ID3D11Device device, uint adapterVendorId,
            int sourceWidth, int sourceHeight, int outWidth, int outHeight, int bitrateKbps)
        {
            _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
            _videoContext = _context.QueryInterface<ID3D11VideoContext>();

            // Different input and output sizes in this description make the same Blt both scale
            // and convert BGRA to NV12.
            var contentDescription = new VideoProcessorContentDescription
            {
                InputFrameFormat = Vortice.Direct3D11.VideoFrameFormat.Progressive,
                InputFrameRate = new Rational((uint)_tuning.Fps, 1),
                InputWidth = (uint)sourceWidth,
                InputHeight = (uint)sourceHeight,
                OutputFrameRate = new Rational((uint)_tuning.Fps, 1),
                OutputWidth = (uint)outWidth,
                OutputHeight = (uint)outHeight,
                Usage = VideoUsage.OptimalSpeed,
            };
            _enumerator = _videoDevice.CreateVideoProcessorEnumerator(contentDescription);
            _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

            // 화면은 리그레이드를 하지 않은 sRGB 표현이라 전체 범위로 다룬다
            _videoContext.VideoProcessorSetStreamFrameFormat(_processor, 0, Vortice.Direct3D11.VideoFrameFormat.Progressive);
            _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, new VideoProcessorColorSpace
            {
                Usage = 0,
                RGB_Range = 0,
                YCbCr_Matrix = 0,
                YCbCr_xvYCC = 0,
                Nominal_Range = 2
            });
            _videoContext.VideoProcessorSetOutputColorSpace(_processor, new VideoProcessorColorSpace
            {
                Usage = 0,
                RGB_Range = 0,
                YCbCr_Matrix = 0,
                YCbCr_xvYCC = 0,
                Nominal_Range = 1
            });

            // The input view is bound to the composite texture, so each Blt reads whatever Acquire
            // or LoadImage last left there.
            _inputView = _videoDevice.CreateVideoProcessorInputView(_input, _enumerator, new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView
                {
                    MipSlice = 0,
                    ArraySlice = 0
                }
            });

            var outputTextureDescription = new Texture2DDescription
            {
                Width = (uint)outWidth,
                Height = (uint)outHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
            };
            for (int i = 0; i < NvRingSize; i++)
            {
                ID3D11Texture2D texture = device.CreateTexture2D(outputTextureDescription);
                _ring[i] = texture;
                _ringViews[i] = _videoDevice.CreateVideoProcessorOutputView(texture, _enumerator, new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
                });
            }

            // The device manager shares the capture device with the encoder, so NV12 textures can
            // be passed without CPU copies.
            _deviceManager = MediaFactory.MFCreateDXGIDeviceManager();
            _deviceManager.ResetDevice(device);

            (_transform, _codec) = CreateHardwareTransform(adapterVendorId, outWidth, outHeight, bitrateKbps);

            // Only an asynchronous encoder gets an event pump; its events are turned into
            // semaphore releases that Encode waits on.
            if (_transform.Attributes.GetUInt32(TransformAttributeKeys.TransformAsync) != 0)
            {
                _pump = new EventPump(_transform.QueryInterface<IMFMediaEventGenerator>(), kind =>
                {
                    if (kind == MediaEventTypes.TransformNeedInput) _needInput.Release();
                    else if (kind == MediaEventTypes.TransformHaveOutput) _haveOutput.Release();
                });
            }
        }

        public EncodedPacket Encode(bool forceKeyFrame)
        {
            IMFTransform transform = _transform!;
            int index = _ringIndex;
            // The index advances before the Blt, giving 0, 1, 2, 3, 0 over successive calls.
            _ringIndex = (_ringIndex + 1) % NvRingSize;

            // 비디오 프로세서의 출력을 NV12 텍스처에 직접 쓴다 — CPU를 거치지 않는다
            _videoContext!.VideoProcessorBlt(_processor!, _ringViews[index], 0, 1,
                new[] { new VideoProcessorStream { Enable = true, InputSurface = _inputView! } }).CheckError();

            // Waits up to 500 ms for a need-input event. A timeout throws and leaves the ring
            // index already advanced.
            if (!_needInput.Wait(EventTimeout))
            {
                throw new TimeoutException("인코더가 입력을 받을 준비가 되지 않았습니다.");
            }

            // The key-frame request is set before ProcessInput so it applies to this sample.
            if (forceKeyFrame) CodecApi.Set(_codec!, CodecApi.ForceKeyFrame, 1u);

            using IMFMediaBuffer buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, _ring[index], 0, false);
            using IMFSample inputSample = MediaFactory.MFCreateSample();
            inputSample.AddBuffer(buffer);
            // Sample time is in 100-nanosecond units (TimeSpan ticks) counted from encoder creation.
            // For example, 1.5 s elapsed gives 15,000,000, whatever the Stopwatch frequency is.
            inputSample.SampleTime = Stopwatch.GetElapsedTime(_startTicks).Ticks;
            // Duration is one frame in 100-nanosecond units; at 60 fps, integer division gives
            // 166,666.
            inputSample.SampleDuration = 10_000_000 / _tuning.Fps;
            transform.ProcessInput(0, inputSample, 0);

            if (!_haveOutput.Wait(EventTimeout))
            {
                throw new TimeoutException("인코더가 출력을 내지 않았습니다.");
            }

            byte[] produced = PullOutput();
            // The output bytes and the cached _parameterSets, which the call can update by ref, go
            // through H264Nal before the packet is built. The key-frame flag comes from
            // ContainsIdr on the result, not from forceKeyFrame.
            byte[] annexB = H264Nal.EnsureParameterSets(produced, ref _parameterSets);
            H264Nal.RequireParameterSets(annexB);
            return new EncodedPacket(H264Nal.ContainsIdr(annexB), annexB);
        }

        /// <summary>
        /// Bitrate is given in kbps and sent in bits per second. For example, 8000 kbps becomes
        /// 8,000,000, and with a PeakFactor of 2 the maximum becomes 16,000,000. The maximum is
        /// left unchanged when the tuning has no PeakFactor.
        /// </summary>
        public void SetBitrate(int kbps)
        {
            CodecApi.Set(_codec!, CodecApi.MeanBitRate, (uint)(kbps * 1000));
            if (_tuning.PeakFactor is { } factor)
            {
                CodecApi.Set(_codec!, CodecApi.MaxBitRate, (uint)(kbps * 1000 * factor));
            }
        }

        private byte[] PullOutput()
        {
            var outputBuffer = new OutputDataBuffer { StreamID = 0 };
            // Pulls exactly one output sample. The returned sample is disposed in finally after
            // its bytes are copied.
            _transform!.ProcessOutput(ProcessOutputFlags.None, 1, ref outputBuffer, out _).CheckError();
            if (outputBuffer.Sample == null)
            {
                throw new InvalidOperationException("인코더가 빈 출력을 냈습니다.");
            }

            try
            {
                using IMFMediaBuffer contiguous = outputBuffer.Sample.ConvertToContiguousBuffer();
                // The buffer stays locked only while its length bytes are copied into a managed
                // array.
                contiguous.Lock(out nint data, out int _, out int length);
                try
                {
                    var produced = new byte[length];
                    Marshal.Copy(data, produced, 0, length);
                    return produced;
                }
                finally
                {
                    contiguous.Unlock();
                }
            }
            finally
            {
                outputBuffer.Sample.Dispose();
            }
        }

        private (IMFTransform transform, ICodecApi codec) CreateHardwareTransform(
            uint adapterVendorId, int outWidth, int outHeight, int bitrateKbps)
        {
            // MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER
            const uint EnumHardware = 0x04;
            const uint EnumSortAndFilter = 0x40;

            var nv12 = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
            var h264 = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };

            // Formats the adapter vendor ID as four upper-case hex digits, so vendor 0xAB gives
            // "VEN_00AB", to match each encoder's hardware vendor attribute.
            string wantedVendor = $"VEN_{adapterVendorId:X4}";
            List<IMFActivate> activates = MediaFactory.MFTEnumEx(
                TransformCategoryGuids.VideoEncoder,
                EnumHardware | EnumSortAndFilter,
                nv12,
                h264).ToList();
            _activates = activates;

            var failures = new List<string>();
            // Encoders from the adapter's vendor sort first. Because OrderBy is stable, the rest
            // keep enumeration order, and the first one that activates and configures wins.
            foreach (IMFActivate activate in activates.OrderBy(a =>
                         string.Equals(a.GetString(TransformAttributeKeys.MftEnumHardwareVendorIdAttribute),
                             wantedVendor, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            {
                IMFTransform? transform = null;
                try
                {
                    transform = activate.ActivateObject<IMFTransform>();
                    ICodecApi codec = ConfigureTransform(transform, outWidth, outHeight, bitrateKbps);
                    _chosenActivate = activate;
                    return (transform, codec);
                }
                catch (Exception ex)
                {
                    // A failed candidate is disposed and shut down, and its friendly name and
                    // message are kept for the final exception.
                    transform?.Dispose();
                    SafeRelease(() => activate.ShutdownObject());
                    failures.Add($"{activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute)}: {ex.Message}");
                }
            }
            // Reached when the list is empty or every candidate failed.
            throw NoEncoderFailure(activates.Count, failures);
        }

        private void SeedParameterSetsFromOutputType(IMFTransform transform)
        {
            try
            {
                using IMFMediaType outputType = transform.GetOutputCurrentType(0);
                byte[] sequenceHeader = outputType.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
                // A null seed keeps any parameter sets already stored. Any failure while reading
                // the sequence header is ignored.
                _parameterSets = H264Nal.SeedParameterSets(sequenceHeader) ?? _parameterSets;
            }
            catch (Exception)
            {
                // 시퀀스 헤더를 못 받으면 첫 프레임에서 잡는다
            }
        }

        private ICodecApi ConfigureTransform(IMFTransform transform, int outWidth, int outHeight, int bitrateKbps)
        {
            const uint InterlaceProgressive = 2;   // MFVideoInterlace_Progressive
            const uint H264ProfileMain = 77;       // eAVEncH264VProfile_Main

            // An asynchronous encoder must be unlocked before it accepts other calls, so this
            // comes first.
            if (transform.Attributes.GetUInt32(TransformAttributeKeys.TransformAsync) != 0)
            {
                transform.Attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
            }

            // Handing over the device manager lets the encoder take DXGI surface buffers from the
            // shared device.
            transform.ProcessMessage(Vortice.MediaFoundation.TMessageType.SetD3DManager, (nuint)_deviceManager!.NativePointer);

            var codec = (ICodecApi)Marshal.GetObjectForIUnknown(transform.NativePointer);
            try
            {
                EncoderTuning tuning = _tuning;
                // Rate-control mode, mean bitrate and low latency are required, and a failing
                // HRESULT throws and rejects this encoder. GOP size and B-picture count results
                // are ignored.
                int modeHr = CodecApi.Set(codec, CodecApi.RateControlMode, tuning.RateControlMode);
                // 요청한 방식이 거절되면 CBR(0)로 물러선다
                if (modeHr < 0 && tuning.RateControlMode != 0u)
                    modeHr = CodecApi.Set(codec, CodecApi.RateControlMode, 0u);
                Marshal.ThrowExceptionForHR(modeHr);
                Marshal.ThrowExceptionForHR(CodecApi.Set(codec, CodecApi.MeanBitRate, (uint)(bitrateKbps * 1000)));
                Marshal.ThrowExceptionForHR(CodecApi.Set(codec, CodecApi.LowLatency, true));
                CodecApi.Set(codec, CodecApi.GopSize, GopFrames);
                CodecApi.Set(codec, CodecApi.BPictureCount, 0u);

                // 선택 매개 변수는 설정 결과(HRESULT)와 함께 보고에 남긴다
                var report = new System.Collections.Generic.List<string>();

                // Sets a parameter only when the tuning has a value, and records it with its
                // HRESULT as hex. For example, MaxQP 40 accepted gives "MaxQP=40:0x00000000".
                void Optional(string name, Guid property, uint? value)
                {
                    if (value is uint number) report.Add($"{name}={number}:0x{CodecApi.Set(codec, property, number):X8}");
                }
                Optional("MaxQP", CodecApi.MaxQp, tuning.MaxQp);
                Optional("MinQP", CodecApi.MinQp, tuning.MinQp);
                Optional("Quality", CodecApi.Quality, tuning.Quality);
                // Buffer size is bitrate multiplied by seconds, so 8000 kbps with 1 second gives
                // 8,000,000.
                Optional("BufferSize", CodecApi.BufferSize,
                    tuning.BufferSeconds is { } seconds ? (uint)(bitrateKbps * 1000 * seconds) : null);

                Optional("MaxBitRate", CodecApi.MaxBitRate,
                    tuning.PeakFactor is { } factor ? (uint)(bitrateKbps * 1000 * factor) : null);
                TuningReport = string.Join(" ", report);

                using IMFMediaType outputType = MediaFactory.MFCreateMediaType();
                outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
                outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(bitrateKbps * 1000));
                outputType.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive);
                // Width goes in the high 32 bits and height in the low 32 bits, so 1280x720 packs
                // 1280 above 720. The frame rate below packs fps over 1 the same way.
                outputType.Set(MediaTypeAttributeKeys.FrameSize, (ulong)outWidth << 32 | (uint)outHeight);
                outputType.Set(MediaTypeAttributeKeys.FrameRate, (ulong)_tuning.Fps << 32 | 1);
                outputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1ul << 32) | 1ul);
                outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, H264ProfileMain);
                // The output type is set before the input type, the order H.264 encoder transforms
                // require.
                transform.SetOutputType(0, outputType, 0);
                // 출력 형식의 시퀀스 헤더로 파라미터 세트를 미리 채운다
                SeedParameterSetsFromOutputType(transform);

                using IMFMediaType inputType = MediaFactory.MFCreateMediaType();
                inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
                inputType.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive);
                // The input size is the output size, because the video processor has already
                // scaled each frame before it reaches the encoder.
                inputType.Set(MediaTypeAttributeKeys.FrameSize, (ulong)outWidth << 32 | (uint)outHeight);
                inputType.Set(MediaTypeAttributeKeys.FrameRate, (ulong)_tuning.Fps << 32 | 1);
                inputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1ul << 32) | 1ul);
                transform.SetInputType(0, inputType, 0);

                // The flush and the start notifications bring the transform to its streaming state
                // before the first ProcessInput.
                transform.ProcessMessage(Vortice.MediaFoundation.TMessageType.CommandFlush, 0);
                transform.ProcessMessage(Vortice.MediaFoundation.TMessageType.NotifyBeginStreaming, 0);
                transform.ProcessMessage(Vortice.MediaFoundation.TMessageType.NotifyStartOfStream, 0);
                return codec;
            }
            catch
            {
                // The wrapper is released only on failure; on success the caller keeps it.
                Marshal.ReleaseComObject(codec);
                throw;
            }
        }
    }
    /// <summary>
    /// Keeps one asynchronous event request outstanding on the generator and passes each event type
    /// to the callback. It stops re-arming once Stop has run.
    /// </summary>
    private sealed class EventPump : CallbackBase, IMFAsyncCallback
    {
        private readonly IMFMediaEventGenerator _generator;
        private readonly Action<MediaEventTypes> _onEvent;

        private readonly object _gate = new();
        private volatile bool _stopped;

        public EventPump(IMFMediaEventGenerator generator, Action<MediaEventTypes> onEvent)
        {
            _generator = generator;
            _onEvent = onEvent;
            // The first event request is made here; each Invoke then asks for the next one.
            _generator.BeginGetEvent(this, null);
        }

        /// <summary>
        /// Default flags and queue 0 leave the choice of work queue to Media Foundation.
        /// </summary>
        public Result GetParameters(out AsyncCallbackFlags flags, out int queue)
        {
            flags = AsyncCallbackFlags.None;
            queue = 0;
            return Result.Ok;
        }

        public Result Invoke(IMFAsyncResult asyncResult)
        {
            // The gate keeps Stop from releasing the generator while a callback is using it.
            lock (_gate)
            {
                // Checked under the lock, so once Stop has disposed the generator no callback
                // touches it again.
                if (_stopped) return Result.Ok;
                try
                {
                    using (IMFMediaEvent mediaEvent = _generator.EndGetEvent(asyncResult))
                    {
                        _onEvent(mediaEvent.EventType);
                        // 멈춘 뒤에는 다음 사건을 다시 청하지 않는다
                        if (!_stopped) _generator.BeginGetEvent(this, null);
                    }
                }
                catch (Exception)
                {
                    // 끄기 중의 예외는 바깥 호출자에게 닿지 않게 삼킨다
                }
            }
            return Result.Ok;
        }

        /// <summary>사건 받기를 멈추고 사건 생성기를 놓는다.</summary>
        public void Stop()
        {
            lock (_gate)
            {
                _stopped = true;
                // Disposing under the same lock waits for any running Invoke to finish first.
                _generator.Dispose();
            }
        }
    }
}
