using System;
using System.Runtime.InteropServices;

namespace HADS
{
    /// <summary>
    /// Pins a transfer buffer (a byte array, a segment of one, or an IAutoMarshal) for as long as the
    /// transfer uses its unmanaged pointer.
    /// </summary>
    internal sealed class AutoPin : IDisposable
    {
        private GCHandle m_Handle;
        private IAutoMarshal m_AutoMarshal;

        public AutoPin(object buffer)
        {
            m_AutoMarshal = buffer as IAutoMarshal;
            if (m_AutoMarshal != null)
            {
                // IAutoMarshal supplies and later frees its own pointer, so no GCHandle is taken.
                Ptr = m_AutoMarshal.GetPtr();
            }
            else if (buffer is ArraySegment<byte> segment)
            {
                // Pins the whole underlying array, then moves the pointer by Offset; e.g. Offset
                // 16 gives the array base plus 16.
                m_Handle = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
                Ptr = m_Handle.AddrOfPinnedObject() + segment.Offset;
            }
            else
            {
                m_Handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                Ptr = m_Handle.AddrOfPinnedObject();
            }
        }

        public IntPtr Ptr { get; private set; }

        public void Dispose()
        {
            // Releases only what the constructor took, either the marshaller's pointer or the pin.
            // Ptr is invalid afterwards.
            if (m_AutoMarshal != null)
            {
                m_AutoMarshal.FreePtr();
            }
            else if (m_Handle.IsAllocated)
            {
                m_Handle.Free();
            }
        }
    }
}
