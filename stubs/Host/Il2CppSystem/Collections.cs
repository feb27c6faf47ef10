// Stand-in for the game runtime's generic collections: a list wraps a managed list, and a record's
// entries come as key-value pairs.
namespace Il2CppSystem.Collections.Generic
{
    public class IEnumerable<T> : Object { }

    public class List<T> : IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items;

        public List() => items = new();

        public List(System.Collections.Generic.IEnumerable<T> items) => this.items = new(items);

        public int Count => items.Count;

        public T this[int index] => items[index];

        public void Add(T item) => items.Add(item);
    }

    public class KeyValuePair<TKey, TValue> : Object
    {
        public KeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; }
    }
}
