// Stand-in for Unity's UnityEngine.AssetBundle, TextAsset and Resources. A bundle here is a plain UTF-8 text
// file that names its assets, one entry per line (an entry's objects are made when first loaded):
//
//   # a comment; blank lines are skipped
//   texture    <address> <width> <height> [key=value ...]   a blank (transparent) RGBA32 Texture2D
//   sprite     <address> <width> <height> [key=value ...]   a blank Texture2D and a Sprite covering it, pivot at
//                                                          the centre (keys set the sprite, e.g. border=l,b,r,t)
//   shader     <address> <shader name> [passes=A,B] [properties=_A,_B]
//                                                          a shader, which Shader.Find then also finds
//   audio      <address> <seconds> [frequency] [channels]   a silent AudioClip (48000 Hz, 1 channel by default)
//   text       <address> [file=<path beside the bundle>]   a TextAsset whose text is the file's, or else the
//   | <a line of the text>                                 "| " lines that follow (a bare "|" is an empty line)
//   material   <address> <shader address or name> [key=value ...]   keys starting with "_" are shader
//                                                          properties: a number, a colour, a vector or @texture
//   mesh       <address> [key=value ...]                    e.g. vertices=0,0,0;1,0,0;0,1,0 triangles=0,1,2
//   controller <address> [<parameter>:<Float|Int|Bool|Trigger> ...]   a RuntimeAnimatorController
//   asset      <address> <type full name> [key=value ...]   any other kind of asset (a Font, a TMP font asset ...);
//                                                          a TMP font asset's Characters=32-126,8230 lists its characters
//   prefab     <address>                                   a prefab made of the node and component lines after it:
//   node       <path> [inactive] [layer=<n>] [tag=<tag>]    a GameObject; the path's first name is the root's
//   component  <path> <type full name> [key=value ...]      a component added to the node at that path
//
// An asset's name is its address's file name without the extension; LoadAsset and Contains take the address
// (in any case) or that name. A typed load of a sprite entry as Texture2D gives its texture. key=value sets
// the object's property or field of that name (public, or settable inside the engine): numbers, true/false,
// enum names, vectors and rects as "x,y[,z[,w]]", colours as "#RRGGBB[AA]" or "r,g,b[,a]", arrays as
// elements joined by ";" (numbers also by ","), "@<address>" for another asset of the bundle, "~<path>" for a
// node of the same prefab (or its component of the member's type). A token with spaces goes in double quotes.
// Types are found by full name across the loaded assemblies, so UI, TMP and game components work as well.
// A prefab lives under a hidden inactive holder, so its behaviours wake only in instances made of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    public class AssetBundle : Object
    {
        static readonly HashSet<string> s_open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The hidden roots the bundles' prefabs live under (they belong to no scene).</summary>
        internal static readonly HashSet<GameObject> PrefabHolders = new HashSet<GameObject>();

        sealed class Entry
        {
            public string[] Header;
            public readonly List<string[]> Lines = new List<string[]>();
            public readonly StringBuilder Text = new StringBuilder();
            public Object[] Made;
            public string Address => Header[1];
            public string Name => Path.GetFileNameWithoutExtension(Header[1]);
        }

        readonly List<Entry> _entries = new List<Entry>();
        string _path;

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full) || s_open.Contains(full)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(full), _path = full };
            try
            {
                foreach (string raw in File.ReadAllLines(full))
                {
                    string line = raw.TrimStart();
                    if (!line.StartsWith("|")) line = line.TrimEnd();
                    if (line.StartsWith("|")) bundle._entries.Last().Text.Append(line.Length > 1 ? line.Substring(line[1] == ' ' ? 2 : 1) : "").Append('\n');
                    else if (line.Length == 0 || line.StartsWith("#")) continue;
                    else if (line.StartsWith("node ") || line.StartsWith("component ")) bundle._entries.Last().Lines.Add(Tokens(line));
                    else bundle._entries.Add(new Entry { Header = Tokens(line) });
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to read data for the AssetBundle '{path}': {e.Message}");
                return null;
            }
            s_open.Add(full);
            return bundle;
        }

        static string[] Tokens(string line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) tokens.Add(current.ToString()); current.Clear(); any = false; }
                else { current.Append(c); any = true; }
            }
            if (any) tokens.Add(current.ToString());
            return tokens.ToArray();
        }

        Entry Find(string name) => _entries.FirstOrDefault(e => string.Equals(e.Address, name, StringComparison.OrdinalIgnoreCase))
            ?? _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => Find(name) != null;

        public T LoadAsset<T>(string name) where T : Object
        {
            Entry entry = Find(name);
            return entry == null ? null : Make(entry).OfType<T>().FirstOrDefault();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_open.Remove(_path);
            if (unloadAllLoadedObjects)
                foreach (Entry entry in _entries.Where(e => e.Made != null))
                    foreach (Object made in entry.Made)
                        DestroyImmediate(made is GameObject go && go.transform.parent != null ? go.transform.root.gameObject : made);
            PrefabHolders.RemoveWhere(holder => holder == null);
            DestroyImmediate(this);
        }

        Object[] Make(Entry entry)
        {
            if (entry.Made != null) return entry.Made;
            string[] h = entry.Header;
            Object[] made;
            switch (h[0])
            {
                case "texture":
                    made = new Object[] { new Texture2D(Int(h[2]), Int(h[3]), TextureFormat.RGBA32, false) };
                    break;
                case "sprite":
                    var texture = new Texture2D(Int(h[2]), Int(h[3]), TextureFormat.RGBA32, false);
                    made = new Object[] { texture, Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)) };
                    break;
                case "shader":
                    string[] Names(string key) => Value(h, key)?.Split(',');
                    made = new Object[] { Shader.Create(h[2], Names("passes"), Names("properties")) };
                    break;
                case "audio":
                    int frequency = h.Length > 3 ? Int(h[3]) : 48000, channels = h.Length > 4 ? Int(h[4]) : 1;
                    made = new Object[] { AudioClip.Create(entry.Name, (int)(float.Parse(h[2], CultureInfo.InvariantCulture) * frequency), channels, frequency, false) };
                    break;
                case "text":
                    string file = Value(h, "file");
                    made = new Object[] { new TextAsset(file != null ? File.ReadAllText(Path.Combine(Path.GetDirectoryName(_path), file)) : entry.Text.ToString()) };
                    break;
                case "material":
                    Shader shader = LoadAsset<Shader>(h[2]) ?? Shader.Find(h[2]);
                    made = new Object[] { new Material(shader) };
                    break;
                case "mesh":
                    made = new Object[] { new Mesh() };
                    break;
                case "controller":
                    var controller = new RuntimeAnimatorController();
                    controller.Parameters = h.Skip(2).Select(p => p.Split(':')).Select(p => new AnimatorControllerParameter
                        { name = p[0], type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), p[1], true) }).ToArray();
                    made = new Object[] { controller };
                    break;
                case "asset":
                    made = new Object[] { (Object)Activator.CreateInstance(TypeNamed(h[2]), true) };
                    break;
                case "prefab":
                    made = new Object[] { BuildPrefab(entry) };
                    break;
                default:
                    throw new FormatException($"unknown bundle entry kind '{h[0]}' at {entry.Address}");
            }
            if (h[0] != "shader") foreach (Object o in made) o.name = entry.Name;
            entry.Made = made;
            int first = h[0] == "texture" || h[0] == "sprite" ? 4 : h[0] == "shader" || h[0] == "material" || h[0] == "asset" ? 3 : 2;
            if (h[0] != "audio" && h[0] != "controller" && h[0] != "shader" && h[0] != "text")
                SetAll(made[made.Length - 1], h.Skip(first), null);
            return made;
        }

        GameObject BuildPrefab(Entry entry)
        {
            var holder = new GameObject(entry.Address) { hideFlags = HideFlags.HideAndDontSave };
            holder.SetActive(false);
            PrefabHolders.Add(holder);
            var nodes = new Dictionary<string, GameObject>();
            GameObject Node(string path)
            {
                if (nodes.TryGetValue(path, out GameObject go)) return go;
                int slash = path.LastIndexOf('/');
                go = new GameObject(path.Substring(slash + 1));
                go.transform.SetParent(slash < 0 ? holder.transform : Node(path.Substring(0, slash)).transform, false);
                return nodes[path] = go;
            }
            foreach (string[] line in entry.Lines)
            {
                GameObject go = Node(line[1]);
                if (line[0] == "node")
                {
                    if (line.Contains("inactive")) go.SetActive(false);
                    SetAll(go, line.Skip(2).Where(t => t != "inactive"), nodes);
                }
                else SetAll(go.AddComponent(TypeNamed(line[2])), line.Skip(3), nodes);
            }
            return holder.transform.childCount > 0 ? holder.transform.GetChild(0).gameObject : holder;
        }

        static Type TypeNamed(string fullName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
            ?? throw new TypeLoadException($"no type named {fullName}");

        static string Value(string[] tokens, string key) =>
            tokens.FirstOrDefault(t => t.StartsWith(key + "="))?.Substring(key.Length + 1);

        static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);

        void SetAll(object target, IEnumerable<string> pairs, Dictionary<string, GameObject> nodes)
        {
            foreach (string pair in pairs)
            {
                int eq = pair.IndexOf('=');
                string key = pair.Substring(0, eq), text = pair.Substring(eq + 1);
                if (target is Material material && key.StartsWith("_")) SetShaderProperty(material, key, text);
                else Set(target, key, text, nodes);
            }
        }

        void SetShaderProperty(Material material, string key, string text)
        {
            int id = Shader.PropertyToID(key);
            if (text.StartsWith("@")) material.SetTexture(id, (Texture)Parse(text, typeof(Texture)));
            else if (text.StartsWith("#")) material.SetColor(id, (Color)Parse(text, typeof(Color)));
            else if (text.Contains(',')) material.SetVector(id, (Vector4)Parse(text, typeof(Vector4)));
            else material.SetFloat(id, (float)Parse(text, typeof(float)));
        }

        void Set(object target, string key, string text, Dictionary<string, GameObject> nodes)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(key, Any | BindingFlags.DeclaredOnly);
                if (property?.SetMethod != null) { property.SetValue(target, Parse(text, property.PropertyType, nodes)); return; }
                FieldInfo field = type.GetField(key, Any | BindingFlags.DeclaredOnly);
                if (field != null) { field.SetValue(target, Parse(text, field.FieldType, nodes)); return; }
            }
            throw new MissingMemberException(target.GetType().FullName, key);
        }

        object Parse(string text, Type type, Dictionary<string, GameObject> nodes = null)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                string[] parts = text.Split(element.IsPrimitive || element.IsEnum ? new[] { ',', ';' } : new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                Array array = Array.CreateInstance(element, parts.Length);
                for (int i = 0; i < parts.Length; i++) array.SetValue(Parse(parts[i], element, nodes), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (text.StartsWith("@")) return Make(Find(text.Substring(1)) ?? throw new KeyNotFoundException(text)).FirstOrDefault(type.IsInstanceOfType);
                GameObject node = nodes[text.Substring(1)];
                return type.IsInstanceOfType(node) ? node : node.GetComponent(type);
            }
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            float[] f;
            if (text.StartsWith("#"))
            {
                string hex = text.Substring(1) + (text.Length == 7 ? "FF" : "");
                f = Enumerable.Range(0, 4).Select(i => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f).ToArray();
            }
            else f = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            float F(int i, float fallback) => i < f.Length ? f[i] : fallback;
            if (type == typeof(Vector2)) return new Vector2(F(0, 0f), F(1, 0f));
            if (type == typeof(Vector3)) return new Vector3(F(0, 0f), F(1, 0f), F(2, 0f));
            if (type == typeof(Vector4)) return new Vector4(F(0, 0f), F(1, 0f), F(2, 0f), F(3, 0f));
            if (type == typeof(Rect)) return new Rect(F(0, 0f), F(1, 0f), F(2, 0f), F(3, 0f));
            if (type == typeof(Color)) return new Color(F(0, 0f), F(1, 0f), F(2, 0f), F(3, 1f));
            if (type == typeof(Color32)) return (Color32)new Color(F(0, 0f), F(1, 0f), F(2, 0f), F(3, 1f));
            throw new NotSupportedException($"bundle values of type {type.Name}");
        }
    }

    public static class Resources
    {
        /// <summary>Every game object and component of the type, active or not, hidden or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go is T self) found.Add(self);
                found.AddRange(go.Components.OfType<T>());
            }
            return found.ToArray();
        }
    }
}
