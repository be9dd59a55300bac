// Stand-in for Unity's asset types: Texture/Texture2D (pixels kept in memory, PNG size read from IHDR), Sprite,
// Material, Shader, Font, ImageConversion, Resources (paths registered by the host) and AssetBundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RFloat = 18, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width; m_Height = height; format = textureFormat;
            // mipChain and linear have no effect in this stub, while Unity allocates mip levels
            // and sets the colour space from them.
            m_Pixels = new Color[Math.Max(0, width * height)];
        }
        internal void ResizeTo(int w, int h) { m_Width = w; m_Height = h; m_Pixels = new Color[Math.Max(0, w * h)]; }
        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            // Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
            // by wrapMode, so with the default Repeat the results differ.
            x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }
        /// <summary>
        /// A colors array of the wrong length is copied as far as it fits, where Unity reports an
        /// error instead.
        /// </summary>
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length)); }
        /// <summary>
        /// Out-of-range writes are dropped here, while Unity clamps or repeats them by wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        /// <summary>
        /// Apply does nothing here, while Unity uploads the pixels to the GPU; in this stub the
        /// pixels live only in m_Pixels.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);

        internal override Object CloneShallow()
        {
            var c = (Texture2D)base.CloneShallow();
            c.m_Pixels = (Color[])m_Pixels.Clone();
            return c;
        }
    }

    public static class ImageConversion
    {
        // Reads the size from the PNG IHDR chunk; the pixels stay blank (nothing is decoded or drawn).
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is accepted here: JPEG data, which Unity decodes, returns false, and
            // markNonReadable is ignored.
            if (tex == null || data == null || data.Length < 24) return false;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.ResizeTo(w, h);
            return true;
        }
        // A PNG header with the texture's size (no image data): enough for LoadImage to read back.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }, 0, 16);
            foreach (var v in new[] { tex.width, tex.height }) ms.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
            ms.Write(new byte[] { 8, 6, 0, 0, 0, 0, 0, 0, 0 }, 0, 9);
            ms.Write(new byte[] { 0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82 }, 0, 12);
            return ms.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            // Unity takes pivot normalised and reports it in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = "" };
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
        internal static string NameOf(int id) => s_Ids.FirstOrDefault(kv => kv.Value == id).Key ?? "#" + id;
        public static Shader Find(string name)
        {
            // Unity's Find returns null for a shader it cannot find. This stub always returns one,
            // making and caching a new Shader by name, and making another if the cached one was
            // destroyed.
            if (!s_Shaders.TryGetValue(name, out var s) || !s) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> m_Props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; m_Props = new Dictionary<string, object>(source.m_Props); renderQueue = source.renderQueue; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// _Color and _MainTex always count as present, whatever the shader, and other names count
        /// only once they are set; in Unity the answer comes from the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : (name == "_Color" ? Color.white : Color.clear);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        internal override Object CloneShallow()
        {
            var c = (Material)base.CloneShallow();
            c.m_Props = new Dictionary<string, object>(m_Props);
            return c;
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
    }

    public static class Resources
    {
        // Assets by their Resources path (no extension, '/' separated), as the host registers them.
        static readonly List<(string path, Object asset)> s_Assets = new List<(string, Object)>();

        // Host hook: makes `asset` loadable at `path`. A GameObject registered here becomes a prefab:
        // it leaves its scene, so it gets no Update, is not found by FindObjectsOfType and survives scene loads.
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) MakePrefab(go);
            // A prefab registered again in its place is gone, as if the host had never made it.
            foreach (var old in s_Assets.Where(a => a.path == path && a.asset is GameObject && a.asset.GetType() == asset.GetType() && a.asset != asset).ToList())
                Object.DestroyImmediate(old.asset);
            s_Assets.RemoveAll(a => a.path == path && a.asset.GetType() == asset.GetType());
            s_Assets.Add((path, asset));
        }
        // Host hook: a new, inactive-in-hierarchy prefab GameObject (Awake runs only on its clones).
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name, null, components);
            return go;
        }
        internal static void MakePrefab(GameObject go)
        {
            if (go.m_Scene == null) return;
            if (go.activeInHierarchy) go.Propagate(false);
            if (go.transform.m_Parent != null) { go.transform.m_Parent.m_Children.Remove(go.transform); go.transform.m_Parent = null; }
            go.MoveToScene(null);
        }
        internal static void ResetAssets() => s_Assets.Clear();

        static string Norm(string p) => (p ?? "").Replace('\\', '/').Trim('/');
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var p = Norm(path);
            foreach (var a in s_Assets)
                if (string.Equals(a.path, p, StringComparison.OrdinalIgnoreCase) && systemTypeInstance.IsInstanceOfType(a.asset) && a.asset) return a.asset;
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var p = Norm(path);
            return s_Assets.Where(a => (p.Length == 0 || a.path.Equals(p, StringComparison.OrdinalIgnoreCase) || a.path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase))
                                       && systemTypeInstance.IsInstanceOfType(a.asset) && a.asset).Select(a => a.asset).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.s_All.ToArray().Where(o => !o.m_Destroyed && type.IsInstanceOfType(o)).ToArray();
    }

    // An AssetBundle stand-in: the bytes are a placeholder, so asking for an asset of type T yields a fresh
    // named instance made by AssetFactory (TMPro registers one for TMP_FontAsset) or by T's parameterless constructor.
    // If the placeholder bytes are plain text, each non-empty line not starting with '#' names one asset in it
    // (LoadAllAssets yields one per name); otherwise the bundle holds one asset named after the bundle.
    public class AssetBundle : Object
    {
        // Host/stand-in hook: makes an asset of the asked type with the given name (return null to decline).
        public static Func<Type, string, Object> AssetFactory;
        readonly Dictionary<(Type, string), Object> m_Made = new Dictionary<(Type, string), Object>();
        public byte[] Bytes { get; private set; }
        public string[] AssetNames { get; set; } = new string[0];

        internal static Object MakeAsset(Type type, string name)
        {
            Object o = null;
            if (AssetFactory != null)
                foreach (Func<Type, string, Object> f in AssetFactory.GetInvocationList()) { o = f(type, name); if (o != null) break; }
            // A real bundle can hold prefabs, but here a GameObject or component type always
            // yields null unless AssetFactory supplies one.
            if (o == null && !type.IsAbstract && type != typeof(Object))
            {
                if (typeof(ScriptableObject).IsAssignableFrom(type)) o = ScriptableObject.CreateInstance(type);
                else if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) o = null;
                else if (type.GetConstructor(Type.EmptyTypes) != null) o = (Object)Activator.CreateInstance(type);
            }
            if (o != null) o.name = name;
            return o;
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0);
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
        {
            // crc is ignored here, while Unity checks it against the bundle's data when it is not
            // zero.
            if (binary == null || binary.Length == 0) return null;
            var b = new AssetBundle { Bytes = binary, name = "bundle" };
            if (Array.IndexOf(binary, (byte)0) < 0)
            {
                var names = System.Text.Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
                if (names.Length > 0 && names.All(n => n.All(ch => !char.IsControl(ch)))) b.AssetNames = names;
            }
            return b;
        }
        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0);
        public static AssetBundle LoadFromFile(string path, uint crc)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var b = LoadFromMemory(File.ReadAllBytes(path));
            if (b != null) b.name = Path.GetFileNameWithoutExtension(path);
            return b;
        }

        Object Get(Type type, string assetName)
        {
            var key = (type, assetName ?? "");
            if (m_Made.TryGetValue(key, out var o) && o) return o;
            o = MakeAsset(type, string.IsNullOrEmpty(assetName) ? name : Path.GetFileNameWithoutExtension(assetName));
            if (o != null) m_Made[key] = o;
            return o;
        }
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)Get(typeof(T), name);
        public Object LoadAsset(string name, Type type) => Get(type, name);
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type)
        {
            var names = AssetNames.Length > 0 ? AssetNames : new[] { name };
            return names.Select(n => Get(type, n)).Where(o => o != null).ToArray();
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in m_Made.Values) if (o) DestroyImmediate(o);
            m_Made.Clear();
            DestroyImmediate(this);
        }
    }
}
