using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ScaleBarCSharp.ScaleBar;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// Image preview that supports click-to-calibrate plus multi-measurement tools (distance,
/// angle, polygon area, circle area). Mouse interactions live here; the host form owns the
/// calibration state and pushes a <see cref="Image" /> in for display.
/// </summary>
public sealed class CalibrationPictureBox : PictureBox
{
    private const float HandleRadius = 7f;

    // UI-space size factor relative to 96 DPI: every screen-space threshold (grab radius, handle
    // size, line width, padding) scales with it
    private float UiScale => DpiScale.GetDpi(this) / 96.0f;
    private float HandleR => HandleRadius * UiScale;
    private float GrabDistance => HandleR + 8f * UiScale;
    private bool _calibrating;
    private PointF _endPoint1;
    private PointF _endPoint2;
    private int _draggingIndex = -1;        // -1 = none, 0 = endpoint 1, 1 = endpoint 2

    // Measurements: completed shapes and the in-progress shape's accumulated points
    private MeasurementTool _tool;
    private readonly List<PointF> _pending = new();
    public IList<Measurement> Measurements { get; } = new List<Measurement>();

    /// <summary>Lets the host format each measurement's result (units, precision) for on-canvas labels.</summary>
    public Func<Measurement, string>? MeasurementLabel { get; set; }

    public float FontScale { get; set; } = 2.0f;

    /// <summary>Colour of the on-canvas centimetre and measurement result labels.</summary>
    public Color LabelColor { get; set; } = Color.White;

    public float LoupeFactor { get; set; } = 4.0f;
    private PointF _cursorImage;             // mouse position (image space), for pending preview
    private bool _cursorInside;

    public bool LoupePixelGrid { get; set; }

    private Measurement? _dragMeasurement;   // measurement whose grip is being dragged
    private int _dragPointIndex = -1;        // which point of _dragMeasurement is being moved

