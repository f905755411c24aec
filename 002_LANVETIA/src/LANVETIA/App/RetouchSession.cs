/*
 * Wraps one native retouch session in a SafeHandle, so the engine's session is freed when the
 * handle is disposed or finalized. The constructor creates the session from an image, and every
 * wrapper method then passes the handle to the native library. A stroke runs Begin, then any
 * number of Move calls, then End. Undo steps back one action, and Commit resets the action count.
 * Every native return code goes through Check, which throws on negative values. Patch and Hover
 * turn native pixel buffers into Bitmaps and then free those buffers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace LANVETIA.App {
    // A handle for one native retouch session.
    internal sealed class RetouchSession : SafeHandleZeroOrMinusOneIsInvalid {
        const string Dll = "LANVETIA.Engine.dll";
        /// <summary>
        /// Limits where the engine DLL and its dependencies are looked up: added DLL directories,
        /// System32 and the assembly's own folder.
        /// </summary>
        const DllImportSearchPath Paths = DllImportSearchPath.UseDllDirectoryForDependencies
                                          | DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory;
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_create(NativeImage image, out IntPtr session);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern void lanvetia_retouch_free(IntPtr session);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_source(RetouchSession session, NativeImage image, int dx, int dy);
        /// <summary>
        /// A second binding to the same native entry point, taking a raw pointer, so that a null
        /// image can be passed to clear the source.
        /// </summary>
        [DllImport(Dll, EntryPoint="lanvetia_retouch_source", CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_clear_source(RetouchSession session, IntPtr image, int dx, int dy);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_begin(RetouchSession session, float x, float y, float radius, float feather);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_move(RetouchSession session, float x, float y, [Out] int[] rect);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_end(RetouchSession session, int cancel);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_undo(RetouchSession session, [Out] int[] rect);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_commit(RetouchSession session);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_snapshot(RetouchSession session, out IntPtr image);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_patch(RetouchSession session, int[] rect, out IntPtr bgr);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl), DefaultDllImportSearchPaths(Paths)]
        static extern int lanvetia_retouch_hover(RetouchSession session, float x, float y, float radius,
                                            float feather, [Out] int[] rect, out IntPtr bgr);
        public int Count { get; private set; }                 // actions applied since commit
        public bool Drawing { get; private set; }              // a stroke is in progress

        /// <summary>
        /// Passing true makes this handle own the session, so ReleaseHandle frees it.
        /// </summary>
        public RetouchSession(NativeImage image) : base(true) {
            IntPtr h;
            // Check runs before SetHandle, so a failed create throws with no handle stored and
            // nothing to free.
            Check(lanvetia_retouch_create(image, out h));
            SetHandle(h);
        }
        protected override bool ReleaseHandle() { lanvetia_retouch_free(handle); return true; }

        /// <summary>
        /// A negative code such as -3 throws an IOException carrying the translated message plus "
        /// (-3)". Other codes come back unchanged, so End and Undo can use them as the new action
        /// count.
        /// </summary>
        static int Check(int code) {
            if (code < 0) throw new IOException(Locales.Translate("retouch_error") + " (" + code + ")");
            return code;
        }

        public void SetSource(NativeImage image, Point offset) {
            // A null image takes the clear-source binding, which ignores the offset.
            Check(image == null ? lanvetia_retouch_clear_source(this, IntPtr.Zero, 0, 0)
                                : lanvetia_retouch_source(this, image, offset.X, offset.Y));
        }
        public void Begin(PointF point, float radius, float feather) {
            Check(lanvetia_retouch_begin(this, point.X, point.Y, radius, feather));
            Drawing = true;
        }
        public Rectangle Move(PointF point) {
            var r = new int[4];
            // The native side fills r with x, y, width and height, the order Rect reads them in.
            Check(lanvetia_retouch_move(this, point.X, point.Y, r));
            return Rect(r);
        }
        /// <summary>
        /// Drawing is cleared only after Check succeeds, so it stays true if the native end call
        /// fails.
        /// </summary>
        public void End(bool cancel) { Count = Check(lanvetia_retouch_end(this, cancel ? 1 : 0)); Drawing = false; }
        /// <summary>
        /// The native result becomes the new Count, and r receives the area that the undo changed.
        /// </summary>
        public Rectangle Undo() { var r = new int[4]; Count = Check(lanvetia_retouch_undo(this, r)); return Rect(r); }
        /// <summary>
        /// Count is reset only after the native commit succeeds.
        /// </summary>
        public void Commit() { Check(lanvetia_retouch_commit(this)); Count = 0; }
        public NativeImage Snapshot() { IntPtr p; Check(lanvetia_retouch_snapshot(this, out p)); return new NativeImage(p); }
        static Rectangle Rect(int[] r) { return new Rectangle(r[0], r[1], r[2], r[3]); }
        public Bitmap Patch(Rectangle rect) {
            // An empty or non-positive area returns null without calling the engine.
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0) return null;
            IntPtr buffer;
            Check(lanvetia_retouch_patch(this, new[] { rect.X, rect.Y, rect.Width, rect.Height }, out buffer));
            // The finally block frees the native buffer whether BuildBitmap returns or throws.
            try { return MainWindow.BuildBitmap(buffer, rect.Width, rect.Height); }
            finally { Engine.lanvetia_free_buffer(buffer); }
        }
        // Cursor preview: the patch that stroke would produce.
        public Bitmap Hover(PointF point, float radius, float feather, out Rectangle rect) {
            var r = new int[4];
            IntPtr buffer;
            Check(lanvetia_retouch_hover(this, point.X, point.Y, radius, feather, r, out buffer));
            rect = Rect(r);
            // A null buffer means there is nothing to preview; rect is still set from the native
            // result.
            if (buffer == IntPtr.Zero) return null;
            try { return MainWindow.BuildBitmap(buffer, rect.Width, rect.Height); }
            finally { Engine.lanvetia_free_buffer(buffer); }
        }
    }
}
