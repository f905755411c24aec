/*
 * Shows one bitmap in a WinForms control, scaled by _zoom and shifted by _offset so that a screen
 * point equals _offset plus image pixel times _zoom; every overlay (sensor marks, manual dust
 * circles, ROI rectangle, brush cursor and preview) goes through that same mapping. ImageOrigin
 * places the bitmap in a larger world space, which WorldCenter and SetViewport use to carry a view
 * across image swaps. Mouse presses are tried in a fixed order: the ImagePointClick callback,
 * brush retouch, dust hit-test or drawing, ROI drawing, then panning. The retouch work itself is
 * done by the host through the Retouch callbacks, which send results back via SetRetouchPreview
 * and UpdateImagePatch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LANVETIA.App {
    /// <summary>Image magnifier control: mouse wheel zoom anchored at the cursor, drag to pan, Fit reset; supports drawing/manual adjustment of an ROI, manual dust marks and brush retouching.</summary>
    class MagnifierView : Control {
        Bitmap _bitmap;
        /// <summary>
        /// When set, painted in place of the main bitmap in the same rectangle, and every overlay
        /// is skipped.
        /// </summary>
        Bitmap comparisonPreview;
        double _zoom = 1;
        PointF _offset = PointF.Empty;
        /// <summary>
        /// Pan state: the screen point and offset at the press; during a drag the offset is the
        /// start offset plus the mouse delta.
        /// </summary>
        Point _panStart; PointF _offsetStart; bool _panning;
        public Func<Point, bool> ImagePointClick;
        /// <summary>
        /// Flat groups of five floats: centre x and y as fractions of width and height, x and y
        /// radius fractions, and a flag that picks the pen colour.
        /// </summary>
        float[] _sensorMarks = new float[0];
        bool _manualDustMode, _drawingDust;
        PointF _dustStart, _dustEnd;
        /// <summary>
        /// Each entry holds three floats: centre x as a fraction of width, centre y as a fraction
        /// of height, and radius as a fraction of the shorter side.
        /// </summary>
        readonly List<float[]> _manualDust = new List<float[]>();
        int _selectedDust = -1;
        bool _roiMode;
        Point _roiStart;
        Rectangle? _roiRect;
        bool _roiDrawing;
        bool _retouchEnabled, _retouchDragging;
        PointF? _retouchPoint;
        Bitmap _retouchPreview;
        Rectangle _retouchPreviewRect;
        public Action<PointF> RetouchHover;
        public Action<PointF> RetouchStart;
        public Action<PointF> RetouchMove;
        public Action<bool> RetouchEnd;
        public bool RoiVisible = true;
        public float RetouchRadius = 80f;
        public void SetComparisonPreview(Bitmap bitmap) {
            comparisonPreview = bitmap;
            Invalidate();
        }
        public event EventHandler ManualDustChanged;
        void NotifyManualDustChanged() { if (ManualDustChanged != null) ManualDustChanged(this, EventArgs.Empty); }
        public double Zoom { get { return _zoom; } }
        public bool HasImage { get { return _bitmap != null; } }
        public Point ImageOrigin { get; private set; }
        public event Action ViewChanged;
        /// <summary>
        /// World point under the client centre. Example: client 800 wide, offset.X 100, zoom 2,
        /// origin.X 1000 gives 1000 + (400 - 100) / 2 = 1150.
        /// </summary>
        public PointF WorldCenter => new PointF((float)(ImageOrigin.X + (ClientSize.Width / 2.0 - _offset.X) / _zoom), (float)(ImageOrigin.Y + (ClientSize.Height / 2.0 - _offset.Y) / _zoom));
        void NotifyViewChanged() { if (ViewChanged != null) ViewChanged(); }
        public void SetViewport(double zoom, PointF worldCenter) {
            if (zoom <= 0 || double.IsNaN(zoom) || double.IsInfinity(zoom) || float.IsNaN(worldCenter.X) || float.IsInfinity(worldCenter.X) || float.IsNaN(worldCenter.Y) || float.IsInfinity(worldCenter.Y)) return;
            SetZoom(zoom);
            // Inverse of WorldCenter: puts worldCenter at the client centre. SetZoom has already
            // raised ZoomChanged, so listeners run before the new offset is set.
            _offset = new PointF((float)(ClientSize.Width / 2.0 - (worldCenter.X - ImageOrigin.X) * zoom), (float)(ClientSize.Height / 2.0 - (worldCenter.Y - ImageOrigin.Y) * zoom));
            Invalidate();
            NotifyViewChanged();
        }
        public event Action ZoomChanged;
        void SetZoom(double z) { _zoom = z; if (ZoomChanged != null) ZoomChanged(); }

        public bool ManualDustMode {
            get { return _manualDustMode; }
            // Switching mode drops any circle being drawn and releases capture, so no
            // half-finished drag carries into the other mode.
            set { _manualDustMode = value; _drawingDust = false; Capture = false; Cursor = value ? Cursors.Cross : Cursors.Hand; Invalidate(); }
        }
        /// <summary>
        /// Flattens the triples in the order they were added; returns an empty array when there are
        /// none.
        /// </summary>
        public float[] ManualDustSnapshot() { return _manualDust.SelectMany(p => p).ToArray(); }
        public void ClearManualDust() { _manualDust.Clear(); _selectedDust = -1; _drawingDust = false; Capture = false; Invalidate(); NotifyManualDustChanged(); }
        public bool DeleteSelectedDust() {
            if (_selectedDust < 0 || _selectedDust >= _manualDust.Count) return false;
            _manualDust.RemoveAt(_selectedDust); _selectedDust = -1; Invalidate(); NotifyManualDustChanged(); return true;
        }
        PointF DustPoint(Point p) {
            // Screen to bitmap pixel coordinates, clamped to 0..Width and 0..Height, so a drag
            // that leaves the image still yields an edge point.
            return new PointF((float)Math.Max(0, Math.Min(_bitmap.Width, (p.X - _offset.X) / _zoom)),
                              (float)Math.Max(0, Math.Min(_bitmap.Height, (p.Y - _offset.Y) / _zoom)));
        }
        float[] DrawingDust() {
            // The circle is centred on the midpoint of the drag, with a radius of half the larger
            // side, shrunk so the circle stays inside the bitmap. Example: bitmap 1000x500, drag
            // (10,10) to (50,30) gives centre (30,20), r = 20; the nearest edge is 20 away, so the
            // result is (0.03, 0.04, 0.04).
            float x = (_dustStart.X + _dustEnd.X) / 2f, y = (_dustStart.Y + _dustEnd.Y) / 2f;
            float r = Math.Max(Math.Abs(_dustEnd.X - _dustStart.X), Math.Abs(_dustEnd.Y - _dustStart.Y)) / 2f;
            r = Math.Min(r, Math.Min(Math.Min(x, _bitmap.Width - x), Math.Min(y, _bitmap.Height - y)));
            return new[] { x / _bitmap.Width, y / _bitmap.Height, r / Math.Min(_bitmap.Width, _bitmap.Height) };
        }
        public void SetSensorMarks(float[] marks) { _sensorMarks = marks ?? new float[0]; Invalidate(); }

        public bool RoiMode {
            get { return _roiMode; }
            // Only the mode and cursor change; the ROI rectangle is kept and no repaint is
            // requested.
            set { _roiMode = value; Cursor = value ? Cursors.Cross : Cursors.Hand; }
        }
        public Rectangle? RoiRect { get { return _roiRect; } }
        public event EventHandler RoiChanged;

        public MagnifierView() {
            BackColor = DarkTheme.ImageBg;
            // Double buffering with AllPaintingInWmPaint lets OnPaint draw each frame in one pass,
            // and ResizeRedraw repaints on every size change.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserMouse | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        public void SetImage(Bitmap bmp) {
            // A fresh image has its own origin and is refitted.
            ImageOrigin = Point.Empty;
            ReplaceImage(bmp, false, Point.Empty);
        }

        public void SetRetouchImage(Bitmap bmp, Point origin, double zoom, PointF worldCenter) {
            // Swaps the bitmap without fitting. ImageOrigin must be set before SetViewport because
            // that call subtracts it when it places worldCenter.
            var old = _bitmap;
            _bitmap = bmp;
            ImageOrigin = origin;
            if (old != null) old.Dispose();
            SetViewport(zoom, worldCenter);
        }

        public void SetComparisonImage(Bitmap bmp, Point previousOrigin, Point nextOrigin) {
            ImageOrigin = nextOrigin;
            // The origin shift keeps world points at the same screen spot. Example: origin moves
            // from (0,0) to (100,0) at zoom 2, offset.X grows by 200; world x 150 was at offset +
            // 300 and is now image x 50 at (offset + 200) + 100.
            ReplaceImage(bmp, true, new Point(nextOrigin.X - previousOrigin.X, nextOrigin.Y - previousOrigin.Y));
        }

        void ReplaceImage(Bitmap bmp, bool preserveView, Point originDelta) {
            var old = _bitmap;
            _bitmap = bmp;
            // The view is kept only when an image was already shown; otherwise Fit runs, after the
            // new bitmap is assigned so it measures the new size.
            if (preserveView && old != null) _offset = new PointF((float)(_offset.X + originDelta.X * _zoom), (float)(_offset.Y + originDelta.Y * _zoom));
            else Fit();
            if (old != null) old.Dispose();
            Invalidate();
            NotifyViewChanged();
        }

        public void ClearImage() {
            comparisonPreview = null;
            _drawingDust = false; Capture = false;
            if (_bitmap != null) { _bitmap.Dispose(); _bitmap = null; }
            _roiRect = null;
            Invalidate();
            // Raises ZoomChanged directly rather than through SetZoom; _zoom and _offset stay as
            // they were.
            if (ZoomChanged != null) ZoomChanged();
        }

        public void SetRoi(Rectangle? r) { _roiRect = r; Invalidate(); }

        public void Fit() {
            if (_bitmap == null || Width <= 0 || Height <= 0) {
                SetZoom(1); _offset = PointF.Empty; Invalidate(); NotifyViewChanged(); return;
            }
            // Largest zoom that shows the whole bitmap. Example: control 800x600, bitmap 4000x2000
            // gives min(0.2, 0.3) = 0.2; the image spans 800x400 and CenterImage puts it at offset
            // (0,100).
            double z = Math.Min((double)Width / _bitmap.Width, (double)Height / _bitmap.Height);
            if (z <= 0 || double.IsNaN(z) || double.IsInfinity(z)) z = 1;
            SetZoom(z);
            CenterImage();
            NotifyViewChanged();
        }

        public void ResetView() { _roiRect = null; Fit(); }

        void CenterImage() {
            if (_bitmap == null) return;
            _offset = new PointF((float)((Width - _bitmap.Width * _zoom) / 2.0), (float)((Height - _bitmap.Height * _zoom) / 2.0));
        }

        /// <summary>
        /// Both mappings work in bitmap pixels without ImageOrigin and truncate to int, so they can
        /// be off by a pixel from the float mappings used for drawing.
        /// </summary>
        Point ImageToScreen(Point p) { return new Point((int)(_offset.X + p.X * _zoom), (int)(_offset.Y + p.Y * _zoom)); }
        Point ScreenToImage(Point p) { return new Point((int)((p.X - _offset.X) / _zoom), (int)((p.Y - _offset.Y) / _zoom)); }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // Smooth resampling when the image is shrunk; nearest neighbour when it is enlarged,
            // so single pixels show as sharp blocks.
            g.InterpolationMode = _zoom < 1
                ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic
                : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            if (_bitmap == null) {
                if (!string.IsNullOrEmpty(Hint))
                    using (var f = new Font("Microsoft YaHei", 12))
                    using (var b = new SolidBrush(DarkTheme.TextDim))
                    using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(Hint, f, b, ClientRectangle, format);
                base.OnPaint(e);
                return;
            }
            var dest = new RectangleF(_offset, new SizeF((float)(_bitmap.Width * _zoom), (float)(_bitmap.Height * _zoom)));
            g.DrawImage(comparisonPreview ?? _bitmap, dest);
            // A comparison preview is shown bare: no retouch, marks, dust or ROI.
            if (comparisonPreview != null) { base.OnPaint(e); return; }
            PaintRetouch(g, dest);

            // Sensor marks: yellow when the flag is zero, red otherwise
            var sensorState = g.Save();
            g.SetClip(dest, System.Drawing.Drawing2D.CombineMode.Intersect);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var yellow = new Pen(Color.Yellow, 2))
            using (var red = new Pen(Color.Red, 2))
                for (int i = 0; i + 4 < _sensorMarks.Length; i += 5) {
                    float cx = dest.X + _sensorMarks[i] * dest.Width;
                    float cy = dest.Y + _sensorMarks[i + 1] * dest.Height;
                    float r = Math.Max(5f, Math.Max(_sensorMarks[i + 2] * dest.Width, _sensorMarks[i + 3] * dest.Height));
                    g.DrawEllipse((_sensorMarks[i + 4] == 0f ? yellow : red), cx - r, cy - r, r * 2f, r * 2f);
                }
            g.Restore(sensorState);

            var manualState = g.Save();
            g.SetClip(dest, System.Drawing.Drawing2D.CombineMode.Intersect);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One extra pass draws the circle being dragged as index Count; _selectedDust is reset
            // to -1 when a drag starts, so that circle never draws as selected.
            for (int i = 0; i < _manualDust.Count + (_drawingDust ? 1 : 0); i++) {
                var m = i < _manualDust.Count ? _manualDust[i] : DrawingDust();
                float x = dest.X + m[0] * dest.Width, y = dest.Y + m[1] * dest.Height;
                // At least 2 screen pixels, so tiny marks stay visible when zoomed out.
                float r = Math.Max(2f, m[2] * Math.Min(dest.Width, dest.Height));
                using (var pen = new Pen(Color.Yellow, i == _selectedDust ? 3f : 2f)) {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    g.DrawEllipse(pen, x - r, y - r, 2 * r, 2 * r);
                    if (i == _selectedDust) g.DrawRectangle(pen, x - 3, y - 3, 6, 6);
                }
            }
            g.Restore(manualState);

            // The ROI draws blue while being dragged and orange with a ✕ glyph once set; nothing
            // shows outside ROI mode or when RoiVisible is false.
            if (_roiMode && RoiVisible) {
                if (_roiDrawing && _roiRect.HasValue) {
                    var sr = ScreenRect(_roiRect.Value);
                    using (var pen = new Pen(Color.DodgerBlue, 1.5f))
                    using (var fill = new SolidBrush(Color.FromArgb(40, 30, 144, 255))) {
                        g.FillRectangle(fill, sr);
                        g.DrawRectangle(pen, sr.X, sr.Y, sr.Width, sr.Height);
                    }
                }
                else if (_roiRect.HasValue) {
                    var sr = ScreenRect(_roiRect.Value);
                    using (var pen = new Pen(Color.Orange, 1.5f))
                    using (var fill = new SolidBrush(Color.FromArgb(30, 255, 165, 0))) {
                        g.FillRectangle(fill, sr);
                        g.DrawRectangle(pen, sr.X, sr.Y, sr.Width, sr.Height);
                        using (var f = new System.Drawing.Font("Arial", 9))
                        using (var b = new SolidBrush(Color.Orange))
                            g.DrawString("✕", f, b, new PointF(sr.Right - 12, sr.Top + 2));
                    }
                }
            }
            base.OnPaint(e);
        }

        Rectangle ScreenRect(Rectangle img) {
            var a = ImageToScreen(new Point(img.X, img.Y));
            var b = ImageToScreen(new Point(img.Right, img.Bottom));
            // Orders the corners so the rectangle has a non-negative width and height whatever
            // order the image corners come in.
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // The control takes focus on every press, so wheel zoom works without clicking
            // elsewhere first.
            Focus();
            // ImagePointClick gets bitmap pixel coordinates, and returning true consumes the press
            // before any other handling.
            if (_bitmap != null && e.Button == MouseButtons.Left && ImagePointClick != null && ImagePointClick(ScreenToImage(e.Location))) return;
            if (RetouchMouseDown(e)) return;
            if (_bitmap != null && e.Button == MouseButtons.Left) {
                // Hit-test runs from the last added mark, which is drawn on top, and works in any
                // mode. The hit radius is at least 6 screen pixels so small marks can be picked.
                for (int i = _manualDust.Count - 1; i >= 0; i--) {
                    var p = _manualDust[i];
                    double x = _offset.X + p[0] * _bitmap.Width * _zoom, y = _offset.Y + p[1] * _bitmap.Height * _zoom;
                    double r = Math.Max(6, p[2] * Math.Min(_bitmap.Width, _bitmap.Height) * _zoom);
                    if ((e.X - x) * (e.X - x) + (e.Y - y) * (e.Y - y) <= r * r) { _selectedDust = i; Invalidate(); return; }
                }
                _selectedDust = -1;
                if (_manualDustMode) {
                    // A new circle can only start inside the drawn image; a press outside it does
                    // nothing, and no pan starts either.
                    if (e.X < _offset.X || e.Y < _offset.Y || e.X >= _offset.X + _bitmap.Width * _zoom || e.Y >= _offset.Y + _bitmap.Height * _zoom) return;
                    _dustStart = _dustEnd = DustPoint(e.Location);
                    _drawingDust = true; Capture = true; Invalidate(); return;
                }
            }
            if (_roiMode && e.Button == MouseButtons.Left && _bitmap != null) {
                _roiDrawing = true;
                _roiStart = ScreenToImage(e.Location);
                // The start point is not clamped here; OnMouseMove clamps the rectangle to the
                // bitmap as it grows.
                _roiRect = new Rectangle(_roiStart, new Size(0, 0));
                Invalidate();
                return;
            }
            // Reached with the left button only when no earlier handler took the press; the middle
            // button always pans.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle) {
                _panning = true; Capture = true; _panStart = e.Location; _offsetStart = _offset;
                Cursor = Cursors.SizeAll;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (RetouchMouseMove(e)) return;
            if (_drawingDust) {
                _dustEnd = DustPoint(e.Location); Invalidate(); return;
            }
            if (_roiDrawing && _roiRect.HasValue) {
                var cur = ScreenToImage(e.Location);
                int x1 = Math.Min(_roiStart.X, cur.X), y1 = Math.Min(_roiStart.Y, cur.Y);
                int x2 = Math.Max(_roiStart.X, cur.X), y2 = Math.Max(_roiStart.Y, cur.Y);
                // Clamp ROI to image boundaries
                x1 = Math.Max(0, x1); y1 = Math.Max(0, y1);
                // With both corners past the same edge the rectangle can collapse to zero size;
                // OnMouseUp then discards it.
                x2 = Math.Min(_bitmap.Width, x2); y2 = Math.Min(_bitmap.Height, y2);
                _roiRect = Rectangle.FromLTRB(x1, y1, x2, y2);
                Invalidate();
                return;
            }
            if (_panning) {
                _offset = new PointF(_offsetStart.X + (e.X - _panStart.X), _offsetStart.Y + (e.Y - _panStart.Y));
                Invalidate();
                NotifyViewChanged();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (RetouchMouseUp(e)) return;
            if (_drawingDust) {
                _dustEnd = DustPoint(e.Location);
                var m = DrawingDust();
                // A circle is kept only if its radius is at least 3 screen pixels at the current
                // zoom, so a plain click adds nothing; a kept circle becomes selected.
                if (m[2] * Math.Min(_bitmap.Width, _bitmap.Height)*_zoom >= 3) { _manualDust.Add(m); _selectedDust = _manualDust.Count - 1; NotifyManualDustChanged(); }
                _drawingDust = false; Capture = false; Invalidate(); return;
            }
            if (_roiDrawing) {
                _roiDrawing = false;
                // Sides under 4 image pixels clear the ROI; RoiChanged is raised either way,
                // including when it becomes null.
                if (_roiRect.HasValue && (_roiRect.Value.Width < 4 || _roiRect.Value.Height < 4))
                    _roiRect = null;
                if (RoiChanged != null) RoiChanged(this, EventArgs.Empty);
                Invalidate();
                return;
            }
            _panning = false;
            Capture = false;
            // Release after a pan: the cursor goes back to the one for the active mode.
            Cursor = _roiMode || _manualDustMode || RetouchEnabled ? Cursors.Cross : Cursors.Hand;
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (_roiMode && e.Button == MouseButtons.Right && _roiRect.HasValue) {
                var p = ScreenToImage(e.Location);
                // A right click outside the ROI leaves ROI mode; inside it nothing happens. The
                // RoiMode setter does not repaint, so Invalidate is called here.
                if (!_roiRect.Value.Contains(p)) {
                    RoiMode = false;
                    if (RoiExited != null) RoiExited(this, EventArgs.Empty);
                    Invalidate();
                }
            }
        }
        public event EventHandler RoiExited;

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // No zooming during a dust or brush drag, so the drag's coordinates stay on one scale.
            if (_drawingDust || _retouchDragging) return;
            if (_bitmap == null) return;
            // 1.25 and 0.8 are reciprocals, so one notch in and one out restores the zoom unless a
            // clamp applied.
            double factor = e.Delta > 0 ? 1.25 : 0.8;
            double z = _zoom * factor;
            if (z < 0.02) z = 0.02;
            if (z > 40) z = 40;
            // Anchor zoom at cursor position
            double imgX = (e.X - _offset.X) / _zoom, imgY = (e.Y - _offset.Y) / _zoom;
            SetZoom(z);
            _offset = new PointF((float)(e.X - imgX * z), (float)(e.Y - imgY * z));
            // A pan in progress goes on from the zoomed view.
            if (_panning) { _panStart = e.Location; _offsetStart = _offset; }
            NotifyViewChanged();
            // The cursor now lies over another image point, so the brush position is worked out
            // again without waiting for a mouse move.
            RefreshRetouchHover();
            Invalidate();
        }
        public string Hint { get; set; }

        // === Brush retouch ===
        public bool RetouchEnabled {
            get { return _retouchEnabled; }
            set {
                if (_retouchEnabled == value) return;
                // Any stroke in progress is ended as committed before the mode changes; turning
                // the mode off also hides the brush circle and preview.
                FinishRetouchStroke(false);
                _retouchEnabled = value;
                if (!value) {
                    _retouchPoint = null;
                    SetRetouchPreview(null, Rectangle.Empty);
                }
                Cursor = value ? Cursors.Cross : Cursors.Hand;
            }
        }

        public void SetRetouchPreview(Bitmap bitmap, Rectangle rect) {
            var old = _retouchPreview;
            // The control owns the preview bitmap and disposes the one it replaces; passing null
            // clears the preview.
            _retouchPreview = bitmap;
            _retouchPreviewRect = rect;
            if (old != null) old.Dispose();
            Invalidate();
        }

        public void UpdateImagePatch(Bitmap patch, Rectangle rect) {
            if (patch == null || _bitmap == null) return;
            // Draws the patch into the shown bitmap at rect.Location at the patch's own size;
            // rect's size is not used and the patch is not disposed here.
            using (var g = Graphics.FromImage(_bitmap)) g.DrawImageUnscaled(patch, rect.Location);
            Invalidate();
        }

        PointF RetouchImagePoint(Point point) {
            // Float version of ScreenToImage with no truncation or clamping, so a stroke may
            // report points outside the bitmap.
            return new PointF((float)((point.X - _offset.X) / _zoom), (float)((point.Y - _offset.Y) / _zoom));
        }

        bool RetouchInside(PointF point) {
            return _bitmap != null && point.X >= 0 && point.Y >= 0 && point.X < _bitmap.Width && point.Y < _bitmap.Height;
        }

        public void RefreshRetouchHover() {
            if (!RetouchEnabled || _retouchDragging || _panning) return;
            var point = RetouchImagePoint(PointToClient(Control.MousePosition));
            // Reads the real cursor position; the brush hides when the cursor is outside the
            // control or off the image.
            _retouchPoint = RetouchInside(point) && ClientRectangle.Contains(PointToClient(Control.MousePosition)) ? point : (PointF?)null;
            if (_retouchPoint.HasValue && RetouchHover != null) RetouchHover(point); else SetRetouchPreview(null, Rectangle.Empty);
            Invalidate();
        }

        bool RetouchMouseDown(MouseEventArgs e) {
            if (!RetouchEnabled || e.Button != MouseButtons.Left) return false;
            var point = RetouchImagePoint(e.Location);
            // A left press outside the image is still consumed in retouch mode, so it neither pans
            // nor draws an ROI.
            if (!RetouchInside(point)) return true;
            SetRetouchPreview(null, Rectangle.Empty);
            _retouchPoint = point; _retouchDragging = true; Capture = true;
            if (RetouchStart != null) RetouchStart(point);
            return true;
        }

        bool RetouchMouseMove(MouseEventArgs e) {
            if (!RetouchEnabled) return false;
            var point = RetouchImagePoint(e.Location);
            _retouchPoint = RetouchInside(point) ? point : (PointF?)null;
            // While dragging, RetouchMove gets every point, even outside the image, and the rest
            // of OnMouseMove is skipped.
            if (_retouchDragging) { if (RetouchMove != null) RetouchMove(point); return true; }
            // During a pan the preview is hidden and false is returned so the pan goes on.
            if (_panning) { SetRetouchPreview(null, Rectangle.Empty); return false; }
            if (_retouchPoint.HasValue && RetouchHover != null) RetouchHover(point); else SetRetouchPreview(null, Rectangle.Empty);
            return false;
        }

        bool RetouchMouseUp(MouseEventArgs e) {
            if (!_retouchDragging || e.Button != MouseButtons.Left) return false;
            // The release position is sent as a last move so the stroke ends where the button was
            // let go.
            if (RetouchMove != null) RetouchMove(RetouchImagePoint(e.Location));
            FinishRetouchStroke(false);
            return true;
        }

        public void FinishRetouchStroke(bool cancel) {
            if (!_retouchDragging) return;
            // _retouchDragging is cleared before Capture is released, so the OnMouseCaptureChanged
            // this may trigger finds no stroke and does not call back in.
            _retouchDragging = false; Capture = false; SetRetouchPreview(null, Rectangle.Empty);
            if (RetouchEnd != null) RetouchEnd(cancel);
        }

        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // If capture is lost to something else mid-drag, the stroke is committed (cancel
            // false) and a pan stops with its cursor restored.
            if (_retouchDragging && !Capture) FinishRetouchStroke(false);
            if (_panning && !Capture) { _panning = false; Cursor = _roiMode || _manualDustMode || RetouchEnabled ? Cursors.Cross : Cursors.Hand; }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // While dragging, capture keeps mouse events coming, so the brush and preview stay.
            if (!_retouchDragging) { _retouchPoint = null; SetRetouchPreview(null, Rectangle.Empty); }
        }

        void PaintRetouch(Graphics g, RectangleF imageRect) {
            if (!RetouchEnabled) return;
            var oldState = g.Save(); g.SetClip(imageRect, System.Drawing.Drawing2D.CombineMode.Intersect);
            if (_retouchPreview != null)
                g.DrawImage(_retouchPreview, new RectangleF((float)(_offset.X + _retouchPreviewRect.X * _zoom), (float)(_offset.Y + _retouchPreviewRect.Y * _zoom), (float)(_retouchPreviewRect.Width * _zoom), (float)(_retouchPreviewRect.Height * _zoom)));
            if (_retouchPoint.HasValue) {
                float cx = (float)(_offset.X + _retouchPoint.Value.X * _zoom), cy = (float)(_offset.Y + _retouchPoint.Value.Y * _zoom);
                // RetouchRadius is in image pixels, so the brush circle grows with zoom; a dark
                // 3-pixel ring under a white 1-pixel ring keeps it visible on light and dark
                // areas.
                float radius = (float)(RetouchRadius * _zoom);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var dark = new Pen(Color.FromArgb(210, 0, 0, 0), 3)) g.DrawEllipse(dark, cx - radius, cy - radius, radius * 2, radius * 2);
                using (var light = new Pen(Color.White, 1)) g.DrawEllipse(light, cx - radius, cy - radius, radius * 2, radius * 2);
            }
            g.Restore(oldState);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_retouchPreview != null) _retouchPreview.Dispose();
                // The main bitmap and retouch preview belong to the control and are disposed with
                // it.
                if (_bitmap != null) { _bitmap.Dispose(); _bitmap = null; }
            }
            base.Dispose(disposing);
        }
    }
}
