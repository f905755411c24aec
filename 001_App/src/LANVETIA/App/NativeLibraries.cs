/*
 * Handles native DLL loading. Configure restricts the process's default search to the application
 * and system directories, Load loads a bare file name from one of those, and EnsureEngine loads
 * the engine once and caches its handle. Gate guards the shared state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
namespace LANVETIA.App {
    internal static class NativeLibraries {
        private static readonly object Gate=new object();
        private static bool configured;
        private static IntPtr engine;
        private const uint SystemDirectory=0x00000800,DllDirectory=0x00000100,AppDirectory=0x00000200;
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern bool SetDefaultDllDirectories(uint flags);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        private static extern IntPtr LoadLibraryEx(string path,IntPtr reserved,uint flags);
        /// <summary>
        /// configured is set only after success, so a failed call is retried on the next one.
        /// </summary>
        internal static void Configure(){lock(Gate){if(configured)return;if(!SetDefaultDllDirectories(AppDirectory|SystemDirectory))throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot initialize secure library loading.");configured=true;}}
        /// <summary>
        /// Rejecting separators and colons keeps loads inside the two directories. For app
        /// libraries, DllDirectory lets dependencies resolve from the library's own folder, while
        /// system libraries search only the system directory. It returns zero on failure with the
        /// last error set.
        /// </summary>
        internal static IntPtr Load(string name,bool system=false){Configure();if(string.IsNullOrEmpty(name)||name.IndexOfAny(new[]{'\\','/',':'})>=0)throw new ArgumentException("Library name must be a file name.");return LoadLibraryEx(Path.Combine(system?System.Environment.SystemDirectory:AppDomain.CurrentDomain.BaseDirectory,name),IntPtr.Zero,SystemDirectory|(system?0:DllDirectory));}
        /// <summary>
        /// The handle is cached under the lock; a failure leaves engine at zero, so a later call
        /// tries again.
        /// </summary>
        internal static void EnsureEngine(){lock(Gate){if(engine!=IntPtr.Zero)return;engine=Load("LANVETIA.Engine.dll");if(engine==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot load LANVETIA.Engine.dll and its dependencies. Please extract the complete application folder.");}}}
}
