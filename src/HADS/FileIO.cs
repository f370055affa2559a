/*
 * Declares kernel32 CreateFile and CancelIo with SetLastError, so after a failure
 * Marshal.GetLastWin32Error gives the code to compare against the two error constants here.
 * CreateFile returns a SafeFileHandle, which closes the handle when disposed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HADS
{
    /// <summary>
    /// The kernel32 file calls WinUsbDevice opens and cancels its device with.
    /// </summary>
    internal static class FileIO
    {
        internal const int ERROR_FILE_NOT_FOUND = 2;
        internal const int ERROR_IO_PENDING = 997;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            FileAccess dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CancelIo(SafeHandle hFile);
    }
}
