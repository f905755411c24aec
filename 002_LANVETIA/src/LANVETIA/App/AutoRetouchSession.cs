/*
 * Wraps a native auto-retouch session from the engine DLL in a SafeHandle, so the native object is
 * freed at most once, when the wrapper is disposed or finalized. The constructor creates the
 * session from a target image and sets GPU or CPU processing. Add feeds further source images, and
 * Detect runs detection and copies the resulting regions into managed structs. Hit maps a point to
 * a region value, and Render or RenderReview return a new image. Every call except Hit and the
 * release goes through Check, which turns negative return codes into IOException.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace LANVETIA.App
{
    /// <summary>
    /// lanvetia_auto_regions fills these structs as raw memory, so the seven int fields must keep
    /// this order and type. ToString shows the id, the size and the native Area: Id 3, 40 by 20,
    /// Area 650 gives "#3   40 × 20   (650 px)".
    /// </summary>
    struct AutoRetouchRegion { public int Id, X, Y, Width, Height, Area, Source;
        public override string ToString() { return "#"+Id+"   "+Width+" × "+Height+"   ("+Area+" px)"; }
    }
    sealed class AutoRetouchSession : SafeHandleZeroOrMinusOneIsInvalid
    {
        const string Dll = "LANVETIA.Engine.dll";
        /// <summary>
        /// The search paths let the engine DLL load from the assembly folder or System32, and its
        /// own directory is used when its dependencies are resolved.
        /// </summary>
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_create(NativeImage image, out IntPtr session);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern void lanvetia_auto_free(IntPtr session);
        /// <summary>
        /// Passing the SafeHandle itself makes the marshaller keep the handle alive for the whole
        /// native call.
        /// </summary>
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_set_gpu(AutoRetouchSession session, int enabled);
        /// <summary>
        /// Fills the caller's buffer, up to the given capacity, with the GPU name that Backend
        /// decodes as UTF-8 up to the first zero byte; the return code selects the description.
        /// </summary>
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_gpu_status(AutoRetouchSession session, [Out] byte[] name, int capacity);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_add(AutoRetouchSession session, NativeImage image, int id, [Out] double[] inverse);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_detect(AutoRetouchSession session, float threshold, int minimumArea);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_regions(AutoRetouchSession session, [Out] AutoRetouchRegion[] regions, int capacity);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_hit(AutoRetouchSession session,int x,int y);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_render(AutoRetouchSession session, int[] selected,int count,int repair,int marks,out IntPtr image);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory)]
        static extern int lanvetia_auto_review_render(AutoRetouchSession session, int[] states,int count,int repair,int marks,int active,out IntPtr image);
        /// <summary>
        /// If creation fails, Check throws before SetHandle, so the handle stays invalid and
        /// nothing is freed. If setting the GPU mode fails, Dispose releases the new session before
        /// the exception is rethrown.
        /// </summary>
        public AutoRetouchSession(NativeImage target, bool useGpu = false) : base(true) { IntPtr h; Check(lanvetia_auto_create(target, out h)); SetHandle(h); try { Check(lanvetia_auto_set_gpu(this, useGpu ? 1 : 0)); } catch { Dispose(); throw; } }
        /// <summary>
        /// Status 1 reports the GPU name from the 512-byte buffer. Codes 2, 3 and 4 say why the CPU
        /// path is used, and any other non-negative code shows plain CPU.
        /// </summary>
        public string Backend { get { byte[] b = new byte[512]; switch (Check(lanvetia_auto_gpu_status(this, b, b.Length))) { case 1: return "GPU · " + System.Text.Encoding.UTF8.GetString(b, 0, Array.IndexOf(b, (byte)0)); case 2: return AutoRetouchWindow.T("CPU · GPU 不可用","CPU · GPU unavailable"); case 3: return AutoRetouchWindow.T("CPU · 显存预算不足","CPU · GPU memory limit"); case 4: return AutoRetouchWindow.T("CPU · GPU 处理失败后接续","CPU · GPU fallback"); default: return "CPU"; } } }
        /// <summary>
        /// Runs only for a valid handle, because the base class treats 0 and -1 as invalid, and it
        /// always reports success.
        /// </summary>
        protected override bool ReleaseHandle() { lanvetia_auto_free(handle); return true; }
        /// <summary>
        /// Non-negative codes pass through as results, such as the region count from detection; a
        /// code of -2 becomes an IOException whose message ends with " (-2)".
        /// </summary>
        static int Check(int code) { if (code < 0) throw new System.IO.IOException(AutoRetouchWindow.T("自动精修处理失败", "Auto retouch failed") + " (" + code + ")"); return code; }
        /// <summary>
        /// The inverse array is marshalled back out, so the native side fills it; the caller
        /// chooses its length.
        /// </summary>
        public int Add(NativeImage source, int id, double[] inverse) { return Check(lanvetia_auto_add(this, source, id, inverse)); }
        /// <summary>
        /// Detection returns the region count first. The array is sized to that count and filled in
        /// a second call, which is skipped when nothing was found, so the result is then an empty
        /// array.
        /// </summary>
        public AutoRetouchRegion[] Detect(float threshold, int minimumArea) { int n = Check(lanvetia_auto_detect(this, threshold, minimumArea)); AutoRetouchRegion[] result = new AutoRetouchRegion[n]; if (n > 0) Check(lanvetia_auto_regions(this, result, n)); return result; }
        /// <summary>
        /// The raw native result is returned without Check, so negative values reach the caller
        /// unchanged.
        /// </summary>
        public int Hit(int x,int y) { return lanvetia_auto_hit(this,x,y); }
        /// <summary>
        /// The selection array is passed with its length, and the flags become 0 or 1. The image
        /// pointer written on success is wrapped in a NativeImage.
        /// </summary>
        public NativeImage Render(int[] selected,bool repair,bool marks) { IntPtr image; Check(lanvetia_auto_render(this,selected,selected.Length,repair?1:0,marks?1:0,out image)); return new NativeImage(image); }
        /// <summary>
        /// Works like Render, but passes a states array and an active index to the review renderer.
        /// </summary>
        public NativeImage RenderReview(int[] states,int active,bool repair,bool marks) { IntPtr image; Check(lanvetia_auto_review_render(this,states,states.Length,repair?1:0,marks?1:0,active,out image)); return new NativeImage(image); }
    }
}
