using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace HADS 
{
    /// <summary>
    /// Access taken from settings file "AccessType".
    /// </summary>
    /// <remarks> This should have been left in the File I/O "land" but I use it in a method heavilly used above so... here it is</remarks>
    public enum AccessType
    {
        /** comes from settings due to configuration  */
        ReadWrite,

        /** comes from settings due to configuration  */
        ReadOnly,

        /** comes from settings due to configuration  */
        WriteOnly,

        /** comes from settings due to configuration or internal workik
         * write then read functional no matter what the settings say */
        WriteRead
    }


	/// <summary>
	/// For early access ot the GUID before we convert the guid pointed to to an object
	/// </summary>
	[ StructLayout( LayoutKind.Explicit)]
	public  struct DoubleUIntOverlay
	{
        /// <summary>
        /// Both fields share offset 0, so writing one and reading the other reinterprets the same 8
        /// bytes without numeric conversion. For example, 1.0 reads as 0x3FF0000000000000.
        /// </summary>
        [FieldOffset(0)] 
        public double DoubleField;
		[FieldOffset(0)] 
		public UInt64 UInt64Field;
	}

	[ StructLayout( LayoutKind.Explicit)]
	public  struct FloatAndUInt32Overlay
	{
        /// <summary>
        /// The same reinterpretation over 4 bytes: 1.0f reads as 0x3F800000.
        /// </summary>
        [FieldOffset(0)] 
        public float FloatField;
		[FieldOffset(0)] 
		public UInt32 UInt32Field;
    }

    public enum DeviceType
    {
        HID,
        USB
    }
}
