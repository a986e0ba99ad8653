/*
 * Declares the Windows calls the scanner and its tests rely on: opening a handle, listing a
 * directory through ntdll, and reading a file's size on disk. It also has a helper that adds the
 * long-path prefix to a path.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HogSpot {

    static unsafe class Native {
        /// <summary>
        /// Sequential layout matches the native struct: Status holds the NTSTATUS result and
        /// Information is pointer-sized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATUS_BLOCK { public int Status; public IntPtr Information; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// NtQueryDirectoryFile returns its NTSTATUS directly, so it does not set the last error.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryDirectoryFile(SafeFileHandle h, IntPtr ev, IntPtr apc, IntPtr apcContext, out IO_STATUS_BLOCK iosb, byte* buf, uint length, int infoClass, byte single, IntPtr mask, byte restart);
        /// <summary>
        /// The return value holds the low 32 bits and high receives the upper 32.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetCompressedFileSizeW(string name, out uint high);

        // The \\?\ prefix lifts the 260-character limit; a \\server\share path takes \\?\UNC\.
        public static string LongPath(string p) { return p.StartsWith(@"\\") ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p; }
    }
}
