// Stand-in for the maker's shared memory manager (Agilent.Common.MemoryManager), its part that hands out
// sample buffers: the array managers of each element type, the segmented pools algorithms take their
// buffers from and the array segments the pools hand out.
namespace Agilent.Physics
{
    public sealed partial class MemoryManager
    {
        private static readonly ArrayManager<double> sm_ArrayManagerDouble = new ArrayManager<double>();
        private static readonly ArrayManager<int> sm_ArrayManagerInt = new ArrayManager<int>();

        public static ArrayManager<double> ArrayManagerDouble
        {
            get { return sm_ArrayManagerDouble; }
        }

        public static ArrayManager<int> ArrayManagerInt
        {
            get { return sm_ArrayManagerInt; }
        }
    }

    /// <summary>Hands out arrays of one element type.</summary>
    public class ArrayManager<T>
    {
        public T[] GetArray(int length)
        {
            return new T[length];
        }
    }

    /// <summary>Hands out segments of the arrays of an array manager.</summary>
    public class SegmentedMemoryPool<T>
    {
        private readonly ArrayManager<T> m_ArrayManager;

        public SegmentedMemoryPool(ArrayManager<T> arrayManager)
        {
            m_ArrayManager = arrayManager;
        }

        public ArraySegmentEx<T> GetSegment(int length)
        {
            return new ArraySegmentEx<T>(m_ArrayManager.GetArray(length), 0, length);
        }
    }

    /// <summary>Length elements of an array from Offset on.</summary>
    public partial class ArraySegmentEx<T>
    {
        public ArraySegmentEx(T[] array, int offset, int length)
        {
            Array = array;
            Offset = offset;
            Length = length;
        }

        public T[] Array { get; private set; }

        public int Offset { get; private set; }

        public int Length { get; private set; }
    }
}
