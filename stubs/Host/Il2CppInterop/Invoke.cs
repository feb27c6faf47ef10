// Stand-in for Il2CppInterop's native method calls: il2cpp_runtime_invoke and il2cpp_object_unbox. The
// stand-in has no native runtime, so a method pointer leads to a managed method that reads its
// arguments as the native side lays them out (values and spans by address, objects by their pointer),
// and an object's pointer leads back to the object that was handed over.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static unsafe partial class IL2CPP
    {
        // A native method: the object it runs on and the addresses of its arguments; it gives a boxed result.
        public delegate nint NativeMethodBody(nint self, void** args);

        static readonly Dictionary<nint, NativeMethodBody> methods = new();
        static readonly Dictionary<nint, WeakReference<Il2CppObjectBase>> objects = new();
        // The one box a result is handed back in; the caller unboxes it before the next call.
        static readonly nint box = Marshal.AllocHGlobal(sizeof(ulong));

        static nint Remember(Il2CppObjectBase obj)
        {
            objects[obj.Pointer] = new WeakReference<Il2CppObjectBase>(obj);
            return obj.Pointer;
        }

        // The pointer a method-info field holds for a native method.
        public static nint NativeMethod(NativeMethodBody body)
        {
            var pointer = (nint)(methods.Count + 1);
            methods[pointer] = body;
            return pointer;
        }

        public static nint il2cpp_runtime_invoke(nint method, nint obj, void** param, ref nint exc)
        {
            try
            {
                return methods[method](obj, param);
            }
            catch (Exception e)
            {
                exc = Remember(new Il2CppSystem.Object());
                Console.Error.WriteLine($"native method failed: {e.GetType().Name}: {e.Message}");
                return 0;
            }
        }

        public static nint il2cpp_object_unbox(nint obj) => obj;

        public static nint Box(ulong value)
        {
            *(ulong*)box = value;
            return box;
        }

        public static T ObjectOf<T>(nint pointer) where T : Il2CppObjectBase =>
            objects.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var obj) ? (T)obj : null;

        // A ReadOnlySpan<char> as the native side lays it out: the first char's address, then the length.
        public static string Text(void* span) => new(*(char**)span, 0, *(int*)((byte*)span + sizeof(nint)));
    }
}
