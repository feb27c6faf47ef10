// Stand-in for the game's bindable references (Il2CppSI.Core): a path in the data tree looked up by
// its text, whose value can be read now and whose handler tells of new values.
using SI.Bindable;
using SI.Core;

namespace Il2CppSI.Core
{
    public static class Utility
    {
        // Null when the path does not resolve. The stand-in's tree answers at once, so nothing waits.
        public static BindableReference? GetBindableReferenceFromString(string path, int timeout = 0)
        {
            var tree = GameSubsystems.Get<BindingSubsystem>();
            if (tree.Resolve(null, path) == null) return null;
            if (!tree.Holds(path)) tree.Node(null, path, null);
            return new BindableReference(tree, path);
        }
    }

    public struct BindableReference
    {
        readonly BindingSubsystem tree;
        readonly string path;

        internal BindableReference(BindingSubsystem tree, string path)
        {
            this.tree = tree;
            this.path = path;
        }

        public object Current => tree.Resolve(null, path);

        public BindableHandler Subscribe() => new();
    }

    // The data tree tells a handler of new values; the stand-in's plain tree does not change on its own.
    public class BindableHandler
    {
        object previous, current;

        public event Action<object, object> NewValue;

        public void SetPreviousAndCurrent(object value) => previous = current = value;
    }
}
