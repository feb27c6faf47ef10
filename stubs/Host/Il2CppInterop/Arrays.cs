// Stand-in for Il2CppInterop's array wrappers: each wraps a managed array.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Il2CppInterop's array wrappers have an indexer and Length; this stub has neither.
    /// </summary>
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        readonly T[] items;

        protected Il2CppArrayBase(T[] items) => this.items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
}
