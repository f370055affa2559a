using System;

namespace HADS
{
    /// <summary>
    /// Object that can hand out an unmanaged pointer to itself
    /// </summary>
    public interface IAutoMarshal
    {
        /// <summary>
        /// Get the unmanaged pointer
        /// </summary>
        IntPtr GetPtr();

        /// <summary>
        /// Free the unmanaged pointer
        /// </summary>
        void FreePtr();
    }
}
