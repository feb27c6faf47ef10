// Stand-in for Il2CppInterop's Il2CppObjectBase: the root of every wrapped game object.
// The stand-in has no native side, so Pointer is a plain per-object number and the casts are plain casts.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next;
        readonly nint pointer = (nint)System.Threading.Interlocked.Increment(ref next);

        public nint Pointer => pointer;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
    }
}
