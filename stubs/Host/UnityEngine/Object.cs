// Stand-in for Unity's engine objects: Object with its "destroyed equals null" rule and the scene's
// object search, GameObject, MonoBehaviour, textures and sprites. The stand-in has no scenes and no
// graphics device, so DontDestroyOnLoad has nothing to keep an object from, and a texture is its pixels.
namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        static readonly List<Object> live = new();
        static int nextId;
        readonly int instanceId = ++nextId;
        bool destroyed;

        public Object() => live.Add(this);

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        // Unity destroys objects on scene changes; a runner or test does it here.
        public static void Destroy(Object target)
        {
            if (target is null) return;
            target.destroyed = true;
            live.Remove(target);
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsByType(
            Il2CppSystem.Type type, FindObjectsSortMode sortMode) => new(live.Where(o => o.Is(type)).ToArray());

        public static Object FindAnyObjectByType(Il2CppSystem.Type type) => live.FirstOrDefault(o => o.Is(type));

        internal static Object[] All(Il2CppSystem.Type type) => live.Where(o => o.Is(type)).ToArray();

        // The object's own type or any base type of it has the asked name.
        bool Is(Il2CppSystem.Type type)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
                if (t.FullName == type.FullName) return true;
            return false;
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => instanceId;
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None }

    public class GameObject : Object
    {
        public GameObject(string name) => this.name = name;
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr pointer) { }
    }

    public static class Resources
    {
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.All(type));
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        readonly int width, height;
        readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        // Uploads the pixels to the graphics device, which the stand-in does not have.
        public void Apply() { }
    }

    public class RenderTexture : Texture { }

    public class Sprite : Object { }

    public enum ScaleMode { ScaleAndCrop = 1, ScaleToFit }

    public enum FontStyle { Normal, Italic = 2 }

    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter, MiddleRight }
}
