/*
 * Drives one USB device through WinUSB using overlapped transfers that the caller waits on. The
 * constructor packs a single NativeOverlapped whose completion callback sets m_CompleteEvent.
 * ConnectToUsbDevice opens the device path, initialises WinUSB and binds the file handle to the
 * thread pool, which is what lets that callback run. Send and Receive pin the caller's buffer and
 * start a pipe transfer. If the transfer is still pending, they block in WaitForCompletion until
 * the completion event or an abort handle fires. Dispose releases the WinUSB and file handles and
 * frees the packed overlapped.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

// windows 10 classes
using System.Threading;
using System.IO;

namespace HADS
{
    public class WinUsbDevice : IDisposable
    {
        /// <summary>
        /// Appended as the last segment of the device path built in ConnectToUsbDevice.
        /// </summary>
        const string WIN_USB_GUID = "{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        /// <summary>
        /// Set only after WinUsb_Initialize succeeds; releasing it calls WinUsb_Free through
        /// WinUsbHandle.ReleaseHandle.
        /// </summary>
        private WinUsbHandle m_Handle;

        // begin additions for Windows 10
        private AutoResetEvent m_CompleteEvent;
        /// <summary>
        /// Default overlapped structure, used by every transfer that passes a zero overlap pointer;
        /// it is allocated once in the constructor and freed in Dispose.
        /// </summary>
        protected unsafe NativeOverlapped* m_Overlap;
        private IntPtr m_OverlapPtr;
        /// <summary>
        /// Kept so the handle stays open while WinUSB uses it, and so pending I/O can be cancelled
        /// on it.
        /// </summary>
        private Microsoft.Win32.SafeHandles.SafeFileHandle m_Win32Handle;
        private bool m_Disposed = false;


        #region usb interface declarations

        /// <summary>
        /// These calls set the last Win32 error, which Send and Receive read through
        /// Marshal.GetLastWin32Error to tell ERROR_IO_PENDING apart from real failures.
        /// </summary>
        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_Initialize(
            [In]Microsoft.Win32.SafeHandles.SafeFileHandle DeviceHandle,
            out WinUsbHandle InterfaceHandle);

        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_Free(
            [In] IntPtr InterfaceHandle);

        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_WritePipe(
            [In] WinUsbHandle DeviceHandle,
            [In] byte PipeID,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
            [In] uint BufferLength,
            out uint LengthTransferred,
            [In] IntPtr Overlapped);

        /// <summary>
        /// Pointer overload, used with the address of a buffer already pinned by AutoPin.
        /// </summary>
        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_WritePipe(
           [In] WinUsbHandle DeviceHandle,
           [In] byte PipeID,
           [In] IntPtr Buffer,
           [In] uint BufferLength,
           out uint LengthTransferred,
           [In] IntPtr Overlapped);

        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_ReadPipe(
            [In] WinUsbHandle DeviceHandle,
            [In] byte PipeID,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] Buffer,
            [In] uint BufferLength,
            out uint LengthTransferred,
            [In] IntPtr Overlapped);

        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_ReadPipe(
            [In] WinUsbHandle DeviceHandle,
            [In] byte PipeID,
            [In, Out] IntPtr Buffer,
            [In] uint BufferLength,
            out uint LengthTransferred,
            [In] IntPtr Overlapped);

        /// <summary>
        /// With Wait set to true, this blocks until the transfer has ended and then reports its
        /// byte count.
        /// </summary>
        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_GetOverlappedResult(
            [In] WinUsbHandle DeviceHandle,
            [In] IntPtr Overlap,
            out uint NumBytesTransferred,
            [In] bool Wait);

        [DllImport("WinUSB.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool WinUsb_FlushPipe(
            [In] WinUsbHandle DeviceHandle,
            [In] byte PipeId);
        #endregion usb interface declarations
        // end additions for Windows 10
        


        #region Deferred Disposable pattern

        public unsafe WinUsbDevice()
        {
            // begin additions for Windows 10
            m_CompleteEvent = new AutoResetEvent(false);
            // UnsafePack binds TaskCompletionCallback to the structure and passes no user data;
            // the callback only runs once the handle has been bound to the thread pool.
            m_Overlap = new Overlapped().UnsafePack(TaskCompletionCallback, null);
            m_OverlapPtr = new IntPtr(m_Overlap);
            // end additions for Windows 10
        }

        // begin modifications for Windows 10
        protected unsafe void Dispose(bool disposing)
        {
            // Guards against unpacking and freeing m_Overlap twice when Dispose is called again.
            if (!m_Disposed)
            {
                if (disposing)
                {
                    // Clearing the event makes any later completion callback skip Set.
                    m_CompleteEvent = null;
                    if (m_Handle != null)
                    {
                        m_Handle.Dispose();
                        m_Handle = null;

                        // dispose win32 handle
                        m_Win32Handle.Dispose();
                        m_Win32Handle = null;
                    }
                }
                // The overlapped memory is unmanaged, so it is released whether or not disposing
                // is true.
                Overlapped.Unpack(m_Overlap);
                Overlapped.Free(m_Overlap);
                m_Disposed = true;
            }
        }
        // end modifications for Windows 10

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Connection
        // begin modifications for Windows 10
        public void ConnectToUsbDevice(DeviceString devString)
        {
            StringBuilder path = new StringBuilder();
            path.Append(@"\\?\");
            // The path has the form \\?\Bus#Device#ID#{interface GUID}.
            path.AppendFormat("{0}#{1}#{2}#{3}", devString.Bus, devString.Device, devString.ID, WIN_USB_GUID);

            Microsoft.Win32.SafeHandles.SafeFileHandle handle = null;
            WinUsbHandle winUsbHandle;

            // wait for the OS to clean up and release its handle to the device
            for (int i = 0; i < 25; i++)
            {
                // Opened exclusively and retried up to 25 times, 200 ms apart (about 5 s), but
                // only while the path is not found; success or any other error ends the loop.
                handle = FileIO.CreateFile(path.ToString(), FileAccess.ReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, 0x40000080u, IntPtr.Zero);
                if (handle.IsInvalid && Marshal.GetLastWin32Error() == FileIO.ERROR_FILE_NOT_FOUND)
                {
                    Thread.Sleep(200);

                    continue;
                }
                else
                {
                    break;
                }
            }

            // On failure the method returns without throwing and leaves the existing handles
            // unchanged, so transfers would still use whatever handle was set before.
            if (handle == null || handle.IsInvalid)
                return;

            if (!WinUsb_Initialize(handle, out winUsbHandle))
            {
                handle.Dispose();
                return;
            }

            m_Win32Handle = handle;
            m_Handle = winUsbHandle;

            // Routes overlapped completions on this handle to the thread pool, which invokes
            // TaskCompletionCallback; without it m_CompleteEvent would never be set and waits
            // would only end through an abort handle.
            ThreadPool.BindHandle(handle);
        }
        #endregion

        #region Transfer

        internal bool Send(string TxBuffer, int TxBufferLen, byte writePipe, EventWaitHandle abortHandle = null, IntPtr overlap = new IntPtr(), WaitHandle[] overlapEvents = null)
        {
            // TxBufferLen is passed on unchanged and counts bytes of the ASCII encoding.
            return Send(System.Text.Encoding.ASCII.GetBytes(TxBuffer), TxBufferLen, writePipe, abortHandle, overlap, overlapEvents);
        }

        internal bool Send(object TxBuffer, int TxBufferLen, byte writePipe, EventWaitHandle abortHandle=null,IntPtr overlap = new IntPtr(), WaitHandle[] overlapEvents = null)
        {
            uint lenWritten;
            bool success;
            using (AutoPin pin = new AutoPin(TxBuffer))
            {
                // A zero overlap pointer selects the shared default structure and its completion
                // event.
                if (overlap == (IntPtr)0)
                    overlap = m_OverlapPtr;
                success = WinUsb_WritePipe(m_Handle, writePipe, pin.Ptr, (uint)TxBufferLen, out lenWritten, overlap);
                // An immediate success returns without waiting; any error other than
                // ERROR_IO_PENDING returns false.
                if (!success && Marshal.GetLastWin32Error() == FileIO.ERROR_IO_PENDING)
                {
                    // This call is inside the using block, so the buffer stays pinned until the
                    // transfer has ended.
                    success = WaitForCompletion(out lenWritten, abortHandle, overlap, overlapEvents);
                }
            }
            return success;
        }

        internal bool Receive(out string RxBuffer, int RxBufferLen, out int RxTransferred, byte readPipe, EventWaitHandle abortHandle=null, IntPtr overlap = new IntPtr(), WaitHandle[] overlapEvents = null)
        {
            byte[] RxAsciiString = new byte[RxBufferLen];
            bool rslt = Receive(RxAsciiString, RxBufferLen, out RxTransferred, readPipe, abortHandle, overlap, overlapEvents);
            // Only the RxTransferred bytes actually received are decoded, so the string can be
            // shorter than RxBufferLen.
            RxBuffer = System.Text.Encoding.ASCII.GetString(RxAsciiString, 0, RxTransferred);

            return rslt;
        }

        internal bool Receive(object AutoPinBuffer, int RxBufferLen, out int RxTransferred, byte readPipe, EventWaitHandle abortHandle=null, IntPtr overlap = new IntPtr(), WaitHandle[] overlapEvents = null)
        {
            uint lenRead;
            bool success;

            // this one is where we read from the device, then put it into the receive buffer
            using (AutoPin pin = new AutoPin(AutoPinBuffer))
            {
                if (overlap == (IntPtr)0)
                    overlap = m_OverlapPtr;
                success = WinUsb_ReadPipe(m_Handle, readPipe, pin.Ptr, (uint)RxBufferLen, out lenRead, overlap);
                if (!success && Marshal.GetLastWin32Error() == FileIO.ERROR_IO_PENDING)
                {
                    success = WaitForCompletion(out lenRead, abortHandle, overlap, overlapEvents);
                    if (!success)
                    {
                        // After a failed or aborted wait, the pipe is flushed so leftover data is
                        // not read by the next transfer.
                        WinUsb_FlushPipe(m_Handle, readPipe);
                    }
                }
            }
            // lenRead comes from the immediate read or from WaitForCompletion, which gives 0 after
            // an abort.
            RxTransferred = (int)lenRead;

            return success;
        }

        private bool WaitForCompletion(out uint lenTransferred, EventWaitHandle abortHandle, IntPtr overlap, WaitHandle[] waitHandles = null)
        {
            bool success = false;
            lenTransferred = 0;

            // Caller-supplied handles must follow the same layout: index 0 signals completion and
            // index 1 signals abort, because the switch below relies on those positions.
            if (waitHandles == null)
            {
                if (abortHandle != null)
                {
                    waitHandles = new WaitHandle[2];
                    waitHandles[0] = m_CompleteEvent;
                    waitHandles[1] = abortHandle;
                }
                else
                {
                    waitHandles = new WaitHandle[1];
                    waitHandles[0] = m_CompleteEvent;
                }
            }

            // No timeout is passed, so this blocks until a handle fires; an index of 2 or more
            // from a caller's array falls through and leaves success false.
            switch (WaitHandle.WaitAny(waitHandles))
            {
                case 0:
                    success = WinUsb_GetOverlappedResult(m_Handle, overlap, out lenTransferred, true);
                    break;

                case 1:
                    // aborted: cancel the transfer and wait until it has ended, before its buffer is unpinned
                    CancelIo();
                    WinUsb_GetOverlappedResult(m_Handle, overlap, out lenTransferred, true);
                    lenTransferred = 0;
                    success = false;
                    break;

                case -1:
                    success = false;
                    break;
            }

            return success;
        }

        // begin additions for Windows 10
        private unsafe void TaskCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* overlapped)
        {
            if (m_CompleteEvent != null)
            {
                m_CompleteEvent.Set();
            }
        }
        // end additions for Windows 10

        internal bool CancelIo()
        {
            return FileIO.CancelIo(this.m_Win32Handle);
        }

        #endregion

        #region nested class declarations
        // this defines a handle class which subclasses microsoft's SafeHandle type
        // you can't control when the runtime disposes of objects.
        // subclassing SafeHandle lets you write code that is allowed
        // in a constrained execution region.  this region is guaranteed execution,
        // safe from external exceptions like ThreadAbortException.
        // A critical file or database handle which must be correctly disposed
        // to prevent corruption of files or databases.  If not disposed,
        // your program might hang onto these resources longer than
        // necessary, adversely affecting other programs on the machine.
        public sealed class WinUsbHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Passing true makes the handle owned, so ReleaseHandle runs when it is disposed or
            /// finalized.
            /// </summary>
            public WinUsbHandle() : base(true) { }

            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
            protected override bool ReleaseHandle()
            {
                // Frees the WinUSB interface handle; the underlying file handle is released
                // separately through m_Win32Handle.
                return WinUsb_Free(this.handle);
            }
        }
        // end nested class declarations
        #endregion
    }
}
