using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace NorroFen.Media;

/// <summary>GPU 파이프라인과 인코더를 만든 차례의 거꾸로 놓는다.</summary>
sealed partial class GpuVideoPipeline
{
    public void Dispose()
    {
        SafeRelease(() => _encoder?.Dispose());
        _encoder = null;
        SafeRelease(() => _composite.Dispose());
        SafeRelease(() => _clean.Dispose());
        SafeRelease(() => _duplication?.Dispose());
        SafeRelease(() => _context.Dispose());
        // 장치를 마지막까지 붙잡고, 그 위에 만든 것이 먼저 놓이게 한다.
        SafeRelease(() => _device.Dispose());
    }

    private sealed partial class Encoder
    {
        /// <summary>반쯤 만든 인코더에서도 불린다 — 어느 필드든 null 일 수 있다.</summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The pump stops first, so no late event reaches what is released below.
            SafeRelease(() => _pump?.Stop());
            SafeRelease(() =>
            {
                if (_codec is not null) Marshal.ReleaseComObject(_codec);
            });
            SafeRelease(() => _transform?.Dispose());
            // An MFT made through an activation object is shut down through it too.
            SafeRelease(() => _chosenActivate?.ShutdownObject());
            foreach (IMFActivate activate in _activates ?? [])
                SafeRelease(activate.Dispose);
            SafeRelease(() => _deviceManager?.Dispose());
            for (int i = NvRingSize - 1; i >= 0; i--)
            {
                SafeRelease(() => _ringViews[i]?.Dispose());
                SafeRelease(() => _ring[i]?.Dispose());
            }
            SafeRelease(() => _inputView?.Dispose());
            SafeRelease(() => _processor?.Dispose());
            SafeRelease(() => _enumerator?.Dispose());
            SafeRelease(() => _videoContext?.Dispose());
            SafeRelease(() => _videoDevice?.Dispose());
            _needInput.Dispose();
            _haveOutput.Dispose();
        }
    }
}
