// Stand-in for the maker's shared memory manager (Agilent.Common.MemoryManager): pools of arrays that
// algorithms take their sample buffers from.
namespace Agilent.Physics
{
    public sealed partial class MemoryManager
    {
        private static readonly MemoryManager sm_Instance = new MemoryManager();

        private MemoryManager()
        {
        }

        public static MemoryManager Instance
        {
            get { return sm_Instance; }
        }
    }
}
