/*
 * A WinForms control that shows one bitmap with zoom and pan and draws three overlays on it:
 * sensor marks, user-drawn dust circles and a rectangular region of interest. Its view state is
 * `_zoom` and `_offset`, and every drawing step, hit test and drag uses the same mapping: screen
 * point = `_offset` + image pixel × `_zoom`. A left press is claimed by the first of these that
 * applies: select an existing dust circle, start a new circle in manual dust mode, start an ROI
 * drag in ROI mode, or otherwise pan. Move and up events then follow whichever drag flag that
 * press set. Owners learn of changes through `ManualDustChanged`, `RoiChanged`, `RoiExited` and
 * `ZoomChanged`.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace LANVETIA.App
{
    class MagnifierView : Control
    {
        /// <summary>
        /// The control owns this bitmap: `ReplaceImage` and `ClearImage` dispose the previous one,
        /// so a caller must not use a bitmap after handing it over or replacing it.
        /// </summary>
        Bitmap _bitmap;
        double _zoom = 1.0;
        PointF _offset = PointF.Empty;       // image top-left in control coords
        Point _panStart;
        PointF _offsetStart;
        bool _panning = false;
        /// <summary>
        /// Flat groups of five values: centre x and y as fractions of the image, two radius
        /// fractions (of width and of height), and a flag where 0 draws yellow and any other value
        /// draws red.
        /// </summary>
        float[] _sensorMarks = new float[0];
        /// <summary>
        /// Each entry holds three floats, and its radius is a fraction of the smaller image side.
        /// </summary>
        readonly List<float[]> _manualDust = new List<float[]>(); // gx, gy, gr normalized to base image
        /// <summary>
        /// Index into `_manualDust`, or -1 for no selection; the selected circle is painted with a
        /// thicker pen and a centre square.
        /// </summary>
        int _selectedDust = -1;
        bool _manualDustMode = false;
        bool _drawingDust = false;
        /// <summary>
        /// Drag endpoints in image pixels, already clamped to the bitmap by `DustPoint`.
        /// </summary>
        PointF _dustStart, _dustEnd;
        public event EventHandler ManualDustChanged;
        void NotifyManualDustChanged() { if (ManualDustChanged != null) ManualDustChanged(this, EventArgs.Empty); }
        public double Zoom { get { return _zoom; } }
        public bool HasImage { get { return _bitmap != null; } }
        public event Action ZoomChanged;
        /// <summary>
        /// `ZoomChanged` fires on every call, even when the value is the same.
        /// </summary>
        void SetZoom(double z) { _zoom = z; if (ZoomChanged != null) ZoomChanged(); }

        public bool ManualDustMode
        {
            get { return _manualDustMode; }
            // Switching the mode either way drops any circle being drawn and releases mouse
            // capture.
            set { _manualDustMode = value; _drawingDust = false; Capture = false; Cursor = value ? Cursors.Cross : Cursors.Hand; Invalidate(); }
        }
        /// <summary>
        /// Three floats per circle in insertion order, so two circles give six values.
        /// </summary>
        public float[] ManualDustSnapshot() { return _manualDust.SelectMany(p => p).ToArray(); }
        public void ClearManualDust() { _manualDust.Clear(); _selectedDust = -1; _drawingDust = false; Capture = false; Invalidate(); NotifyManualDustChanged(); }
        public bool DeleteSelectedDust()
        {
            // This bounds check also rejects the -1 "no selection" value.
            if (_selectedDust < 0 || _selectedDust >= _manualDust.Count) return false;
            _manualDust.RemoveAt(_selectedDust); _selectedDust = -1; Invalidate(); NotifyManualDustChanged(); return true;
        }
        PointF DustPoint(Point p)
        {
            // Converts a screen point to fractional image pixels and clamps it to 0..width and
            // 0..height; e.g. with offset 10 and zoom 2, screen X 30 gives 10.
            return new PointF((float)Math.Max(0, Math.Min(_bitmap.Width, (p.X - _offset.X) / _zoom)), (float)Math.Max(0, Math.Min(_bitmap.Height, (p.Y - _offset.Y) / _zoom)));
        }
        float[] DrawingDust()
        {
            // The centre is the midpoint of the drag box and the radius is half its longer side;
            // the radius is then shrunk so the circle stays inside the image. Example on a 200×100
            // image, dragging (10,10) to (30,50): centre (20,30), r = 20, nearest edge 20, result
            // (0.1, 0.3, 0.2).
            float cx = (_dustStart.X + _dustEnd.X) / 2f, cy = (_dustStart.Y + _dustEnd.Y) / 2f;
            float r = Math.Max(Math.Abs(_dustEnd.X - _dustStart.X), Math.Abs(_dustEnd.Y - _dustStart.Y)) / 2f;
            r = Math.Min(r, Math.Min(Math.Min(cx, _bitmap.Width - cx), Math.Min(cy, _bitmap.Height - cy)));
            return new[] { cx / _bitmap.Width, cy / _bitmap.Height, r / Math.Min(_bitmap.Width, _bitmap.Height) };
        }
        public void SetSensorMarks(float[] marks) { _sensorMarks = marks ?? new float[0]; Invalidate(); }
        public string Hint { get; set; }

        public MagnifierView()
        {
            BackColor = DarkTheme.ImageBg;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserMouse | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        public void SetImage(Bitmap bmp) { ReplaceImage(bmp, false, Point.Empty); }
        /// <summary>
        /// To keep a shared point fixed on screen, offset' = offset + (next − previous) × zoom;
        /// e.g. a next origin 5 px further right moves the image 5 × zoom px right.
        /// </summary>
        public void SetComparisonImage(Bitmap bmp, Point previousOrigin, Point nextOrigin)
        { ReplaceImage(bmp, true, new Point(nextOrigin.X - previousOrigin.X, nextOrigin.Y - previousOrigin.Y)); }

        void ReplaceImage(Bitmap bmp, bool preserveView, Point originDelta)
        {
            Bitmap old = _bitmap;
            _bitmap = bmp;
            if (preserveView && old != null)
                _offset = new PointF((float)(_offset.X + originDelta.X * _zoom), (float)(_offset.Y + originDelta.Y * _zoom));
            else
                Fit();
            // The old bitmap is disposed only after the new one is in place and the view is
            // updated.
            if (old != null) old.Dispose();
            Invalidate();
        }

        public void ClearImage()
        {
            // Manual dust circles and the zoom value are left as they are; only the image, the ROI
            // and any circle being drawn are dropped.
            _drawingDust = false; Capture = false;
            if (_bitmap != null) { _bitmap.Dispose(); _bitmap = null; }
            _roiRect = null;
            Invalidate();
            if (ZoomChanged != null) ZoomChanged();
        }

        public void SetRoi(Rectangle? r) { _roiRect = r; Invalidate(); }

        public void Fit()
        {
            // With no image or a zero-sized control, the view resets to zoom 1 at the origin.
            if (_bitmap == null || Width <= 0 || Height <= 0) { SetZoom(1); _offset = PointF.Empty; Invalidate(); return; }
            // The smaller ratio makes the whole image fit; e.g. a 1600×900 image in an 800×600
            // control gives min(0.5, 0.667) = 0.5, shown at 800×450 and centred at offset (0, 75).
            double z = Math.Min((double)Width / _bitmap.Width, (double)Height / _bitmap.Height);
            if (z <= 0 || double.IsNaN(z) || double.IsInfinity(z)) z = 1;
            SetZoom(z);
            CenterImage();
        }

        public void ResetView() { _roiRect = null; Fit(); }

        void CenterImage()
        {
            if (_bitmap == null) return;
            _offset = new PointF((float)((Width - _bitmap.Width * _zoom) / 2.0), (float)((Height - _bitmap.Height * _zoom) / 2.0));
        }

        /// <summary>
        /// The two mappings are inverses except that both truncate to whole pixels.
        /// </summary>
        Point ImageToScreen(Point p) { return new Point((int)(_offset.X + p.X * _zoom), (int)(_offset.Y + p.Y * _zoom)); }
        Point ScreenToImage(Point p) { return new Point((int)((p.X - _offset.X) / _zoom), (int)((p.Y - _offset.Y) / _zoom)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.PixelOffsetMode = PixelOffsetMode.Half;   // crisp 1:1 pixel mapping (no half-pixel blur)
            // Smooth anti-aliased scaling when shrinking; crisp nearest-neighbour when magnifying.
            g.InterpolationMode = (_zoom < 1) ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;

            if (_bitmap == null)
            {
                if (Hint != null && Hint.Length > 0)
                {
                    using (Font f = new Font("Microsoft YaHei", 12))
                    using (SolidBrush b = new SolidBrush(DarkTheme.TextDim))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(Hint, f, b, ClientRectangle, format);
                }
                base.OnPaint(e);
                return;
            }

            RectangleF imageRect = new RectangleF(_offset, new SizeF((float)(_bitmap.Width * _zoom), (float)(_bitmap.Height * _zoom)));
            g.DrawImage(_bitmap, imageRect);

            GraphicsState markState = g.Save();
            // Clipping cuts off marks that reach past the image edge; `Save`/`Restore` undo the
            // clip and the smoothing before the next overlay.
            g.SetClip(imageRect, CombineMode.Intersect);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen good = new Pen(Color.Yellow, 2f), suspect = new Pen(Color.Red, 2f))
            for (int i = 0; i + 4 < _sensorMarks.Length; i += 5)
            {
                float x = imageRect.X + _sensorMarks[i] * imageRect.Width;
                float y = imageRect.Y + _sensorMarks[i + 1] * imageRect.Height;
                // The radius uses the larger of its width and height scalings, with a floor of 5
                // screen pixels.
                float r = Math.Max(5, Math.Max(_sensorMarks[i + 2] * imageRect.Width, _sensorMarks[i + 3] * imageRect.Height));
                g.DrawEllipse(_sensorMarks[i + 4] == 0 ? good : suspect, x - r, y - r, r * 2, r * 2);
            }
            g.Restore(markState);

            GraphicsState dustState = g.Save();
            g.SetClip(imageRect, CombineMode.Intersect);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // While a circle is being dragged, one extra pass draws it as the last item, computed
            // live from the drag endpoints.
            for (int i = 0; i < _manualDust.Count + (_drawingDust ? 1 : 0); i++)
            {
                float[] p = i < _manualDust.Count ? _manualDust[i] : DrawingDust();
                float x = imageRect.X + p[0] * imageRect.Width, y = imageRect.Y + p[1] * imageRect.Height;
                // A floor of 2 px keeps tiny circles visible when zoomed out.
                float r = Math.Max(2, p[2] * Math.Min(imageRect.Width, imageRect.Height));
                using (Pen pen = new Pen(Color.Yellow, i == _selectedDust ? 3f : 2f))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawEllipse(pen, x - r, y - r, 2 * r, 2 * r);
                    if (i == _selectedDust) g.DrawRectangle(pen, x - 3, y - 3, 6, 6);
                }
            }
            g.Restore(dustState);

            // The ROI is kept in `_roiRect` outside ROI mode or when hidden, but it is painted
            // only when both flags hold. It is blue while being dragged and orange with a ✕
            // afterwards.
            if (_roiMode && RoiVisible)
            {
                if (_roiDrawing && _roiRect.HasValue)
                {
                    Rectangle sr = ScreenRect(_roiRect.Value);
                    using (Pen pen = new Pen(Color.DodgerBlue, 1.5f))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 30, 144, 255)))
                    {
                        g.FillRectangle(b, sr);
                        g.DrawRectangle(pen, sr.X, sr.Y, sr.Width, sr.Height);
                    }
                }
                else if (_roiRect.HasValue)
                {
                    Rectangle sr = ScreenRect(_roiRect.Value);
                    using (Pen pen = new Pen(Color.Orange, 1.5f))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 255, 165, 0)))
                    {
                        g.FillRectangle(b, sr);
                        g.DrawRectangle(pen, sr.X, sr.Y, sr.Width, sr.Height);
                        using (Font f = new Font("Arial", 9))
                        using (SolidBrush b2 = new SolidBrush(Color.Orange))
                            g.DrawString("✕", f, b2, new Point(sr.Right - 12, sr.Top + 2));
                    }
                }
            }

            base.OnPaint(e);
        }

        Rectangle ScreenRect(Rectangle img)
        {
            Point tl = ImageToScreen(new Point(img.X, img.Y));
            Point br = ImageToScreen(new Point(img.Right, img.Bottom));
            // Min/max keeps the rectangle's width and height non-negative.
            return Rectangle.FromLTRB(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y), Math.Max(tl.X, br.X), Math.Max(tl.Y, br.Y));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (_bitmap != null && e.Button == MouseButtons.Left)
            {
                // Circles are searched newest first so the one painted on top wins; the hit radius
                // is at least 6 px so small circles stay clickable.
                for (int i = _manualDust.Count - 1; i >= 0; i--)
                {
                    float[] p = _manualDust[i];
                    double x = _offset.X + p[0] * _bitmap.Width * _zoom, y = _offset.Y + p[1] * _bitmap.Height * _zoom;
                    double r = Math.Max(6, p[2] * Math.Min(_bitmap.Width, _bitmap.Height) * _zoom);
                    // A hit only selects the circle and returns, so clicking a circle never starts
                    // a pan, an ROI drag or a new circle.
                    if ((e.X - x) * (e.X - x) + (e.Y - y) * (e.Y - y) <= r * r) { _selectedDust = i; Invalidate(); return; }
                }
                _selectedDust = -1;
                if (_manualDustMode)
                {
                    // In dust mode, a press outside the image does nothing at all, not even a pan.
                    if (e.X < _offset.X || e.Y < _offset.Y || e.X >= _offset.X + _bitmap.Width * _zoom || e.Y >= _offset.Y + _bitmap.Height * _zoom) return;
                    // Capturing the mouse keeps move and up events arriving if the drag leaves the
                    // control.
                    _dustStart = _dustEnd = DustPoint(e.Location); _drawingDust = true; Capture = true; Invalidate(); return;
                }
            }
            // The start point is left unclamped here; `OnMouseMove` clips the rectangle to the
            // image.
            if (_roiMode && e.Button == MouseButtons.Left && _bitmap != null)
            {
                _roiDrawing = true;
                _roiStart = ScreenToImage(e.Location);
                _roiRect = new Rectangle(_roiStart, new Size(0, 0));
                Invalidate();
                return;
            }
            // The middle button always reaches this point; the left button does only when no dust
            // or ROI action claimed it.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle)
            {
                _panning = true;
                _panStart = e.Location;
                _offsetStart = _offset;
                Cursor = Cursors.SizeAll;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A dust drag takes priority over ROI and pan moves.
            if (_drawingDust) { _dustEnd = DustPoint(e.Location); Invalidate(); return; }
            if (_roiDrawing && _roiRect.HasValue)
            {
                Point cur = ScreenToImage(e.Location);
                int x = Math.Min(_roiStart.X, cur.X), y = Math.Min(_roiStart.Y, cur.Y);
                int x2 = Math.Max(_roiStart.X, cur.X), y2 = Math.Max(_roiStart.Y, cur.Y);
                // Clip to image bounds
                x = Math.Max(0, x); y = Math.Max(0, y);
                // Clipping keeps the ROI inside the bitmap even when the pointer is dragged past
                // its edges.
                x2 = Math.Min(_bitmap.Width, x2); y2 = Math.Min(_bitmap.Height, y2);
                _roiRect = Rectangle.FromLTRB(x, y, x2, y2);
                Invalidate();
                return;
            }
            if (_panning)
            {
                // The offset is measured from the drag start rather than added step by step, so
                // small moves do not build up rounding error.
                _offset = new PointF(_offsetStart.X + (e.X - _panStart.X), _offsetStart.Y + (e.Y - _panStart.Y));
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_drawingDust)
            {
                _dustEnd = DustPoint(e.Location);
                float[] p = DrawingDust();
                // The circle is kept only if its on-screen radius is at least 3 px, so a plain
                // click adds nothing; e.g. 0.01 of a 200 px side at zoom 1 is 2 px and is dropped.
                if (p[2] * Math.Min(_bitmap.Width, _bitmap.Height) * _zoom >= 3)
                {
                    _manualDust.Add(p);
                    // The new circle becomes the selection, ready for `DeleteSelectedDust`.
                    _selectedDust = _manualDust.Count - 1;
                    NotifyManualDustChanged();
                }
                _drawingDust = false;
                Capture = false;
                Invalidate();
                return;
            }
            if (_roiDrawing)
            {
                _roiDrawing = false;
                // Discard regions smaller than 4x4
                if (_roiRect.HasValue && (_roiRect.Value.Width < 4 || _roiRect.Value.Height < 4))
                    _roiRect = null;
                // `RoiChanged` fires even when a too-small rectangle was just discarded to null.
                if (RoiChanged != null) RoiChanged(this, EventArgs.Empty);
                Invalidate();
                return;
            }
            // Any other release ends panning, and the cursor goes back to the one for the current
            // mode.
            _panning = false;
            Cursor = _roiMode || _manualDustMode ? Cursors.Cross : Cursors.Hand;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Right-click outside the ROI exits ROI mode but keeps the ROI
            if (_roiMode && e.Button == MouseButtons.Right && _roiRect.HasValue)
            {
                Point imgP = ScreenToImage(e.Location);
                // A right-click inside the ROI is ignored.
                if (!_roiRect.Value.Contains(imgP))
                {
                    // The `RoiMode` setter does not repaint, so the `Invalidate` below is what
                    // hides the overlay.
                    RoiMode = false;
                    if (RoiExited != null) RoiExited(this, EventArgs.Empty);
                    Invalidate();
                    return;
                }
            }
        }

        public event EventHandler RoiExited;

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_drawingDust) return;
            if (_bitmap == null) return;
            // Each wheel event scales by a fixed 1.25 whatever the size of `Delta`; the result is
            // clamped to 0.02–40.
            double factor = e.Delta > 0 ? 1.25 : 1.0 / 1.25;
            double newZoom = _zoom * factor;
            if (newZoom < 0.02) newZoom = 0.02;
            if (newZoom > 40) newZoom = 40;

            // Zoom keeping the image point under the cursor fixed
            double imgX = (e.X - _offset.X) / _zoom;
            double imgY = (e.Y - _offset.Y) / _zoom;
            SetZoom(newZoom);
            // Example: at zoom 1, offset 0, cursor x 100, imgX is 100; at zoom 1.25 the offset
            // becomes 100 − 125 = −25, so image x 100 stays under the cursor.
            _offset = new PointF((float)(e.X - imgX * _zoom), (float)(e.Y - imgY * _zoom));
            // A pan in progress goes on from the zoomed view.
            if (_panning) { _panStart = e.Location; _offsetStart = _offset; }
            Invalidate();
        }

        public bool RoiMode
        {
            get { return _roiMode; }
            // Unlike `ManualDustMode`, this setter neither cancels a drag in progress nor
            // repaints.
            set { _roiMode = value; Cursor = value ? Cursors.Cross : Cursors.Hand; }
        }
        public Rectangle? RoiRect { get { return _roiRect; } }

        public bool RoiVisible = true;  // when false, ROI overlay is hidden but still exists

        public event EventHandler RoiChanged;

        /// <summary>
        /// Stored in integer image pixels, not screen coordinates.
        /// </summary>
        Rectangle? _roiRect;
        bool _roiDrawing = false;
        bool _roiMode = false;
        Point _roiStart;
    }
}
