using System;

namespace HADS
{
    /// <summary>
    /// Alternative Structure Layouts for PCIe registers.
    /// These structures are suited for the PCIe registers only and are unsafe in the context of the entire hardware driver.
    /// </summary>

    public class Shadow
    {
        /// <summary>
        /// This is the only storage; every view below reads or changes part of this one value.
        /// </summary>
        ulong m_Value;

        /// <summary>
        /// Full 64bit register or variable
        /// </summary>
        public ulong u64
        {
            // get the 64bit register or variable
            get
            {
                return m_Value;
            }

            //set the 64bit register or variable
            set
            {
                m_Value = value;
            }
        }

        /// <summary>
        /// Lower 32bit of the 64bit register
        /// </summary>
        public UInt32 u32
        {
            //get the 32bit of the 64bit register
            get
            {
                return (UInt32)(m_Value & 0xFFFFFFFF);
            }
            //set the 32bit of the 64bit register
            set
            {
                // Clearing the low half first keeps the upper 32 bits, e.g. 0x1122334455667788 set
                // to 0xAABBCCDD gives 0x11223344AABBCCDD.
                m_Value &= 0xFFFFFFFF00000000;
                m_Value |= value;
            }
        }

        /// <summary>
        /// Lower 16bit of the 64bit register
        /// </summary>
        public UInt16 u16
        {
            //get the 16bit of the 64bit register
            get
            {
                return (UInt16)(m_Value & 0xFFFF);
            }

            //set the 16bit of the 64bit register
            set
            {
                // Same pattern at 16 bits: 0x1122334455667788 set to 0xABCD gives
                // 0x112233445566ABCD.
                m_Value &= 0xFFFFFFFFFFFF0000;
                m_Value |= value;
            }
        }

        /// <summary>
        /// Lower 8bit of the 64bit register
        /// </summary>
        public Byte u8
        {
            //get the 8bit of the 64bit register
            get
            {
                return (Byte)(m_Value & 0xFF);
            }

            //set the 8bit of the 64bit register
            set
            {
                m_Value &= 0xFFFFFFFFFFFFFF00;
                m_Value |= value;
            }
        }

        public Double RealDouble
        {
            //get the double from the 64bit register
            get
            {                
                var ds = new DoubleUIntOverlay();
                ds.UInt64Field = m_Value;
                return ds.DoubleField;
            }

            //set the Double into the 64bit register
            set
            {
                // Unlike the narrower setters, this replaces all 64 bits.
                var ds = new DoubleUIntOverlay();
                ds.DoubleField = value;
                m_Value = ds.UInt64Field;
            }
        }

        public float RealFloat
        {
            //get the float from the 64bit register
            get
            {
                var fd = new FloatAndUInt32Overlay();
                // Only the low 32 bits are read; the upper half is ignored.
                fd.UInt32Field = u32;
                return fd.FloatField;
            }
            
            //set the Float into the 64bit register
            set
            {
                var fd = new FloatAndUInt32Overlay();
                fd.FloatField = value;
                // The value goes through u32, so the upper 32 bits stay as they were.
                u32 = fd.UInt32Field;
            }
        }

        /// <summary>
        /// These conversions keep only the low bits, and a null Shadow throws
        /// NullReferenceException.
        /// </summary>
        public static explicit operator byte(Shadow shadow)
        {
            return shadow.u8;
        }

        public static explicit operator ushort(Shadow shadow)
        {
            return shadow.u16;
        }

        public static explicit operator uint(Shadow shadow)
        {
            return shadow.u32;
        }

        public static explicit operator ulong(Shadow shadow)
        {
            return shadow.u64;
        }

        public void GetShadow<ValueType>(out ValueType value)
            where ValueType : struct
        {
            Type type = typeof(ValueType);

            // Any type other than byte, ushort or uint, signed types included, is given the full
            // u64 value.
            if (type == typeof(byte))
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u8);
            }
            else if (type == typeof(ushort))
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u16);
            }
            else if (type == typeof(uint))
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u32);
            }
            else
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u64);
            }
        }
    }

}
