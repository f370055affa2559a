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
            switch (((IConvertible)value).GetTypeCode())
            {
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    intermediateResult = (UInt64)Convert.ToInt64(value);
                    break;
                default:
                    intermediateResult = Convert.ToUInt64(value);
                    break;
            }

            //Convert to result to the actual expected type of target data type.
            
            switch (Marshal.SizeOf(typeof(DataType)))
            {
                case 1: intermediateResult = (byte)(UInt64)intermediateResult; break;
                case 2: intermediateResult = (UInt16)(UInt64)intermediateResult; break;
                case 4: intermediateResult = (UInt32)(UInt64)intermediateResult; break;
                case 8: intermediateResult = (UInt64)intermediateResult; break;
                default: throw new ArgumentException("Invalid DataType");
            }

            return (DataType)Convert.ChangeType(intermediateResult, typeof(DataType));
        }
    }
}
