/*
 * Restricts the process's DLL search to the application folder and System32, then loads native
 * libraries by bare file name from either the application's base directory or the system
 * directory. Every load first passes through EnableSecureLoading, and LoadEngine loads the engine
 * library at most once and keeps its handle. All three share one lock; LoadEngine already holds it
 * when the nested call takes it again, which works because C# locks are reentrant.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Cli
{
    internal static class NativeLibraryLoader
    {
        private const uint SearchApplicationDir = 0x00000200; // APPLICATION_DIR
        private const uint SearchDllLoadDir = 0x00000100; // DLL_LOAD_DIR
        private const uint SearchSystem32 = 0x000800; // SYSTEM32
        private static IntPtr engineHandle;
        private static bool secureLoadingEnabled;
        private static readonly object syncRoot = new object();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);

        internal static void EnableSecureLoading()
        {
            lock (syncRoot)
            {
                if (secureLoadingEnabled) return;
                // If the call fails, the flag stays false, so the next caller tries again.
                if (!SetDefaultDllDirectories(SearchApplicationDir | SearchSystem32)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot initialize secure library loading.");
                secureLoadingEnabled = true;
            }
        }

        internal static IntPtr LoadNativeLibrary(string fileName, bool fromSystem = false)
        {
            EnableSecureLoading();
            // Names with slashes, backslashes or a drive colon are rejected, so a library can only
            // come from one of the two folders.
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
                throw new ArgumentException("Library name must be a file name.");
            // For "x.dll" with fromSystem false, the path is the base directory plus x.dll, and
            // DLL_LOAD_DIR lets its dependencies resolve from that same folder. With fromSystem
            // true, only System32 is searched. On failure this returns IntPtr.Zero rather than
            // throwing.
            return LoadLibraryEx(Path.Combine(fromSystem ? Environment.SystemDirectory : AppDomain.CurrentDomain.BaseDirectory, fileName), IntPtr.Zero, SearchSystem32 | (fromSystem ? 0u : SearchDllLoadDir));
        }

        internal static void LoadEngine()
        {
            lock (syncRoot)
            {
                // Later calls return at once, and the handle is kept for the life of the process.
                if (engineHandle != IntPtr.Zero) return;
                engineHandle = LoadNativeLibrary("LANVETIA.Engine.dll", false);
                // On failure the handle stays zero, so a later call retries the load.
                if (engineHandle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot load LANVETIA.Engine.dll and its dependencies. Please extract the complete application folder.");
            }
        }
    }
}
