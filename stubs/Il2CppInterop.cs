// Stand-in for Il2CppInterop: one empty type per namespace that the mod imports, so that the imports resolve.
namespace Il2CppInterop.Runtime
{
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> { }
}
