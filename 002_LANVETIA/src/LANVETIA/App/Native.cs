/*
 * Wraps two Win32 queries: the DPI of a window, with a fallback to the standard 96, and the
 * machine's total and available physical memory.
 */
using System;
using System.Runtime.InteropServices;

namespace LANVETIA.App
{
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        public static int WindowDpi(IntPtr hwnd)
        {
            if (hwnd != IntPtr.Zero)
            {
                uint dpi = GetDpiForWindow(hwnd);
                // GetDpiForWindow gives 0 for an invalid window, so that value and anything under
                // 96 fall back to 96.
                if (dpi >= 96)
                {
                    return (int)dpi;
                }
            }
            return 96;
        }

        public static bool MemoryStatus(out ulong totalPhys, out ulong availPhys)
        {
            // GlobalMemoryStatusEx requires dwLength to hold the struct's size before the call.
            MEMORYSTATUSEX status = new MEMORYSTATUSEX
            {
                dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX))
            };
            if (GlobalMemoryStatusEx(ref status))
            {
                totalPhys = status.ullTotalPhys;
                availPhys = status.ullAvailPhys;
                return true;
            }
            // On failure both outputs are zero and the result is false, so callers must check the
            // return value.
            totalPhys = 0;
            availPhys = 0;
            return false;
        }
    }
}
