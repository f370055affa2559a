/*
 * Converts any IConvertible number to an integer type by wrapping its bits rather than
 * range-checking them. The value is first widened to a 64-bit unsigned bit pattern, then truncated
 * to the target's byte size and given the target's signedness.
 */
using System;
using System.Runtime.InteropServices;

namespace HADS
{
    public static class SafeIntegerTypeConverter
    {
        public static DataType ConvertTo<DataType>(object value)
        {
            //Convert the input value to a UINT64. Signed values are converted through Int64.
            object intermediateResult;
            // Signed sources go through Int64 so negatives keep their two's-complement bits: Int32
            // -1 becomes 0xFFFFFFFFFFFFFFFF. Other types go through Convert.ToUInt64, which throws
            // OverflowException for negative values such as -1.5.
            switch (((IConvertible)value).GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    intermediateResult = (UInt64)Convert.ToInt64(value);
                    break;
                default:
                    intermediateResult = Convert.ToUInt64(value);
                    break;
            }

            //Convert to result to the actual expected type of target data type. A signed type takes the bits as a signed value.
            
            TypeCode target = Type.GetTypeCode(typeof(DataType));
            bool signed = target == TypeCode.SByte || target == TypeCode.Int16 || target == TypeCode.Int32 || target == TypeCode.Int64;
            // The width comes from Marshal.SizeOf and the signed flag picks the cast. So
            // 0xFFFFFFFFFFFFFFFF becomes 65535 for UInt16 and -1 for Int16, and 300 becomes 44 for
            // Byte. Sizes other than 1, 2, 4 or 8 throw ArgumentException.
            switch (Marshal.SizeOf(typeof(DataType)))
            {
                case 1: intermediateResult = signed ? (object)(sbyte)(UInt64)intermediateResult : (byte)(UInt64)intermediateResult; break;
                case 2: intermediateResult = signed ? (object)(Int16)(UInt64)intermediateResult : (UInt16)(UInt64)intermediateResult; break;
                case 4: intermediateResult = signed ? (object)(Int32)(UInt64)intermediateResult : (UInt32)(UInt64)intermediateResult; break;
                case 8: intermediateResult = signed ? (object)(Int64)(UInt64)intermediateResult : (UInt64)intermediateResult; break;
                default: throw new ArgumentException("Invalid DataType");
            }

            return (DataType)Convert.ChangeType(intermediateResult, typeof(DataType));
        }
    }
}
