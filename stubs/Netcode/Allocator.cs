// Stand-in for Unity.Collections' Allocator: the buffers here live on the managed heap, so the
// kind only travels with the constructors that take it.
namespace Unity.Collections
{
    public enum Allocator
    {
        None = 1,
        Temp = 2,
    }
}
