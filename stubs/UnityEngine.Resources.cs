// Stand-in for Resources.Load, the assets it returns (TextAsset, AudioClip, AnimationClip, Sprite, prefab
// GameObjects) and JsonUtility. Not Unity: assets are plain files under Resources/ beside the program;
// prefabs are JSON files (format at Prefab below) and JsonUtility works through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine.Events;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public class AudioClip : Object { }
    public class Sprite : Object { }
    public class Texture2D : Object { }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] extensions = { ".prefab", ".json", ".txt", ".anim", ".wav", ".png" };

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        static Object Load(string path, Type type)
        {
            foreach (string ext in extensions)
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
                if (!File.Exists(file)) continue;
                Object asset;
                lock (cache)
                    if (!cache.TryGetValue(file, out asset))
                        cache[file] = asset = Read(file, ext, path);
                if (type.IsInstanceOfType(asset)) return asset;
            }
            return null;
        }

        static Object Read(string file, string ext, string path)
        {
            string text = File.ReadAllText(file), name = Path.GetFileName(path);
            switch (ext)
            {
                case ".prefab":
                    var spec = JObject.Parse(text);
                    return new GameObject((string)spec["name"], spec) { resourcePath = path };
                case ".anim":
                    // The clip length is the number written in the .anim file, parsed with the
                    // invariant culture, and text that does not parse gives 0; Unity takes an
                    // AnimationClip's length from its keyframes.
                    float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float length);
                    return new AnimationClip { name = name, length = length };
                // The .wav and .png bytes are read as text and then dropped, so the clip and
                // sprite carry only a name; Unity decodes these files into audio samples and
                // texture data with length, frequency and size.
                case ".wav": return new AudioClip { name = name };
                case ".png": return new Sprite { name = name };
                default: return new TextAsset { name = name, text = text };
            }
        }
    }

    /// <summary>
    /// Builds a GameObject tree from a prefab file: one JSON object per GameObject with "name", and
    /// optionally "tag", "layer" (by name), "active", "position", "rotation" (euler), "scale" ([x,y,z]),
    /// "children" (the same objects) and "components": [{ "type": "Text", "text": "..." }, ...].
    /// A component's other keys set its fields by name; a Transform, GameObject or component field
    /// takes a path inside the prefab; a UnityEvent field ("onClick", "onValueChanged") takes
    /// "Type.Method" or "Type.Method(arg)" on the nearest component of that type at or above the
    /// object. A "RectTransform" entry makes the object's transform a RectTransform.
    /// </summary>
    internal static class Prefab
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static GameObject Build(JObject spec, Transform parent)
        {
            var fields = new List<(Component, JObject)>();
            Engine.SuspendAwake();
            try
            {
                GameObject go = Make(spec, parent, fields);
                go.name += "(Clone)";
                foreach ((Component c, JObject s) in fields) SetFields(c, s);
                return go;
            }
            finally { Engine.ResumeAwake(); }
        }

        static GameObject Make(JObject spec, Transform parent, List<(Component, JObject)> fields)
        {
            var go = new GameObject((string)spec["name"]);
            go.tag = (string)spec["tag"] ?? "Untagged";
            go.layer = LayerMask.NameToLayer((string)spec["layer"] ?? "Default");
            var components = (spec["components"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            if (components.Any(c => (string)c["type"] == "RectTransform")) go.UseRectTransform();
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vec(spec["position"], Vector3.zero);
            go.transform.localEulerAngles = Vec(spec["rotation"], Vector3.zero);
            go.transform.localScale = Vec(spec["scale"], Vector3.one);
            if (spec["active"] != null && !(bool)spec["active"]) go.SetActive(false);
            foreach (JObject c in components)
                if ((string)c["type"] != "RectTransform")
                    fields.Add((go.AddComponent(TypeNamed((string)c["type"])), c));
            foreach (JObject child in (spec["children"] as JArray ?? new JArray()).Cast<JObject>())
                Make(child, go.transform, fields);
            return go;
        }

        static Vector3 Vec(JToken t, Vector3 fallback) =>
            t == null ? fallback : new Vector3((float)t[0], (float)t[1], t.Count() > 2 ? (float)t[2] : 0);

        internal static Type TypeNamed(string name)
        {
            lock (types)
            {
                if (types.TryGetValue(name, out Type found)) return found;
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
                foreach (AssemblyName referenced in Assembly.GetEntryAssembly()?.GetReferencedAssemblies() ?? new AssemblyName[0])
                    try { assemblies.Add(Assembly.Load(referenced)); } catch (Exception) { }
                found = assemblies.Distinct().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
                return types[name] = found ?? throw new TypeLoadException("No component type named " + name);
            }
        }

        static void SetFields(Component c, JObject spec)
        {
            foreach (JProperty p in spec.Properties())
            {
                if (p.Name == "type") continue;
                MemberInfo member = Member(c.GetType(), p.Name) ?? throw new MissingMemberException(c.GetType().Name, p.Name);
                Type type = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
                if (typeof(UnityEventBase).IsAssignableFrom(type))
                {
                    ((UnityEventBase)Get(member, c)).AddPersistentListener(c, (string)p.Value);
                    continue;
                }
                Set(member, c, Convert(c, p.Value, type));
            }
        }

        static object Convert(Component c, JToken value, Type type)
        {
            if (type == typeof(Vector3)) return Vec(value, Vector3.zero);
            if (type == typeof(Color)) return new Color((float)value[0], (float)value[1], (float)value[2], value.Count() > 3 ? (float)value[3] : 1);
            if (typeof(Object).IsAssignableFrom(type))
            {
                Transform t = c.transform.Find((string)value) ?? throw new ArgumentException("No object at " + value + " under " + c.name);
                if (typeof(Transform).IsAssignableFrom(type)) return t;
                if (type == typeof(GameObject)) return t.gameObject;
                return t.GetComponent(type);
            }
            return value.ToObject(type);
        }

        static MemberInfo Member(Type type, string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                MemberInfo m = (MemberInfo)t.GetField(name, all) ?? t.GetProperty(name, all);
                if (m != null) return m;
            }
            return null;
        }

        static object Get(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        static void Set(MemberInfo m, object o, object v)
        {
            if (m is FieldInfo f) f.SetValue(o, v);
            else ((PropertyInfo)m).SetValue(o, v);
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        // Public fields and [SerializeField] fields, no properties, [NonSerialized] left out.
        class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                            members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.ValueProvider = new NoNull(p.ValueProvider, p.PropertyType);
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    contract.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    contract.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return contract;
            }
        }

        // Unity has no null for a string, a list or a serializable class: "", [] and default fields,
        // both written and read.
        class NoNull : IValueProvider
        {
            readonly IValueProvider inner;
            readonly Type type;

            public NoNull(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }

            public object GetValue(object target) => inner.GetValue(target) ?? Empty();
            public void SetValue(object target, object value) => inner.SetValue(target, value ?? Empty());

            object Empty()
            {
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                bool serializable = type.IsClass && type.IsDefined(typeof(SerializableAttribute), false)
                    && !typeof(Object).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
                return serializable ? Activator.CreateInstance(type, true) : null;
            }
        }
    }
}
