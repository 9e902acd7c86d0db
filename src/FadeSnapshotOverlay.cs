/*
 * Cross-fades between two bitmaps by painting the current frame opaquely and the previous frame
 * over it at alpha 1 minus Progress, both stretched to the client area. The overlay owns both
 * bitmaps: Dispose releases them, and SetCurrentFrame disposes the frame it replaces and restarts
 * the fade at 0, so callers must not use a bitmap after handing it over.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ItemManiaAutoRelist {
internal sealed class FadeSnapshotOverlay : Control {
    private Bitmap _previousFrame;
    private Bitmap _currentFrame;
    private float _progress;

    internal float Progress {
        get { return _progress; }
        set {
            // Clamped to 0..1; e.g. 0.25 draws the previous frame at 75% opacity.
            _progress = Math.Max(0, Math.Min(1, value));
            Invalidate();
        }
    }

    internal FadeSnapshotOverlay(Bitmap previousFrame) {
        _previousFrame = previousFrame ?? throw new ArgumentNullException("previousFrame");
        // Until SetCurrentFrame is called both frames hold the same image, so any Progress looks
        // unchanged.
        _currentFrame = (Bitmap)_previousFrame.Clone();
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal void SetCurrentFrame(Bitmap currentFrame) {
        if (currentFrame == null) throw new ArgumentNullException("currentFrame");
        Bitmap oldFrame = _currentFrame;
        _currentFrame = currentFrame;
        if (oldFrame != null) oldFrame.Dispose();
        Progress = 0f;
    }

    /// <summary>
    /// Left empty because OnPaint overwrites every client pixel, so no background flashes first.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (_previousFrame == null || _currentFrame == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

        // SourceCopy replaces destination pixels including alpha, so nothing from earlier paints
        // blends in.
        e.Graphics.CompositingMode = CompositingMode.SourceCopy;
        e.Graphics.DrawImage(_currentFrame, ClientRectangle);

        float previousAlpha = Math.Max(0f, 1f - _progress);
        if (previousAlpha <= 0.001f) return;
        e.Graphics.CompositingMode = CompositingMode.SourceOver;
        using (var imageAttributes = new ImageAttributes()) {
            // Matrix33 scales only the alpha channel, leaving colors unchanged.
            var colorMatrix = new ColorMatrix { Matrix33 = previousAlpha };
            imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            e.Graphics.DrawImage(_previousFrame, ClientRectangle, 0, 0, _previousFrame.Width, _previousFrame.Height,
                GraphicsUnit.Pixel, imageAttributes);
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            _previousFrame?.Dispose();
            _previousFrame = null;
            _currentFrame?.Dispose();
            _currentFrame = null;
        }
        base.Dispose(disposing);
    }
}
}
