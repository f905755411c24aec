using System;
using System.Drawing;

namespace ScaleBarCSharp.Forms;

public enum ImageTurn
{
    RotateLeft90,
    RotateRight90,
    MirrorX,
}

/// <summary>
/// A turn of the image as GDI+ performs it, and where a point in the source image lands after it.
/// </summary>
public static class ImageTransforms
{
    /// <summary>GDI+ rotates clockwise, so a left turn is Rotate270.</summary>
    public static RotateFlipType ToRotateFlipType(ImageTurn t) => t switch
    {
        ImageTurn.RotateLeft90 => RotateFlipType.Rotate270FlipNone,
        ImageTurn.RotateRight90 => RotateFlipType.Rotate90FlipNone,
        ImageTurn.MirrorX => RotateFlipType.RotateNoneFlipX,
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };

    /// <summary>
    /// Maps a point of a srcWidth × srcHeight image (continuous coordinates, so the far edge maps
    /// to the near one) into the turned image.
    /// </summary>
    public static PointF MapPoint(ImageTurn t, PointF p, int srcWidth, int srcHeight) => t switch
    {
        ImageTurn.RotateLeft90 => new PointF(p.Y, srcWidth - p.X),
        ImageTurn.RotateRight90 => new PointF(srcHeight - p.Y, p.X),
        ImageTurn.MirrorX => new PointF(srcWidth - p.X, p.Y),
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };
}
