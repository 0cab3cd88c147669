// Stand-in for Unity.Collections: the memory allocator kinds passed to native buffers.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
