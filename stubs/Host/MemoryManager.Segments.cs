// Stand-in for the maker's shared memory manager (Agilent.Common.MemoryManager), its array segments as
// algorithms use them directly: taken from the manager, resized within their array, read through their array
// and copied out.
namespace Agilent.Physics
{
    public sealed partial class MemoryManager
    {
        public static ArraySegmentEx<double> GetSegmentDouble(int length)
        {
            return new ArraySegmentEx<double>(sm_ArrayManagerDouble.GetArray(length), 0, length);
        }
    }

    public partial class ArraySegmentEx<T>
    {
        /// <summary>Elements the segment can hold within its array.</summary>
        public int MaxLength
        {
            get { return Array.Length - Offset; }
        }

        /// <summary>The array the segment lies in; its elements start at InnerLowerBound.</summary>
        public T[] InnerArray()
        {
            return Array;
        }

        public int InnerLowerBound
        {
            get { return Offset; }
        }

        /// <summary>Makes the segment length elements long, at most MaxLength.</summary>
        public void Resize(int length)
        {
            Length = System.Math.Min(length, MaxLength);
        }

        /// <summary>Copies length elements from sourceIndex of the segment to destinationIndex of destination.</summary>
        public void CopyTo(T[] destination, int sourceIndex, int destinationIndex, int length)
        {
            System.Array.Copy(Array, Offset + sourceIndex, destination, destinationIndex, length);
        }
    }
}
