// Stand-in for the game's interop values (SI.Interop): references that name a game object by id pairs
// and lead to its fields,
// numbers, the null reference and byte messages, each holding what it was made with.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SI.Interop
{
    // A reference to a game object: the id pairs that name it, and the object's own fields, through
    // which paths in the data tree go on.
    public class InteropReference : Il2CppSystem.Object
    {
        protected InteropReference() { }

        public InteropReference(Il2CppSystem.Collections.Generic.List<Pair> id, SI.Core.Record fields)
        {
            m_id = id;
            Fields = fields;
        }

        public Il2CppSystem.Collections.Generic.List<Pair> m_id { get; protected set; }

        public SI.Core.Record Fields { get; }

        public class Pair : Il2CppSystem.Object
        {
            public Pair(uint id, int value)
            {
                ID = id;
                Value = value;
            }

            public uint ID { get; }
            public int Value { get; }
        }
    }

    public class ActionReference : InteropReference
    {
        public ActionReference(Il2CppSystem.Collections.Generic.List<Pair> id) => m_id = id;
    }

    public class NullReference : Il2CppSystem.Object
    {
        public static NullReference Instance { get; } = new();
    }

    public class DynamicNumber : Il2CppSystem.Object
    {
        readonly int value;

        DynamicNumber(int value) => this.value = value;

        public static DynamicNumber Create(int value) => new(value);

        public override string ToString() => value.ToString();
    }

    public class SmallMessage : Il2CppSystem.Object
    {
        readonly Il2CppStructArray<byte> buffer;

        public SmallMessage(Il2CppStructArray<byte> buffer) => this.buffer = buffer;

        public Il2CppStructArray<byte> GetBuffer() => buffer;
    }
}
