// Stand-in for Il2CppInterop: with no Il2Cpp runtime, a type is its own Il2Cpp type and a cast is plain.
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // GameObject.AddComponent refuses an injected type that is not in this set.
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}
