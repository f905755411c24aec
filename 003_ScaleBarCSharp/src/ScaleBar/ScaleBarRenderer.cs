/*
 * Draws a calibrated scale bar, with an optional caption and label, onto an image. Render copies
 * the source into a new 32-bit bitmap at the given dpi and hands its Graphics to DrawScaleBar.
 * DrawScaleBar picks the bar's pixel length, value and units, either from a fixed value or through
 * ScaleBarCalculator, and builds the caption text. It then measures the scale box (bar plus
 * caption), lays out the label and merges both into one block. Next it anchors that block inside
 * the image with padding and an optional frame, and draws the frame, caption, bar and label in
 * that order. Each layout rectangle is relative to its own block and is shifted by the anchored
 * position only at draw time. Sizes given in points are turned into pixels through dpi / 72.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ScaleBarCSharp.ScaleBar;

public static class ScaleBarRenderer
{
    /// <summary>
    /// Typographic points per inch; dpi divided by this gives pixels per point, e.g. 96 / 72 ≈
    /// 1.333 at the default dpi.
    /// </summary>
    private const float PointsPerInch = 72f;

    /// <summary>
    /// Returns a new bitmap that the caller owns and must dispose; the source is only read from.
    /// </summary>
    public static Bitmap Render(Image source, ScaleBarOptions options, float dpi = 96f)
    {
        var output = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        // The resolution is set to the same dpi that drives the point-to-pixel conversions below,
        // so the saved image reports the scale the text was sized for.
        output.SetResolution(dpi, dpi);

        using var graphics = Graphics.FromImage(output);
        graphics.CompositingMode = CompositingMode.SourceOver;
        // Nearest-neighbour sampling with a half-pixel offset copies source pixels without
        // blending neighbours into each other.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));

        try
        {
            DrawScaleBar(
                graphics,
                new RectangleF(0, 0, source.Width, source.Height),
                options,
                dpi);
        }
        catch
        {
            graphics.Dispose();
            // The partly drawn bitmap is disposed so a failed draw does not leak it, and the bare
            // throw keeps the original exception and stack trace.
            output.Dispose();
            throw;
        }

        return output;
    }

    /// <summary>
    /// Draws into any Graphics within imageRect and returns what was drawn: pixel length, value,
    /// units, caption and frame rectangle.
    /// </summary>
    public static ScaleBarInfo DrawScaleBar(
        Graphics graphics,
        RectangleF imageRect,
        ScaleBarOptions options,
        float dpi)
    {
        // A Dx of zero draws nothing and returns a default ScaleBarInfo.
        if (options.Dx == 0)
            return new ScaleBarInfo();

        var dimension = Dimension.CreateDimension(options.Dimension);
        // Units must belong to the chosen dimension; otherwise the call throws before anything is
        // drawn.
        if (!dimension.IsValidUnits(options.Units))
            throw new ArgumentException($"Invalid unit ({options.Units}) with dimension");

        var vertical = options.Rotation == ScaleBarRotation.Vertical;
        // extentAlong is the image size in the bar's direction; a vertical bar swaps the two, so
        // an 800 x 600 image gives 600 along.
        float extentAlong = imageRect.Width;
        float extentAcross = imageRect.Height;
        if (vertical)
            (extentAlong, extentAcross) = (extentAcross, extentAlong);

        double length, value;
        string units;

        // With a fixed value, the units come from FixedUnits or else options.Units, and only the
        // pixel length is computed from them.
        if (options.FixedValue.HasValue)
        {
            value = options.FixedValue.Value;
            units = options.FixedUnits ?? options.Units;
            length = ScaleBarCalculator.CalculateExactLength(
                value,
                units,
                options.Units,
                options.Dx,
                dimension);
        }
        else
        {
            // Target length is a fraction of the extent along the bar, e.g. 800 px * 0.2 = 160 px;
            // CalculateBestLength returns the length, value and units actually used.
            double targetPx = Math.Abs(extentAlong) * options.LengthFraction;
            (length, value, units) = ScaleBarCalculator.CalculateBestLength(
                options.Dx,
                targetPx,
                options.Units,
                dimension);
        }

        // Bar thickness is a fraction of the extent across the bar: the image height for a
        // horizontal bar, e.g. 600 * 0.01 = 6 px.
        double width = Math.Abs(vertical ? imageRect.Width : imageRect.Height) * options.WidthFraction;
        string unitRepr = dimension.ToLatex(units);

        // A formatter set in options replaces the dimension's own label builder; both get the
        // value and the LaTeX unit text.
        var formatter = options.ScaleFormatter ?? dimension.CreateLabel;
        string scaleText = FormatLabel(value, formatter, unitRepr);

        using var font = CreateFont(options, dpi);
        using var fmt = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        // Under a scaled preview Mono measures the caption a little short; without NoWrap the
        // unit wraps onto a second line that LineLimit then hides.
        fmt.FormatFlags |= StringFormatFlags.NoWrap;
        // Unlike fmt, the label format does not get NoWrap.
        using var labelFmt = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };

        float pxPerPoint = dpi / PointsPerInch;
        // Sep is in points, while Pad and BorderPad are multiples of the font size; e.g. Pad 0.5,
        // FontSize 10, 96 dpi gives 0.5 * 10 * 1.333 ≈ 6.67 px.
        float sepPx = (float)options.Sep * pxPerPoint;
        float padPx = (float)options.Pad * options.FontSize * pxPerPoint;
        float borderPadPx = (float)options.BorderPad * options.FontSize * pxPerPoint;

        // 1) Measure scale-bar rectangle
        var scaleBox = LayoutScaleBox(scaleText, font, fmt, (float)length, (float)width, options.ScaleLoc, vertical, sepPx);

        // 2) Measure label rectangle
        LabelBoxLayout? labelBox = null;
        // A label is laid out only when it has text and a placement other than None.
        if (!string.IsNullOrEmpty(options.Label) && options.LabelLoc != SidePlacement.None)
            labelBox = LayoutLabel(options.Label!, font, labelFmt, options.LabelLoc, scaleBox.Size, sepPx);

        // 3) Merge into one block
        SizeF blockSize;
        PointF relOffset;

        if (labelBox is null)
        {
            // Without a label the block is the scale box itself, so the scale sits at the block
            // origin.
            blockSize = scaleBox.Size;
            relOffset = PointF.Empty;
        }
        else
        {
            (blockSize, relOffset) = MergeScaleAndLabel(scaleBox, labelBox!.Value, options.LabelLoc, sepPx);
        }

        // 4) Position the block
        var anchorRect = AnchorBlock(
            imageRect,
            blockSize,
            options.Location,
            padPx,
            borderPadPx,
            options.FrameOn,
            options.CustomPosition,
            out var frameRect);

        // Top-left of the scale box in image coordinates: the anchored block plus the scale box's
        // offset inside it.
        var scaleOrigin = new PointF(anchorRect.X + relOffset.X, anchorRect.Y + relOffset.Y);

        // 5) Draw frame
        var color = ColorTranslator.FromHtml(NormalizeColor(options.Color));
        var boxBase = ColorTranslator.FromHtml(NormalizeColor(options.BoxColor));
        // BoxAlpha in 0..1 maps to 0..255 and is clamped; the int cast truncates, so 0.5 gives
        // 127. The frame border uses the same alpha.
        int alpha = (int)MathEx.Clamp(options.BoxAlpha * 255, 0, 255);
        var boxColor = Color.FromArgb(alpha, boxBase.R, boxBase.G, boxBase.B);

        // Antialiasing is switched on only after the source copy, so it affects the frame, text
        // and bar but not the copied pixels.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The frame is painted first so the caption, bar and label land on top of it.
        if (options.FrameOn)
        {
            using var boxBrush = new SolidBrush(boxColor);
            graphics.FillRectangle(boxBrush, frameRect);
            using var border = new Pen(Color.FromArgb(alpha, Color.Gray), 1f);
            graphics.DrawRectangle(border, frameRect.X, frameRect.Y, frameRect.Width, frameRect.Height);
        }

        // 6) Draw scale text
        if (options.ScaleLoc != SidePlacement.None && scaleBox.TextRect is { } relTextRect)
        {
            // TextRect is null only when the caption is hidden, which the placement check already
            // covers.
            var absTextRect = new RectangleF(
                scaleOrigin.X + relTextRect.X,
                scaleOrigin.Y + relTextRect.Y,
                relTextRect.Width,
                relTextRect.Height);

            using var textBrush = new SolidBrush(color);
            graphics.DrawString(scaleText, font, textBrush, absTextRect, fmt);
        }

        // 7) Draw bar
        var relBarRect = scaleBox.BarRect;
        // The bar is always drawn, even when the caption is hidden.
        var absBarRect = new RectangleF(
            scaleOrigin.X + relBarRect.X,
            scaleOrigin.Y + relBarRect.Y,
            relBarRect.Width,
            relBarRect.Height);

        using (var barBrush = new SolidBrush(color))
        {
            graphics.FillRectangle(barBrush, absBarRect);
        }

        // 8) Draw external label
        if (labelBox is not null && !string.IsNullOrEmpty(options.Label))
        {
            // The label rect is relative to the merged block.
            var relLabelRect = labelBox.Value.TextRect;
            // LayoutLabel and MergeScaleAndLabel use the same frame: e.g. a 50 px label on the
            // Left with sep 4 sits at x 0 while the scale box starts at x 54.
            var absLabelRect = new RectangleF(
                anchorRect.X + relLabelRect.X,
                anchorRect.Y + relLabelRect.Y,
                relLabelRect.Width,
                relLabelRect.Height);

            using var textBrush = new SolidBrush(color);
            graphics.DrawString(options.Label!, font, textBrush, absLabelRect, labelFmt);
        }

        // WindowExtent is the frame rectangle whether or not the frame was drawn.
        return new ScaleBarInfo
        {
            LengthPx = length,
            Value = value,
            Units = units,
            ScaleText = scaleText,
            WindowExtent = frameRect,
        };
    }

    /// <summary>
    /// Size covers bar and caption together; BarRect and TextRect are relative to the box's
    /// top-left, and TextRect is null when the caption is hidden.
    /// </summary>
    private readonly struct ScaleBoxLayout
    {
        public SizeF Size { get; init; }
        public RectangleF BarRect { get; init; }
        public RectangleF? TextRect { get; init; }
    }

    /// <summary>
    /// TextRect is relative to the merged block; Size is the label's measured size.
    /// </summary>
    private readonly struct LabelBoxLayout
    {
        public SizeF Size { get; init; }
        public RectangleF TextRect { get; init; }
    }

    private static ScaleBoxLayout LayoutScaleBox(
        string scaleText,
        Font font,
        StringFormat fmt,
        float lengthPx,
        float widthPx,
        SidePlacement scaleLoc,
        bool vertical,
        float sepPx)
    {
        // A vertical bar swaps thickness and length, e.g. length 160 and width 6 give a 6 x 160
        // bar.
        float barW = vertical ? widthPx : lengthPx;
        float barH = vertical ? lengthPx : widthPx;

        var barRect = new RectangleF(0, 0, barW, barH);

        // With no caption the box is just the bar.
        if (scaleLoc == SidePlacement.None)
        {
            return new ScaleBoxLayout
            {
                Size = new SizeF(barW, barH),
                BarRect = barRect,
                TextRect = null,
            };
        }

        var textMeasured = MeasureString(scaleText, font, fmt);

        float blockW, blockH;
        RectangleF barRel, textRel;

        // For Top or Bottom, caption and bar are stacked and each is centred on the wider of the
        // two; e.g. a 160 px bar, a 40 x 14 caption and sep 2.67 give a 160 x 22.67 box.
        if (scaleLoc is SidePlacement.Bottom or SidePlacement.Top)
        {
            blockW = Math.Max(barW, textMeasured.Width);
            blockH = textMeasured.Height + sepPx + barH;

            float barX = (blockW - barW) / 2f;
            float textX = (blockW - textMeasured.Width) / 2f;

            // With Top the text is placed first and the bar below it; with Bottom the bar comes
            // first.
            if (scaleLoc == SidePlacement.Top)
            {
                textRel = new RectangleF(textX, 0, textMeasured.Width, textMeasured.Height);
                barRel = new RectangleF(barX, textMeasured.Height + sepPx, barW, barH);
            }
            else
            {
                barRel = new RectangleF(barX, 0, barW, barH);
                textRel = new RectangleF(textX, barH + sepPx, textMeasured.Width, textMeasured.Height);
            }
        }
        else
        {
            // For Left or Right, caption and bar sit side by side, each centred vertically on the
            // taller of the two.
            blockW = textMeasured.Width + sepPx + barW;
            blockH = Math.Max(barH, textMeasured.Height);

            float barY = (blockH - barH) / 2f;
            float textY = (blockH - textMeasured.Height) / 2f;

            // With Left the text is placed at the left edge and the bar after it; with Right the
            // bar comes first.
            if (scaleLoc == SidePlacement.Left)
            {
                textRel = new RectangleF(0, textY, textMeasured.Width, textMeasured.Height);
                barRel = new RectangleF(textMeasured.Width + sepPx, barY, barW, barH);
            }
            else
            {
                barRel = new RectangleF(0, barY, barW, barH);
                textRel = new RectangleF(barW + sepPx, textY, textMeasured.Width, textMeasured.Height);
            }
        }

        return new ScaleBoxLayout
        {
            Size = new SizeF(blockW, blockH),
            BarRect = barRel,
            TextRect = textRel,
        };
    }

    /// <summary>
    /// The label is measured at its natural single-line size and placed, relative to the merged
    /// block, on its side of the scale box and centred along it.
    /// </summary>
    private static LabelBoxLayout LayoutLabel(
        string label,
        Font font,
        StringFormat fmt,
        SidePlacement labelLoc,
        SizeF scaleSize,
        float sepPx)
    {
        // Keep label at natural single-line size (no wrapping at left/right).
        var labelSize = MeasureString(label, font, fmt);

        // The offset across the label's side is clamped at 0, so a label larger than the scale box
        // starts at the box edge instead of a negative offset.
        float labelX = labelLoc switch
        {
            SidePlacement.Left => 0,
            SidePlacement.Right => scaleSize.Width + sepPx,
            _ => Math.Max(0, (scaleSize.Width - labelSize.Width) / 2f),
        };
        float labelY = labelLoc switch
        {
            SidePlacement.Top => 0,
            SidePlacement.Bottom => scaleSize.Height + sepPx,
            _ => Math.Max(0, (scaleSize.Height - labelSize.Height) / 2f),
        };
        var labelRect = new RectangleF(labelX, labelY, labelSize.Width, labelSize.Height);

        return new LabelBoxLayout
        {
            Size = labelSize,
            TextRect = labelRect,
        };
    }

    /// <summary>
    /// Returns the merged block size and where the scale box sits inside it; the label positions
    /// from LayoutLabel assume this same layout.
    /// </summary>
    private static (SizeF size, PointF scaleOffsetInBlock) MergeScaleAndLabel(
        ScaleBoxLayout scaleBox,
        LabelBoxLayout labelBox,
        SidePlacement labelLoc,
        float sepPx)
    {
        float totalW, totalH;
        PointF scaleOffset;

        if (labelLoc is SidePlacement.Top or SidePlacement.Bottom)
        {
            totalW = Math.Max(scaleBox.Size.Width, labelBox.Size.Width);
            totalH = scaleBox.Size.Height + sepPx + labelBox.Size.Height;

            // When the label is wider than the scale box, the scale box is centred; otherwise
            // scaleX is 0.
            float scaleX = (totalW - scaleBox.Size.Width) / 2f;

            if (labelLoc == SidePlacement.Top)
            {
                scaleOffset = new PointF(scaleX, labelBox.Size.Height + sepPx);
            }
            else
            {
                scaleOffset = new PointF(scaleX, 0);
            }
        }
        else
        {
            totalW = scaleBox.Size.Width + sepPx + labelBox.Size.Width;
            totalH = Math.Max(scaleBox.Size.Height, labelBox.Size.Height);

            float scaleY = (totalH - scaleBox.Size.Height) / 2f;

            if (labelLoc == SidePlacement.Left)
            {
                scaleOffset = new PointF(labelBox.Size.Width + sepPx, scaleY);
            }
            else
            {
                scaleOffset = new PointF(0, scaleY);
            }
        }

        return (new SizeF(totalW, totalH), scaleOffset);
    }

    private static RectangleF AnchorBlock(
        RectangleF imageRect,
        SizeF blockSize,
        ScaleBarLocation loc,
        float padPx,
        float borderPadPx,
        bool frameOn,
        PointF? customPosition,
        out RectangleF frameRect)
    {
        // The frame adds BorderPad on every side, and the returned block rectangle is inset by
        // that amount within the frame.
        float frameW = blockSize.Width + 2 * borderPadPx;
        float frameH = blockSize.Height + 2 * borderPadPx;

        // A custom position gives the frame's top-left corner directly and ignores both the
        // location and padPx.
        if (customPosition is PointF custom)
        {
            frameRect = new RectangleF(custom, new SizeF(frameW, frameH));
            return new RectangleF(
                custom.X + borderPadPx,
                custom.Y + borderPadPx,
                blockSize.Width,
                blockSize.Height);
        }

        // Any location the switch does not match leaves the frame at the image origin with no
        // padding.
        float ox = imageRect.X;
        float oy = imageRect.Y;

        switch (loc)
        {
            case ScaleBarLocation.UpperRight:
                // Right-side placements subtract the frame width, e.g. 800 - 170 - 6.67 = 623.33
                // for the frame's left edge.
                ox = imageRect.Right - frameW - padPx;
                oy = imageRect.Top + padPx;
                break;
            case ScaleBarLocation.UpperLeft:
                ox = imageRect.Left + padPx;
                oy = imageRect.Top + padPx;
                break;
            case ScaleBarLocation.LowerLeft:
                ox = imageRect.Left + padPx;
                oy = imageRect.Bottom - frameH - padPx;
                break;
            case ScaleBarLocation.LowerRight:
                ox = imageRect.Right - frameW - padPx;
                oy = imageRect.Bottom - frameH - padPx;
                break;
            case ScaleBarLocation.Right:
                ox = imageRect.Right - frameW - padPx;
                // Centred axes ignore padPx and split the spare space evenly.
                oy = imageRect.Top + (imageRect.Height - frameH) / 2f;
                break;
            case ScaleBarLocation.CenterLeft:
                ox = imageRect.Left + padPx;
                oy = imageRect.Top + (imageRect.Height - frameH) / 2f;
                break;
            case ScaleBarLocation.CenterRight:
                ox = imageRect.Right - frameW - padPx;
                oy = imageRect.Top + (imageRect.Height - frameH) / 2f;
                break;
            case ScaleBarLocation.LowerCenter:
                ox = imageRect.Left + (imageRect.Width - frameW) / 2f;
                oy = imageRect.Bottom - frameH - padPx;
                break;
            case ScaleBarLocation.UpperCenter:
                ox = imageRect.Left + (imageRect.Width - frameW) / 2f;
                oy = imageRect.Top + padPx;
                break;
            case ScaleBarLocation.Center:
                ox = imageRect.Left + (imageRect.Width - frameW) / 2f;
                oy = imageRect.Top + (imageRect.Height - frameH) / 2f;
                break;
        }

        frameRect = new RectangleF(ox, oy, frameW, frameH);
        return new RectangleF(
            ox + borderPadPx,
            oy + borderPadPx,
            blockSize.Width,
            blockSize.Height);
    }

    private static Font CreateFont(ScaleBarOptions options, float dpi)
    {
        // An empty family name uses the system default font; a named family that is not installed
        // makes the FontFamily constructor throw.
        var family = string.IsNullOrEmpty(options.FontFamily)
            ? SystemFonts.DefaultFont.FontFamily
            : new FontFamily(options.FontFamily);

        if (!family.IsStyleAvailable(FontStyle.Regular))
            family = FontFamily.GenericSansSerif;

        // Font size is converted from points to pixels so text scales with dpi, e.g. 12 pt at 96
        // dpi becomes 16 px.
        float sizePx = options.FontSize * dpi / PointsPerInch;
        return new Font(family, sizePx, FontStyle.Regular, GraphicsUnit.Pixel);
    }

    private static SizeF MeasureString(string text, Font font, StringFormat fmt)
    {
        // Measuring uses a throwaway 1x1 bitmap, so the size does not depend on the target
        // Graphics' transform; the int.MaxValue width limit keeps the text from wrapping.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        return g.MeasureString(text, font, int.MaxValue, fmt);
    }

    private static string NormalizeColor(string color)
    {
        // A blank colour falls back to black, and trimming lets ColorTranslator.FromHtml accept
        // values with stray spaces.
        if (string.IsNullOrWhiteSpace(color))
            return "black";
        return color.Trim();
    }

    private static string FormatLabel(double value, Func<double, string, string> formatter, string unitRepr)
        => formatter(value, unitRepr);
}
