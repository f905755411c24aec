/*
 * Holds a button extension that paints a toggled look, a small control that draws one of two icons
 * on a 24-unit grid, and a safe-handle wrapper for engine images. NativeImage's factory methods
 * pass the engine status and output pointer through Check. Check wraps a success in a new owned
 * handle and throws IOException otherwise. Releasing the handle frees the engine image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace LANVETIA.App
{
    internal static class ButtonRoiExtension
    {
        public static void Checked_Appearance(this System.Windows.Forms.Button b,
                                              bool on)
        {
            // A toggled-on button gets a fixed blue, and an off one gets the theme background.
            b.BackColor = on ? System.Drawing.Color.FromArgb(0,120,215) : DarkTheme.ButtonBg;
            b.ForeColor = System.Drawing.Color.White;
        }
    }

    internal sealed class RetouchIcon : System.Windows.Forms.Control
    {
        private readonly bool _feather;
        public RetouchIcon(bool feather)
        {
            _feather=feather;
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,true);
        }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g=e.Graphics;
            g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // s is the side of the largest square inside the control, minus a 6-pixel margin. A
            // 30x40 control gives s=24, scale 1 and offset (3,8).
            float s=Math.Min(Width,Height)-6;
            // Below 4 pixels nothing is drawn.
            if(s<4)return;
            // Saving and restoring keeps the translate and scale from reaching later painting on
            // the same Graphics.
            var st=g.Save();
            g.TranslateTransform((Width-s)/2f,(Height-s)/2f);
            g.ScaleTransform(s/24f,s/24f);
            using(var p=new System.Drawing.Pen(ForeColor,1.5f))
            {
                if(_feather)
                {
                    g.DrawBezier(p,3,21,5,2,21,0,21,3);
                    g.DrawBezier(p,21,3,24,16,10,20,5,19);
                    g.DrawLine(p,2,23,18,6);
                    // Three short strokes, from (7,17)-(13,17) up to (15,9)-(19,9).
                    for(int i=0;i<3;i++) g.DrawLine(p,7+i*4,17-i*4,13+i*3,17-i*4);
                }
                else
                {
                    g.DrawEllipse(p,2,2,20,20);
                    g.DrawLine(p,12,12,21,12);
                    using(var b=new System.Drawing.SolidBrush(ForeColor))g.FillEllipse(b,10,10,4,4);
                }
            }
            g.Restore(st);
        }
    }

    internal sealed class NativeImage : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// ownsHandle true makes ReleaseHandle run on dispose or finalization.
        /// </summary>
        internal NativeImage(IntPtr image) : base(true) { SetHandle(image); }
        protected override bool ReleaseHandle() { Engine.lanvetia_image_free(handle); return true; }
        private static NativeImage Check(int code, IntPtr image)
        {
            // Either a non-Ok status or a null image throws, and the status code is added to the
            // message.
            if (code != Engine.Ok || image == IntPtr.Zero)
                throw new IOException(Locales.Translate("image_operation_failed") + " (" + code + ")");
            return new NativeImage(image);
        }

        public static NativeImage FromJob(IntPtr job)
        {
            IntPtr image; return Check(Engine.lanvetia_job_acquire_image(job, out image), image);
        }
        public static NativeImage Open(string path)
        {
            IntPtr image; return Check(Engine.lanvetia_image_open(Engine.Utf8(path), out image), image);
        }
        /// <summary>
        /// Returns a separate NativeImage that must be disposed on its own.
        /// </summary>
        public NativeImage Retain()
        {
            IntPtr image; return Check(Engine.lanvetia_image_retain(this, out image), image);
        }
        public NativeImage Transform(double[] inverse, Size size)
        {
            // The six values are passed to the engine as they are, and size gives the output width
            // and height.
            if (inverse == null || inverse.Length != 6)
                throw new ArgumentException("Affine transform must have six values.");
            IntPtr image;
            return Check(Engine.lanvetia_image_transform(this, inverse, size.Width, size.Height, out image), image);
        }
        public Bitmap Preview()
        {
            IntPtr ptr; int width,height;
            int r=Engine.lanvetia_image_preview(this,out ptr,out width,out height);
            if(r!=Engine.Ok) throw new IOException(Locales.Translate("image_operation_failed") + " (" + r + ")");
            // The finally block frees the engine buffer even if BuildBitmap throws, so the
            // returned Bitmap must not keep referring to ptr.
            try { return MainWindow.BuildBitmap(ptr,width,height); }
            finally { Engine.lanvetia_free_buffer(ptr); }
        }
        public void Save(string path)
        {
            // The path goes to the engine through Engine.Utf8.
            int r = Engine.lanvetia_image_save(this, Engine.Utf8(path));
            if (r != Engine.Ok) throw new IOException(Locales.Translate("image_operation_failed") + " (" + r + ")");
        }
    }
}
