using System;


namespace HADS
{
    /// <summary>
    /// This is the structure that represents the data packet that goes from SADriver to the 64-bit FPGA DSP
    /// over the RXR PCIe interface. 
    /// 
    /// For 64-bit, there will be 32 bits of zero padding between the ControlValue and the Data in the array.
    /// </summary>
    public class DataPacket
    {
        /// <summary>
        /// ControlValue, ControlAddress and both SBus fields all start at this offset, so they
        /// share bytes and writing one changes the others.
        /// </summary>
        const int CONTROL_OFFSET = 0;

        #region sBusSourceRegAddr_64BIT_u

        /// <summary>
        /// Bytes 2 and 3 are the upper half of the four ControlValue bytes; on a little-endian
        /// machine they are its high 16 bits.
        /// </summary>
        const int SBUS_CTRL_OFFSET = 2;

        #endregion sBusSourceRegAddr_64BIT_u

        /// <summary>
        /// Data follows the pointer-sized control area: offset 4 in a 32-bit process, offset 8 in a
        /// 64-bit one, where bytes 4 to 7 are the padding.
        /// </summary>
        readonly int DATA_OFFSET = IntPtr.Size;
        readonly int ARRAY_SIZE;

        byte[] m_Array;
        bool m_Is64Bit;

        /// <summary>
        /// Constructor for the DataPacket object. It will allocate the proper internal byte array size based on the size
        /// of the UIntPtr that is currently loaded. This will allow this structure to be bit indepenedent because
        /// some of the structure members change size from OS to OS.
        /// </summary>
        public DataPacket()
        {
            // Pointer-sized control area plus 8 bytes of Data: 12 bytes in a 32-bit process, 16 in
            // a 64-bit one.
            ARRAY_SIZE = DATA_OFFSET + 8;
            m_Array = new byte[ARRAY_SIZE];

            if (IntPtr.Size == 8)
            {
                m_Is64Bit = true;
            }
            else
            {
                m_Is64Bit = false;
            }
        }

        /// <summary>
        /// The ControlValue
        /// </summary>
        public UInt32 ControlValue
        {
            get
            {
                UInt32 value = BitConverter.ToUInt32(m_Array, CONTROL_OFFSET);
                return value;
            }

            set
            {
                // Only four bytes are written, so in a 64-bit process the padding bytes keep
                // whatever ControlAddress last put there.
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, CONTROL_OFFSET, sizeof(UInt32));
            }
        }

        /// <summary>
        /// The ControlAddress
        /// </summary>
        public IntPtr ControlAddress
        {
            get
            {
                // The read width follows the process bitness, so in a 64-bit process the result
                // also takes in padding bytes 4 to 7.
                if (m_Is64Bit)
                {
                    IntPtr address = new IntPtr(BitConverter.ToInt64(m_Array, CONTROL_OFFSET));
                    return address;
                }
                else
                {
                    IntPtr address = new IntPtr(BitConverter.ToInt32(m_Array, CONTROL_OFFSET));
                    return address;
                }
            }

            set
            {
                if (m_Is64Bit)
                {
                    // Eight bytes cover ControlValue and the padding in one write, replacing both.
                    Buffer.BlockCopy(BitConverter.GetBytes(value.ToInt64()), 0, m_Array, CONTROL_OFFSET, sizeof(UInt64));
                }
                else
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(value.ToInt32()), 0, m_Array, CONTROL_OFFSET, sizeof(UInt32));
                }
            }
        }

        #region sBusSourceRegAddr_64BIT_u
        /// <summary>
        /// This value is only here for the sBusSourceRegAddr_64BIT_u.
        /// 
        /// This is the width of the SBUS interface and must be set by the SA Driver.
        /// 
        /// requested_length_to_read_in_bytes
        /// </summary>
        public UInt16 ControlSBusWidth
        {
            get
            {
                UInt16 value = BitConverter.ToUInt16(m_Array, CONTROL_OFFSET);
                return value;
            }

            set
            {
                // These are the same bytes as the low half of ControlValue and ControlAddress; on
                // a little-endian machine setting this changes only their low 16 bits.
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, CONTROL_OFFSET, sizeof(ushort));
            }
        }

        /// <summary>
        /// This value is only here for the sBusSourceRegAddr_64BIT_u.
        /// 0 means read, 1 means write.
        /// 
        /// This also must be set by SA Driver so that the DSP knows what direction to read the DMA transfers.
        /// </summary>
        public UInt16 ControlSBusCtrl
        {
            get
            {
                UInt16 value = BitConverter.ToUInt16(m_Array, SBUS_CTRL_OFFSET);
                return value;
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SBUS_CTRL_OFFSET, sizeof(ushort));
            }
        }


        /// <summary>
        /// This value is not used for sbusDestRegAddr_64BIT_u, otherwise it's the 64-bit "Data" value.
        /// </summary>
        public UInt64 Data
        {
            get
            {
                UInt64 value = BitConverter.ToUInt64(m_Array, DATA_OFFSET);
                return value;
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, DATA_OFFSET, sizeof(UInt64));
            }
        }
        #endregion sBusSourceRegAddr_64BIT_u
    }
}