    public CalibrationPictureBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        _draggingIndex = -1;
    }

    /// <summary>True while the user is dragging the two calibration endpoints.</summary>
    public bool Calibrating
    {
        get => _calibrating;
        set { _calibrating = value; Invalidate(); }
    }

    public PointF EndPoint1
    {
        get => _endPoint1;
        set { _endPoint1 = value; }
    }

    public PointF EndPoint2
    {
        get => _endPoint2;
        set { _endPoint2 = value; }
    }

    public MeasurementTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            _tool = value;
            _pending.Clear();
            Cursor = value == MeasurementTool.Off ? Cursors.Default : Cursors.Cross;
            Invalidate();
        }
    }

    private ScaleBarOptions? _barOptions;
    private RectangleF _barFrame;              // scale bar extent in image space, set by paint
    private bool _draggingBar;
    private PointF _barDragStartImage;
    private PointF _barDragOrigin;
    private SizeF _barDragOffset;
    public ScaleBarOptions? BarOptions
    {
        get => _barOptions;
        set { _barOptions = value; Invalidate(); }
    }

    /// <summary>
    /// Font size of the on-canvas measurement labels in screen pixels, scaled with the displayed image.
    /// </summary>
    private float MeasurementFontPx
    {
        get
        {
            if (Image is null) return Math.Max(4f, FontScale * 10f);
            var vp = GetImageViewport();
            float displayRatio = (float)vp.Width / Image.Width;          // screen px per image px
            float fontPt = FontScale * 10f;
            return Math.Max(4f, fontPt * (4f / 3f) * displayRatio);      // screen px
        }
    }

    /// <summary>Raised when the bar is dropped at a new position (image space).</summary>
    public event EventHandler<PointF>? ScaleBarMoved;

    public bool LoupeAlwaysOn { get; set; }  // true = always draw the loupe (magnifier mode)

    private float LoupeRadius => 90f * UiScale;   // circle radius in screen pixels; resizes the circle itself, not the 4x detail inside it

    /// <summary>Raised whenever the measurement list changes (for the host to rebuild the list UI).</summary>
    public event EventHandler? MeasurementsChanged;

    /// <summary>Straight-line distance between the two endpoints in image pixels (0 until set).</summary>
    public double PixelDistance =>
        Math.Sqrt((_endPoint1.X - _endPoint2.X) * (_endPoint1.X - _endPoint2.X) +
                  (_endPoint1.Y - _endPoint2.Y) * (_endPoint1.Y - _endPoint2.Y));

    public void ClearMeasurements()
    {
        Measurements.Clear();
        _pending.Clear();
        _dragMeasurement = null;
        MeasurementsChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>Raised while an endpoint is being dragged so the numeric box can track the line.</summary>
    public event EventHandler? LineChanged;

    private void OnLineChanged() => LineChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Returns the area (in screen pixels) that the displayed image occupies, preserving
    /// the image's aspect ratio so source pixels aren't stretched.
    /// </summary>
    public Rectangle GetImageViewport()
    {
        if (Image is null || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return Rectangle.Empty;
        }

        // Uniform fit: the smaller of the two ratios wins so the whole image shows, with letterbox
        // bars split evenly on the other axis. Example: a 2000x1000 image in an 800x600 client
        // gives scale 0.4, a 800x400 viewport at (0,100).
        float scale = Math.Min((float)ClientSize.Width / Image.Width, (float)ClientSize.Height / Image.Height);
        float w = Image.Width * scale;
        float h = Image.Height * scale;
        float x = (ClientSize.Width - w) / 2.0f;
        float y = (ClientSize.Height - h) / 2.0f;
        // Truncating to int means vp.Width / Image.Width can differ slightly from the float scale,
        // so every conversion below uses vp itself rather than the scale, and screen and image
        // mapping stay consistent with each other.
        return new Rectangle((int)x, (int)y, (int)w, (int)h);
    }

    /// <summary>Converts a screen-space point (relative to this control) into image-space pixels.</summary>
    public PointF ScreenToImage(PointF screen)
    {
        Rectangle vp = GetImageViewport();
        if (vp.Width == 0 || vp.Height == 0 || Image is null)
        {
            return PointF.Empty;
        }

        // Inverse of ImageToScreen with the same viewport, so a round trip returns the original
        // point up to float error. Points outside the viewport map outside 0..Image size, which is
        // why callers clamp afterwards.
        float x = (screen.X - vp.X) * Image.Width / vp.Width;
        float y = (screen.Y - vp.Y) * Image.Height / vp.Height;
        return new PointF(x, y);
    }

    /// <summary>Converts an image-space pixel coordinate into a screen-space point (relative to this control).</summary>
    public PointF ImageToScreen(PointF image)
    {
        Rectangle vp = GetImageViewport();
        if (vp.Width == 0 || vp.Height == 0 || Image is null)
        {
            return PointF.Empty;
        }

        float x = vp.X + image.X * vp.Width / Image.Width;
        float y = vp.Y + image.Y * vp.Height / Image.Height;
        return new PointF(x, y);
    }

    /// <summary>Clamps an image-space point so both coordinates lie inside the loaded image.</summary>
    public PointF ClampToImage(PointF p)
    {
        if (Image is null)
        {
            return p;
        }

        // The upper bound is Image.Width or Image.Height, not size minus one, so a point may sit
        // exactly on the far edge of the image.
        return new PointF(MathEx.Clamp(p.X, 0, Image.Width), MathEx.Clamp(p.Y, 0, Image.Height));
    }

    /// <summary>
    /// Scale-bar bounds as a screen rect — transform-based, so it can never drift with rounding.
    /// 8 px margin covers the faces _barFrame stops behind (gap, underline overhang, glow) so live drags invalidate clean.
    /// </summary>
    private Rectangle BarScreenRect(PointF topLeft)
    {
        // Both corners go through ImageToScreen instead of scaling the size, so the rect tracks
        // exactly what was painted under the same viewport transform.
        PointF a = ImageToScreen(topLeft);
        PointF b = ImageToScreen(new PointF(topLeft.X + _barFrame.Width, topLeft.Y + _barFrame.Height));
        return Rectangle.FromLTRB(
            (int)Math.Floor(a.X) - 8, (int)Math.Floor(a.Y) - 8,
            (int)Math.Ceiling(b.X) + 8, (int)Math.Ceiling(b.Y) + 8);
    }

    /// <summary>
    /// _barFrame.Width is 0 until the first paint sets it, so the bar cannot be grabbed before it
    /// has been drawn once.
    /// </summary>
    private bool OverBar(PointF screen) =>
        _barOptions != null && _barFrame.Width > 0 && Image != null &&
        BarScreenRect(_barFrame.Location).Contains((int)screen.X, (int)screen.Y);

    protected override void OnPaint(PaintEventArgs pe)
    {
        // The cached image is drawn before the early return so the background still paints when
        // there is no image.
        DrawCachedImage(pe.Graphics);

        if (Image is null)
        {
            return;
        }

        Graphics g = pe.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The scale bar paints first so calibration lines, measurements and the loupe draw on top
        // of it.
        PaintScaleBar(g);

        if (_calibrating)
        {
            PaintCalibration(g);
        }
        else if (Tool != MeasurementTool.Off || Measurements.Count > 0)
        {
            PaintMeasurements(g);
        }

        // Loupe for the dragged calibration endpoint, a dragged grip, pending clicks, or magnifier mode
        if (_calibrating && _draggingIndex >= 0)
        {
            DrawLoupe(g, _draggingIndex == 0 ? _endPoint1 : _endPoint2);
        }
        else if (_dragMeasurement is not null)
        {
            // Only reached while a grip drag is active; _dragPointIndex is set together with
            // _dragMeasurement on MouseDown and reset with it on MouseUp, so the index is valid
            // here.
            DrawLoupe(g, _dragMeasurement.Points[_dragPointIndex]);
        }
        else if (!_calibrating && _pending.Count > 0)
        {
            DrawLoupe(g, _cursorImage);
        }
        else if (!_calibrating && LoupeAlwaysOn && Tool != MeasurementTool.Off && _cursorInside)
        {
            DrawLoupe(g, _cursorImage);
        }
    }

    /// <summary>Anchors loupe upper-right of the point, flips when near an edge, holds margin from all four client edges.</summary>
    private PointF LoupeCenterFor(PointF anchorScreen)
    {
        float r = LoupeRadius;
        float gap = 26f * UiScale;
        var c = new PointF(anchorScreen.X + r + gap, anchorScreen.Y - r - gap);
        // Flips to the left of the anchor when the default upper-right spot would run past the
        // right edge, and below it when it would run past the top.
        if (c.X + r > ClientSize.Width) c.X = anchorScreen.X - r - gap;
        if (c.Y - r < 0f) c.Y = anchorScreen.Y + r + gap;
        // Math.Max keeps the upper bound at least equal to the lower one, so a client narrower or
        // shorter than the loupe pins it to the minimum margin instead of inverting the clamp
        // range.
        c.X = MathEx.Clamp(c.X, r + 2f, Math.Max(r + 2f, ClientSize.Width - r - 2f));
        c.Y = MathEx.Clamp(c.Y, r + 2f, Math.Max(r + 2f, ClientSize.Height - r - 2f));
        return c;
    }

    /// <summary>Covers the loupe circle plus the magnification caption below it, for scoped repaints.</summary>
    private Rectangle LoupeScreenBounds(PointF imageAnchor)
    {
        // Must match DrawLoupe's geometry: same radius and same LoupeCenterFor anchor. Otherwise a
        // scoped Invalidate leaves trails of the old loupe.
        float r = LoupeRadius + 8f;  // circle r plus label clearance
        PointF c = LoupeCenterFor(ImageToScreen(imageAnchor));
        int captionBottom = (int)(c.Y + r + 34f * UiScale);  // caption y + font + pad, generous upper bound
        return Rectangle.FromLTRB((int)(c.X - r), (int)(c.Y - r), (int)(c.X + r), captionBottom);
    }

    /// <summary>
    /// Draws a magnified circular view of the area around imageAnchor (image space), clipped to a circle near the point.
    /// </summary>
    private void DrawLoupe(Graphics g, PointF imageAnchor)
    {
        // A factor of 1 or less would show no magnification, so the loupe is skipped altogether.
        if (Image is null || LoupeFactor <= 1.0f)
        {
            return;
        }

        Rectangle vp = GetImageViewport();
        if (vp.Width <= 0 || vp.Height <= 0)
        {
            return;
        }

        float displayRatio = (float)vp.Width / Image.Width;
        float radius = LoupeRadius;
        PointF c = LoupeCenterFor(ImageToScreen(imageAnchor));
        // Half-width of the source square in image pixels. Example: radius 90, displayRatio 0.5
        // and LoupeFactor 4 give 45 image pixels each side, so a 90-pixel square fills the
        // 180-pixel circle.
        float srcSide = radius / (displayRatio * LoupeFactor);
        var srcRect = new RectangleF(imageAnchor.X - srcSide, imageAnchor.Y - srcSide, srcSide * 2f, srcSide * 2f);
        var destRect = new RectangleF(c.X - radius, c.Y - radius, radius * 2f, radius * 2f);

        // HUD overlay pattern: clip SetClip(path); FillRectangle; DrawImage; clear so everything below still paints
        using (var clip = new GraphicsPath())
        {
            clip.AddEllipse(destRect);
            // The clip must be set before the fill and the image draw so both stay inside the
            // circle; ResetClip afterwards lets the rings, crosshair and caption draw outside it.
            g.SetClip(clip);

            using (var bgBrush = new SolidBrush(Color.FromArgb(20, 20, 20)))
            {
                g.FillRectangle(bgBrush, destRect);
            }

            // NearestNeighbor keeps each source pixel a sharp block for pixel-level picking;
            // bicubic smooths it. Setting it here also changes the mode for any drawing that
            // follows on this Graphics.
            g.InterpolationMode = LoupePixelGrid ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            g.DrawImage(Image, destRect, srcRect, GraphicsUnit.Pixel);

            g.ResetClip();
        }

        // black base then white: magnification range contains both bright objects and white background
        using (var basePen = new Pen(Color.Black, 4f * UiScale))
        {
            g.DrawEllipse(basePen, destRect);
        }

        using (var linePen = new Pen(Color.White, 2f * UiScale))
        {
            g.DrawEllipse(linePen, destRect);
        }

        // tracking crosshair at the precise point
        using (var crossPen = new Pen(Color.FromArgb(200, 255, 255, 0), 1.3f * UiScale))
        {
            float cr = 10f * UiScale;
            g.DrawLine(crossPen, c.X - cr, c.Y, c.X + cr, c.Y);
            g.DrawLine(crossPen, c.X, c.Y - cr, c.X, c.Y + cr);
        }

        using var font = new Font("Microsoft YaHei UI", 8.5f);
        string factorText = $"{LoupeFactor:0.#}X";
        SizeF factorSize = g.MeasureString(factorText, font);
        // The caption sits 2 px under the circle. LoupeScreenBounds reserves 34*UiScale below the
        // ring for it.
        var factorBg = new RectangleF(c.X - factorSize.Width / 2f - 4, c.Y + radius + 2,
                                      factorSize.Width + 8, factorSize.Height);
        using (var bgBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
        {
            g.FillRectangle(bgBrush, factorBg);
        }

        using var textBrush = new SolidBrush(Color.White);
        g.DrawString(factorText, font, textBrush, factorBg.X + 4, factorBg.Y);
    }

    private void PaintScaleBar(Graphics g)
    {
        if (Image is null || _barOptions is not { } opts)
        {
            return;
        }
        try
        {
            Rectangle vp = GetImageViewport();
            if (vp.Width <= 0 || vp.Height <= 0)
            {
                return;
            }
            // while dragging, draw the bar at the dragged position; the committed position is reported on MouseUp
            ScaleBarOptions toDraw = opts;
            if (_draggingBar)
            {
                // The bar is drawn from a clone so that dragging never changes the host's options
                // object. The new position only reaches the host through ScaleBarMoved.
                toDraw = opts.Clone();
                toDraw.CustomPosition = new PointF(
                    _barDragOrigin.X + _barDragOffset.Width,
                    _barDragOrigin.Y + _barDragOffset.Height);
            }

            var state = g.Save();
            g.TranslateTransform(vp.X, vp.Y);
            // The renderer works in image pixels, so the transform maps the full image rectangle
            // onto the viewport. The returned extent is therefore in image space.
            g.ScaleTransform(
                (float)vp.Width / Image.Width,
                (float)vp.Height / Image.Height);
            ScaleBarInfo info;
            try { info = ScaleBarRenderer.DrawScaleBar(g, new RectangleF(0f, 0f, Image.Width, Image.Height), toDraw, 96f); }
            // The transform is restored before the overlays draw, also when the renderer fails, so
            // they keep working in screen coordinates.
            finally { g.Restore(state); }

            // remember the drawn extent for hit-testing and dragging
            _barFrame = info.WindowExtent;
        }
        catch
        {
            // never crash the preview on renderer failure; no bar is drawn, so none can be grabbed
            _barFrame = RectangleF.Empty;
        }
    }

    private Bitmap? _scaledCache;
    private Image? _cacheSource;
    private Size _cacheViewport;

    /// <summary>
    /// Draws the image from a copy pre-scaled to the viewport, rebuilt when the image or viewport size changes.
    /// </summary>
    private void DrawCachedImage(Graphics g)
    {
        if (Image is null)
        {
            return;
        }

        Rectangle vp = GetImageViewport();
        if (vp.Width <= 0 || vp.Height <= 0)
        {
            return;
        }

        // Rebuilds when the Image reference or the viewport size changes. Changing pixels in place
        // on the same Image object does not trigger a rebuild.
        if (_scaledCache is null || !ReferenceEquals(_cacheSource, Image) || _cacheViewport != vp.Size)
        {
            RebuildScaledCache(vp);
        }

        // The cache already matches the viewport size, so the draw is 1:1 and nearest neighbour
        // avoids any extra resampling.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.DrawImage(_scaledCache!, vp.X, vp.Y);
    }

    private void RebuildScaledCache(Rectangle vp)
    {
        var old = _scaledCache;
        var bmp = new Bitmap(vp.Width, vp.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(Image!, new Rectangle(Point.Empty, vp.Size));
        }
        _scaledCache = bmp;
        _cacheSource = Image;
        _cacheViewport = vp.Size;
        // The old bitmap is disposed only after the new one is in place, so _scaledCache never
        // points at a disposed bitmap.
        old?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _scaledCache?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void PaintCalibration(Graphics g)
    {
        PointF p1 = ImageToScreen(_endPoint1);
        PointF p2 = ImageToScreen(_endPoint2);

        DrawHintBanner(g, "拖拽两端圆点对齐待测物体的首尾,然后在下方输入实际长度");

        // Black base under the yellow so the line stays legible on bright backgrounds
        using (var basePen = new Pen(Color.Black, 3f) { Alignment = PenAlignment.Center })
        {
            g.DrawLine(basePen, p1, p2);
        }
        using (var pen = new Pen(Color.Yellow, 1.5f))
        {
            g.DrawLine(pen, p1, p2);
        }

        // Draw filled circles at each endpoint so they look like draggable handles
        DrawHandle(g, p1, _draggingIndex == 0);
        DrawHandle(g, p2, _draggingIndex == 1);

        // Live pixel distance, next to the midpoint (nudged above the line)
        string text = $"像素距离: {PixelDistance:0.#} px";
        using var textFont = new Font("Microsoft YaHei UI", 9f);
        PointF mid = new PointF((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f);
        SizeF textSize = g.MeasureString(text, textFont);
        var textBg = new RectangleF(mid.X + 10f, mid.Y - textSize.Height - 4f, textSize.Width + 10f, textSize.Height + 4f);
        using (var bgBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
        {
            g.FillRectangle(bgBrush, textBg);
        }

        using var textBrush = new SolidBrush(Color.LightYellow);
        g.DrawString(text, textFont, textBrush, textBg.X + 5f, textBg.Y + 2f);
    }

    private void PaintMeasurements(Graphics g)
    {
        foreach (Measurement m in Measurements)
        {
            // An unset or null formatter draws an empty label rather than skipping the shape.
            string? label = MeasurementLabel?.Invoke(m);
            MeasurementPainter.Draw(g, m, ImageToScreen, 1f, label ?? "", MeasurementFontPx, LabelColor);
            for (int i = 0; i < m.Points.Count; i++)
            {
                // Only the grip under an active drag is highlighted, matched by reference and by
                // point index.
                bool active = ReferenceEquals(m, _dragMeasurement) && i == _dragPointIndex;
                DrawHandle(g, ImageToScreen(m.Points[i]), active);
            }
        }

        // In-progress shape: rubber-band from last vertex to cursor
        PaintPending(g);

        // Hint banner across the top while a measurement tool is active
        if (Tool != MeasurementTool.Off)
        {
            string hint = Tool switch
            {
                MeasurementTool.Distance => "长度测量:点击起点,再点击终点",
                MeasurementTool.Angle => "角度测量:依次点击 一边上的点 → 顶点 → 另一边上的点",
                MeasurementTool.Polygon => "多边形面积:点击添加顶点,双击或点击起点闭合;Esc 取消",
                MeasurementTool.Circle => "圆形面积:先点击圆心,再点击圆周上一点",
                _ => ""
            };
            DrawHintBanner(g, hint + " (拖动圆点可调整,右键点圆点删除)");
        }
    }

    private void PaintPending(Graphics g)
    {
        if (_pending.Count == 0)
        {
            return;
        }

        PointF cursor = ImageToScreen(_cursorImage);
        PointF[] pts = _pending.Select(ImageToScreen).ToArray();

        switch (Tool)
        {
            case MeasurementTool.Distance:
                // first point accepted: dash a rubber-band line to the cursor
                if (pts.Length >= 1)
                {
                    MeasurementPainter.DrawDashedLine(g, pts[0], cursor);
                    // length readout so the user sees the value before clicking the end point
                    PointF mid = new((pts[0].X + cursor.X) / 2.0f, (pts[0].Y + cursor.Y) / 2.0f);
                    double live = Math.Sqrt((pts[0].X - cursor.X) * (pts[0].X - cursor.X) + (pts[0].Y - cursor.Y) * (pts[0].Y - cursor.Y));
                    MeasurementPainter.DrawLabel(g, $"{live:0.#} px", new PointF(mid.X, mid.Y - 12), MeasurementFontPx, LabelColor);
                }
                break;
            case MeasurementTool.Angle:
                // one arm accepted: dash the rubber band to cursor as the second arm
                if (pts.Length >= 1)
                {
                    // The dashed line starts from the last point, so after the vertex is placed it
                    // becomes the second arm and the first arm is drawn solid.
                    MeasurementPainter.DrawDashedLine(g, pts[pts.Length - 1], cursor);
                }
                if (pts.Length >= 2)
                {
                    MeasurementPainter.DrawOutlinedLine(g, pts[0], pts[1], 1f);
                }
                break;
            case MeasurementTool.Polygon:
                // accepted vertices
                for (int i = 1; i < pts.Length; i++)
                {
                    MeasurementPainter.DrawOutlinedLine(g, pts[i - 1], pts[i], 1f);
                }
                // rubber-band to cursor, closing back to the first vertex when 3+ placed (immediate closing visual)
                MeasurementPainter.DrawDashedLine(g, pts[pts.Length - 1], cursor);
                if (pts.Length >= 3)
                {
                    MeasurementPainter.DrawDashedLine(g, cursor, pts[0]);
                }
                break;
            case MeasurementTool.Circle:
                // center accepted: rubber-band to the cursor as a radius line, plus a live circle outline
                if (pts.Length == 1)
                {
                    MeasurementPainter.DrawDashedLine(g, pts[0], cursor);
                    float r = Dist(pts[0], cursor);
                    if (r > 0f)
                    {
                        using var pen = new Pen(Color.Cyan, 1.5f) { DashStyle = DashStyle.Dash };
                        g.DrawEllipse(pen,
                            pts[0].X - r, pts[0].Y - r, r * 2f, r * 2f);
                    }
                }
                break;
        }

        // mark the accepted points
        foreach (PointF p in pts)
        {
            DrawHandle(g, p, false);
        }
    }

    private static void DrawHintBanner(Graphics g, string hint)
    {
        using var font = new Font("Microsoft YaHei UI", 10, FontStyle.Regular);
        SizeF size = g.MeasureString(hint, font);
        var bg = new RectangleF(8, 6, size.Width + 16, size.Height + 8);
        using (var bgBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
        {
            g.FillRectangle(bgBrush, bg);
        }

        using var brush = new SolidBrush(Color.White);
        g.DrawString(hint, font, brush, 16, 10);
    }

    private void DrawHandle(Graphics g, PointF center, bool highlighted)
    {
        float r = HandleR;
        if (highlighted)
        {
            r += 2;
        }
        var rect = new RectangleF(center.X - r, center.Y - r, r * 2, r * 2);
        using var pen = new Pen(Color.Black, 1.5f);
        using var brush = new SolidBrush(highlighted ? Color.Orange : Color.White);
        g.FillEllipse(brush, rect);
        g.DrawEllipse(pen, rect);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (_calibrating)
        {
            var p = new PointF(e.X, e.Y);
            float d1 = Dist(p, ImageToScreen(_endPoint1));
            float d2 = Dist(p, ImageToScreen(_endPoint2));
            // When both handles are in reach, the nearer one wins, and endpoint 1 wins a tie. This
            // lets coincident handles still be grabbed.
            if (d1 <= GrabDistance && d1 <= d2)
            {
                _draggingIndex = 0;
            }
            else if (d2 <= GrabDistance)
            {
                _draggingIndex = 1;
            }
            else
            {
                _draggingIndex = -1;
            }
        }
        else if (Image is not null && (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right))
        {
            // take focus so Esc reaches OnKeyDown
            Focus();
            var screen = new PointF(e.X, e.Y);
            if (e.Button == MouseButtons.Right)
            {
                // right-click on a grip removes its measurement; anywhere else cancels the in-progress shape
                if (FindPointAt(screen, out int mi, out _))
                {
                    // Removal happens in any tool and leaves _pending alone. It runs only when the
                    // calibration branch was not taken.
                    Measurements.RemoveAt(mi);
                    MeasurementsChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _pending.Clear();
                }
            }
            else if (e.Clicks == 1)
            {
                // left-press on an existing grip: drag to move (MouseUp commits). Must be checked before
                // new-point placement so pressing a grip is a drag-start, not a phantom new point.
                if (FindPointAt(screen, out int mi, out int pi))
                {
                    _dragMeasurement = Measurements[mi];
                    _dragPointIndex = pi;
                }
                else if (Tool != MeasurementTool.Off)
                {
                    AddPendingPoint(screen);
                }
                else if (OverBar(screen))
                {
                    _draggingBar = true;
                    // The press point is clamped the same way as the move points, so the offset is
                    // measured between two clamped positions.
                    _barDragStartImage = ClampToImage(ScreenToImage(screen));
                    _barDragOrigin = _barFrame.Location;
                    _barDragOffset = SizeF.Empty;
                    this.Cursor = Cursors.SizeAll;
                }
            }
        }
        Invalidate();
        base.OnMouseDown(e);
    }

    // Screen rect covering both calibration endpoints, for scoped repaint while dragging (no full-canvas flash)
    private Rectangle LineOverlayBounds(PointF imageA, PointF imageB)
    {
        PointF pa = ImageToScreen(imageA);
        PointF pb = ImageToScreen(imageB);
        // The margins are uneven: extra room above and to the right covers the distance label
        // drawn up and right of the midpoint.
        var r = Rectangle.FromLTRB(
            (int)Math.Floor(Math.Min(pa.X, pb.X)) - 24,
            (int)Math.Floor(Math.Min(pa.Y, pb.Y)) - 64,
            (int)Math.Ceiling(Math.Max(pa.X, pb.X)) + 240,
            (int)Math.Ceiling(Math.Max(pa.Y, pb.Y)) + 24);
        r.Intersect(ClientRectangle);
        return r;
    }

    private Rectangle MeasurementOverlayBounds(Measurement m)
    {
        var ps = m.Points.Select(ImageToScreen).ToList();
        if (ps.Count == 0) return Rectangle.Empty;
        float minX = ps.Min(p => p.X), minY = ps.Min(p => p.Y);
        float maxX = ps.Max(p => p.X), maxY = ps.Max(p => p.Y);
        if (m.Kind == MeasurementKind.Circle && ps.Count == 2)
        {
            float r = Dist(ps[0], ps[1]);
            minX = Math.Min(minX, ps[0].X - r); maxX = Math.Max(maxX, ps[0].X + r);
            minY = Math.Min(minY, ps[0].Y - r); maxY = Math.Max(maxY, ps[0].Y + r);
        }
        int pad = (int)(160f * UiScale);  // room for the result label around the shape
        var rect = Rectangle.FromLTRB(
            (int)Math.Floor(minX) - pad, (int)Math.Floor(minY) - pad,
            (int)Math.Ceiling(maxX) + pad, (int)Math.Ceiling(maxY) + pad);
        rect.Intersect(ClientRectangle);
        return rect;
    }

    private Rectangle PendingOverlayBounds(PointF cursorImage)
    {
        var ps = _pending.Select(ImageToScreen).ToList();
        if (ps.Count == 0) return Rectangle.Empty;
        // The cursor is included so the rubber band to it is repainted too.
        var all = ps.Append(ImageToScreen(cursorImage)).ToList();
        if (Tool == MeasurementTool.Circle && ps.Count == 1)
        {
            float r0 = Dist(ps[0], all[all.Count - 1]);
            all.Add(new PointF(ps[0].X - r0, ps[0].Y - r0));
            all.Add(new PointF(ps[0].X + r0, ps[0].Y + r0));
        }
        if (Tool == MeasurementTool.Distance && ps.Count >= 1)
        {
            var a0 = ps[0]; var cp = all[all.Count - 1];
            // Covers the live length readout drawn above the midpoint.
            all.Add(new PointF((a0.X + cp.X) / 2f, (a0.Y + cp.Y) / 2f - 40f));  // length-readout label
        }
        var rect = Rectangle.FromLTRB(
            (int)Math.Floor(all.Min(p => p.X)) - 64, (int)Math.Floor(all.Min(p => p.Y)) - 64,
            (int)Math.Ceiling(all.Max(p => p.X)) + 64, (int)Math.Ceiling(all.Max(p => p.Y)) + 64);
        rect.Intersect(ClientRectangle);
        return rect;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var screen = new PointF(e.X, e.Y);
        if (_calibrating && _draggingIndex >= 0)
        {
            // Dragging an endpoint: clamp to the loaded image so saved points are always in bounds
            PointF oa = _endPoint1, ob = _endPoint2;
            // The old dragged point is captured before the update so its loupe area can be
            // invalidated too.
            PointF oldDrag = _draggingIndex == 0 ? _endPoint1 : _endPoint2;
            PointF img = ClampToImage(ScreenToImage(screen));
            // Each point is clamped here, so a stored endpoint never lies outside the image.
            if (_draggingIndex == 0) _endPoint1 = img; else _endPoint2 = img;
            // scoped repaint: old + new bbox only, not a full-canvas flash
            Invalidate(LineOverlayBounds(oa, ob));
            Invalidate(LineOverlayBounds(_endPoint1, _endPoint2));
            // loupe bboxes taller than line envelope; invalidate dragged point loupe (old + new)
            Invalidate(LoupeScreenBounds(oldDrag));
            Invalidate(LoupeScreenBounds(_draggingIndex == 0 ? _endPoint1 : _endPoint2));
            OnLineChanged();
        }
        else if (_dragMeasurement != null)
        {
            // Re-anchor a shape by its grip; MouseUp commits the numbers back into the box
            var oldEnv = MeasurementOverlayBounds(_dragMeasurement);
            PointF oldGrip = _dragMeasurement.Points[_dragPointIndex];
            _dragMeasurement.Points[_dragPointIndex] = ClampToImage(ScreenToImage(screen));
            Invalidate(oldEnv);
            Invalidate(MeasurementOverlayBounds(_dragMeasurement));
            Invalidate(LoupeScreenBounds(oldGrip));
            Invalidate(LoupeScreenBounds(_dragMeasurement.Points[_dragPointIndex]));
        }
        else if (_draggingBar)
        {
            // move by the image-space delta from the press point; the position is clamped to the image at MouseUp
            PointF cur = ClampToImage(ScreenToImage(screen));
            var oldEnv = BarScreenRect(_barFrame.Location);
            _barDragOffset = new SizeF(
                cur.X - _barDragStartImage.X,
                cur.Y - _barDragStartImage.Y);
            PointF newPos = new PointF(
                _barDragOrigin.X + _barDragOffset.Width,
                _barDragOrigin.Y + _barDragOffset.Height);
            Invalidate(oldEnv);
            Invalidate(BarScreenRect(newPos));
        }
        else if (!_calibrating && Tool != MeasurementTool.Off && Image != null)
        {
            // track cursor; repaint only where the pending preview moved (skip if pending empty)
            PointF oldImg = _cursorImage;
            bool wasInside = _cursorInside;
            _cursorInside = true;
            _cursorImage = ClampToImage(ScreenToImage(screen));
            bool needsLoupe = LoupeAlwaysOn || _pending.Count > 0;
            if (_pending.Count > 0)
            {
                Invalidate(PendingOverlayBounds(oldImg));
                Invalidate(PendingOverlayBounds(_cursorImage));
            }
            if (needsLoupe)
            {
                // The first move after entering repaints everything, so no stale loupe from an
                // earlier position survives.
                if (!wasInside) Invalidate();   // full repaint when the cursor enters
                Invalidate(LoupeScreenBounds(oldImg));
                Invalidate(LoupeScreenBounds(_cursorImage));
            }
        }
        else if (!_calibrating && Tool == MeasurementTool.Off)
        {
            // idle: hover-switch cursor so the bar can be grabbed
            this.Cursor = OverBar(screen) ? Cursors.SizeAll : Cursors.Default;
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_draggingBar)
        {
            _draggingBar = false;
            if (Image is not null)
            {
                // Clamps so the whole bar stays inside the image. When the bar is larger than the
                // image, the maximum becomes 0 and the bar pins to the top-left corner.
                float maxX = Math.Max(0f, Image.Width - _barFrame.Width);
                float maxY = Math.Max(0f, Image.Height - _barFrame.Height);
                var newPos = new PointF(
                    MathEx.Clamp(_barDragOrigin.X + _barDragOffset.Width, 0f, maxX),
                    MathEx.Clamp(_barDragOrigin.Y + _barDragOffset.Height, 0f, maxY));
                this.Cursor = Cursors.Default;
                // Only this event reports the new position. The host must update BarOptions itself
                // for the move to stick.
                ScaleBarMoved?.Invoke(this, newPos);
            }
        }
        if (_dragMeasurement != null)
        {
            _dragMeasurement = null;
            _dragPointIndex = -1;
            MeasurementsChanged?.Invoke(this, EventArgs.Empty);  // rebuild list with new coords/result
        }
        // Reset on every mouse-up, including when no calibration drag was active.
        _draggingIndex = -1;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        bool wasLoupe = !_calibrating && LoupeAlwaysOn && Tool != MeasurementTool.Off;
        _cursorInside = false;
        if (wasLoupe) Invalidate();  // clear loupe when cursor leaves
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // end polygon: double-click closes the ring
        if (!_calibrating && Tool == MeasurementTool.Polygon && e.Button == MouseButtons.Left && _pending.Count >= 3)
        {
            FinalizePending();
            Invalidate();
        }
        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape cancels an in-progress shape without leaving measure mode
        if (e.KeyCode == Keys.Escape && _pending.Count > 0)
        {
            _pending.Clear();
            Invalidate();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void AddPendingPoint(PointF screen)
    {
        PointF img = ClampToImage(ScreenToImage(screen));
        switch (Tool)
        {
            case MeasurementTool.Distance:
                _pending.Add(img);
                if (_pending.Count == 2) FinalizePending();
                break;
            case MeasurementTool.Angle:
                _pending.Add(img);
                if (_pending.Count == 3) FinalizePending();
                break;
            case MeasurementTool.Circle:
                _pending.Add(img);
                if (_pending.Count == 2) FinalizePending();
                break;
            case MeasurementTool.Polygon:
                // clicking back on the first vertex closes the ring
                if (_pending.Count >= 3 && Dist(screen, ImageToScreen(_pending[0])) <= GrabDistance)
                {
                    FinalizePending();
                }
                else
                {
                    _pending.Add(img);
                }
                break;
        }
    }

    private void FinalizePending()
    {
        if (_pending.Count == 0)
        {
            return;
        }

        // ToolToKind throws for Off. This is reached only through tool-specific paths, since the
        // Tool setter clears _pending whenever the tool changes.
        var m = new Measurement { Kind = ToolToKind(Tool) };
        m.Points.AddRange(_pending);
        _pending.Clear();
        Measurements.Add(m);
        MeasurementsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static MeasurementKind ToolToKind(MeasurementTool tool) => tool switch
    {
        MeasurementTool.Distance => MeasurementKind.Distance,
        MeasurementTool.Angle => MeasurementKind.Angle,
        MeasurementTool.Polygon => MeasurementKind.Polygon,
        MeasurementTool.Circle => MeasurementKind.Circle,
        _ => throw new ArgumentOutOfRangeException(nameof(tool))
    };

    private bool FindPointAt(PointF screen, out int measurementIndex, out int pointIndex)
    {
        measurementIndex = -1;
        pointIndex = -1;
        // Starts at the grab radius, so only grips within reach count. With ties, the earliest
        // grip wins because later ones must be strictly closer.
        float best = GrabDistance;
        for (int mi = 0; mi < Measurements.Count; mi++)
        {
            var pts = Measurements[mi].Points;
            for (int pi = 0; pi < pts.Count; pi++)
            {
                float d = Dist(screen, ImageToScreen(pts[pi]));
                if (d <= best)
                {
                    best = d;
                    measurementIndex = mi;
                    pointIndex = pi;
                }
            }
        }
        return measurementIndex >= 0;
    }

    private static float Dist(PointF a, PointF b)
    {
        return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }
}
