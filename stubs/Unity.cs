// Stands in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.InputSystem): scene objects, the
// frame loop (Frames), coroutines, meshes and renderers, and asset bundles in this stand-in's own JSON format.
// It does not check bundle CRCs.
// Its maths value types are left-handed (y up, z forward) with column-vector matrices, leaning on System.Numerics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using static UnityEngine.Mathf;
using SN = System.Numerics;
#pragma warning disable CS0660, CS0661

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<Object> Pending = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] internal bool dead;
        public virtual string name { get; set; } = "";
        public override string ToString() => name;
        internal virtual void Kill() => dead = true;
        internal virtual Object Copy() => (Object)MemberwiseClone();
        public static implicit operator bool(Object o) => (object)o != null && !o.dead;
        public static bool operator ==(Object a, Object b) => (object)a == null ? !b : (object)b == null ? !a : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) { if (o) Pending.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.Kill(); }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.Where(g => g && g.activeInHierarchy).SelectMany(g => new Object[] { g }.Concat(g.comps)).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        // Clones a hierarchy: references into it are pointed at the clones, then Awake/OnEnable run.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject g = original as GameObject ?? (original as Component)?.gameObject;
            if (g is null) { Object copy = original.Copy(); copy.name = original.name + "(Clone)"; return (T)copy; }
            var map = new Dictionary<Object, Object>();
            GameObject root = Tree(g, parent, map);
            root.name = g.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform)) Fields(c, (Component)pair.Value, map);
            if (root.activeInHierarchy) GameObject.Notify(root, true);
            return (T)map[original];
        }
        static GameObject Tree(GameObject s, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer, self = s.self };
            Transform t = g.transform, st = s.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (parent) { t.p = parent; parent.kids.Add(t); }
            map[s] = g; map[st] = t;
            foreach (Component c in s.comps) if (c != st) { var n = (Component)Activator.CreateInstance(c.GetType(), true); g.Attach(n); map[c] = n; }
            foreach (Transform k in st.kids) Tree(k.gameObject, t, map);
            return g;
        }
        // Copies serialized state: public and [SerializeField] fields, and every field of the built-in components.
        static void Fields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || t.Namespace == "UnityEngine" || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(dst, Dup(f.GetValue(src), map));
        }
        /// <summary>
        /// A field holding a plain class object ends up shared by reference between original and
        /// clone. Unity deep-copies [Serializable] class fields, and leaves dictionary fields as
        /// the clone's constructor made them, since it does not serialize dictionaries.
        /// </summary>
        static object Dup(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                var r = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < r.Length; i++) r.SetValue(Dup(a.GetValue(i), map), i);
                return r;
            }
            if (v is IDictionary d) { var r = (IDictionary)Activator.CreateInstance(v.GetType()); foreach (DictionaryEntry e in d) r[e.Key] = Dup(e.Value, map); return r; }
            if (v is IList l) { var r = (IList)Activator.CreateInstance(v.GetType()); foreach (object x in l) r.Add(Dup(x, map)); return r; }
            return v;
        }
        // Calls a message method (Awake, Update, ...) declared on the type or a base type, any visibility.
        internal static void Send(Object o, string message)
        {
            Type type = o.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            object result = null;
            // An exception from a message, or from a coroutine step (which stops that coroutine
            // and rethrows), leaves Frames.Run and ends the frame. Unity logs such an exception
            // and carries on with the other objects.
            try { result = m.Invoke(o, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            if (result is IEnumerator routine && o is MonoBehaviour b) b.StartCoroutine(routine);
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        internal readonly bool scene;
        internal bool self = true;
        public GameObject(string name = "New Game Object") : this(name, true) { }
        internal GameObject(string name, bool scene)
        {
            this.name = name; this.scene = scene;
            Attach(transform = new Transform());
            if (scene) Scene.Add(this);
        }
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => self && transform.p?.gameObject.activeInHierarchy != false;
        internal void Attach(Component c) { c.go = this; comps.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (scene && activeInHierarchy && c is Behaviour b) Wake(b);
            return c;
        }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); Collect(this, includeInactive, r); return r.ToArray(); }
        static void Collect<T>(GameObject g, bool all, List<T> r)
        {
            if (!all && !g.activeInHierarchy) return;
            r.AddRange(g.comps.OfType<T>());
            foreach (Transform k in g.transform.kids) Collect(k.gameObject, all, r);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too, whereas Unity's GetComponentInParent without
            // includeInactive returns only components on active GameObjects.
            for (Transform t = transform; t; t = t.p) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        static void Wake(Behaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b && b.enabled) Send(b, "OnEnable");
        }
        // Runs Awake/OnEnable (or OnDisable) through a hierarchy whose activeInHierarchy just changed.
        internal static void Notify(GameObject g, bool on)
        {
            if (!g.scene) return;
            foreach (Component c in g.comps.ToArray())
            {
                if (!(c is Behaviour b) || !b) continue;
                if (on) Wake(b);
                else { if (b.enabled && b.awoken) Send(b, "OnDisable"); (b as MonoBehaviour)?.StopAllCoroutines(); }
            }
            foreach (Transform k in g.transform.kids.ToArray()) if (k.gameObject.self) Notify(k.gameObject, on);
        }
        internal override void Kill()
        {
            foreach (Transform k in transform.kids.ToArray()) if (k) k.gameObject.Kill();
            foreach (Component c in comps.ToArray()) if (c != transform && c) c.Kill();
            transform.p?.kids.Remove(transform);
            transform.dead = true;
            Scene.Remove(this);
            base.Kill();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal override void Kill()
        {
            if (this is Behaviour b && b.awoken)
            {
                if (b.enabled && go.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            (this as MonoBehaviour)?.StopAllCoroutines();
            go.comps.Remove(this);
            base.Kill();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform p;
        [NonSerialized] internal readonly List<Transform> kids = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => p; set => SetParent(value, true); }
        public Transform root => p ? p.root : this;
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
        public Matrix4x4 localToWorldMatrix => (p ? p.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => p ? p.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = p ? p.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => p ? p.rotation * localRotation : localRotation;
            set => localRotation = p ? Quaternion.Inverse(p.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => p ? Vector3.Scale(p.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public bool IsChildOf(Transform other) { for (Transform t = this; t; t = t.p) if (t == other) return true; return false; }
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            p?.kids.Remove(this);
            p = parent;
            parent?.kids.Add(this);
            if (worldPositionStays)
            {
                Vector3 s = parent ? parent.lossyScale : Vector3.one;
                position = pos; rotation = rot; localScale = new Vector3(scale.x / s.x, scale.y / s.y, scale.z / s.z);
            }
            if (was != gameObject.activeInHierarchy) GameObject.Notify(gameObject, !was);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken;
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (awoken && gameObject.activeInHierarchy) Send(this, value ? "OnEnable" : "OnDisable"); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        [NonSerialized] internal readonly List<Coroutine> routines = new List<Coroutine>();
        /// <summary>
        /// Starts and takes the first step even on an inactive object, whereas Unity refuses to
        /// start a coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(routine); routines.Add(c); c.Step(); return c; }
        public void StopAllCoroutines() { foreach (Coroutine c in routines) c.Stop(); routines.Clear(); }
    }

    public class YieldInstruction { }

    // yield return null (or any other value) waits a frame; an IEnumerator runs to its end first; an AsyncOperation or
    // Coroutine waits until done.
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        internal int frame;
        internal bool done;
        internal Coroutine(IEnumerator routine) => stack.Push(routine);
        internal void Step()
        {
            frame = Time.frameCount;
            try
            {
                while (stack.Count > 0)
                {
                    if (wait is AsyncOperation a ? !a.isDone : wait is Coroutine c && !c.done) return;
                    wait = null;
                    IEnumerator e = stack.Peek();
                    if (!e.MoveNext()) { stack.Pop(); continue; }
                    if (e.Current is IEnumerator nested) stack.Push(nested);
                    else if (e.Current is YieldInstruction) wait = e.Current;
                    else return;
                }
                done = true;
            }
            catch { Stop(); throw; }
        }
        internal void Stop() { while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose(); done = true; }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Every operation here is already done when it is returned, so bundle loads finish inside
        /// the call; in Unity they may take frames.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Fixed at true, whereas Unity gives false outside play mode.
    /// </summary>
    public static class Application { public static bool isPlaying => true; }

    // The frame driver the example and the tests use.
    public static class Frames
    {
        static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
        static int Order(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (!Orders.TryGetValue(t, out int o)) Orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        static void Each(bool enabledOnly, Action<MonoBehaviour> act)
        {
            foreach (MonoBehaviour b in Object.Scene.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.comps.OfType<MonoBehaviour>()).OrderBy(Order).ToArray())
                if (b && b.gameObject.activeInHierarchy && (b.enabled || !enabledOnly)) act(b);
        }
        static void Start(MonoBehaviour b) { if (!b.started) { b.started = true; Object.Send(b, "Start"); } }
        static void Call(MonoBehaviour b, string message) { Start(b); if (b && b.enabled) Object.Send(b, message); }

        public static void Run(int count = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.frameCount++;
                Each(true, Start);
                Each(true, b => Call(b, "Update"));
                Each(false, b =>
                {
                    foreach (Coroutine c in b.routines.ToArray()) if (!c.done && c.frame != Time.frameCount && b && b.gameObject.activeInHierarchy) c.Step();
                    b.routines.RemoveAll(c => c.done);
                });
                Each(true, b => Call(b, "LateUpdate"));
                while (Object.Pending.Count > 0) { Object o = Object.Pending[0]; Object.Pending.RemoveAt(0); if (o) o.Kill(); }
                Keyboard.Pressed.Clear();
            }
        }

        public static void Reset()
        {
            foreach (GameObject g in Object.Scene.ToArray()) if (g) g.Kill();
            Object.Scene.Clear(); Object.Pending.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f; Time.frameCount = 0;
            Keyboard.Pressed.Clear(); Shader.Globals.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum LightType { Spot, Directional, Point }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class Material : Object { }

    public sealed class Shader : Object
    {
        internal static readonly Dictionary<string, Vector4> Globals = new Dictionary<string, Vector4>();
        public static void SetGlobalVector(string name, Vector4 value) => Globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => Globals[name] = value;
        public static Vector4 GetGlobalVector(string name) => Globals.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public static Color GetGlobalColor(string name) => GetGlobalVector(name);
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public void Clear() => values.Clear();
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        Dictionary<string, Vector4> block = new Dictionary<string, Vector4>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values = new Dictionary<string, Vector4>(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, Vector4>(properties?.values ?? new Dictionary<string, Vector4>());
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArray = new Transform[0];
        float[] weights = new float[0];
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0f;
        /// <summary>
        /// Any index is accepted and grows the weight array, and an unset index reads 0. Unity
        /// checks the index against the mesh's blend shapes and reports an error when it is out of
        /// range.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { if (index >= weights.Length) Array.Resize(ref weights, index + 1); weights[index] = value; }
    }

    public class Avatar : Object
    {
        internal Dictionary<HumanBodyBones, string> bones = new Dictionary<HumanBodyBones, string>();
        public bool isHuman => bones.Count > 0;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        // Looks the avatar's bone name up below this object, so a clone finds its own bones.
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            isHuman && avatar.bones.TryGetValue(bone, out string n) ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n) : null;
    }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector4[] tangentArray = new Vector4[0];
        Color32[] colors = new Color32[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        Vector4[][] uv = new Vector4[8][];
        int[][] sub = { new int[0] };
        internal string[] shapes = new string[0];
        static T[] C<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => C(v); set => v = C(value); }
        public Vector3[] normals { get => C(n); set => n = C(value); }
        public Vector4[] tangents { get => C(tangentArray); set => tangentArray = C(value); }
        public Color32[] colors32 { get => C(colors); set => colors = C(value); }
        public BoneWeight[] boneWeights { get => C(weights); set => weights = C(value); }
        public Matrix4x4[] bindposes { get => C(binds); set => binds = C(value); }
        public int vertexCount => v.Length;
        /// <summary>
        /// Always readable here, whereas in Unity a mesh imported without Read/Write enabled cannot
        /// be read from scripts.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount { get => sub.Length; set { Array.Resize(ref sub, value); for (int i = 0; i < value; i++) sub[i] ??= new int[0]; } }
        public int[] GetTriangles(int submesh) => C(sub[submesh]);
        /// <summary>
        /// Indices are stored unchecked, whereas Unity rejects triangles that reference vertices
        /// beyond the vertex count.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) { sub[submesh] = C(triangles); if (calculateBounds) RecalculateBounds(); }
        public int[] triangles { get => sub.SelectMany(t => t).ToArray(); set { subMeshCount = 1; SetTriangles(value, 0); } }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (uv[channel] != null) uvs.AddRange(uv[channel]); }
        public void SetUVs(int channel, Vector4[] uvs) => uv[channel] = C(uvs);
        public void SetUVs(int channel, List<Vector4> uvs) => uv[channel] = uvs.ToArray();
        public void RecalculateBounds()
        {
            var b = new Bounds(v.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 p in v) b.Encapsulate(p);
            bounds = b;
        }
        public int blendShapeCount => shapes.Length;
        public int GetBlendShapeIndex(string name) => Array.IndexOf(shapes, name);
        internal override Object Copy() { var m = (Mesh)MemberwiseClone(); m.uv = (Vector4[][])uv.Clone(); m.sub = (int[][])sub.Clone(); return m; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text = "") { this.text = text; }
        public string text { get; }
        /// <summary>
        /// Re-encodes the text as UTF-8, whereas Unity returns the asset's stored bytes unchanged.
        /// </summary>
        public byte[] bytes => Encoding.UTF8.GetBytes(text);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Uses Newtonsoft.Json, which also fills properties and dictionaries; Unity's JsonUtility
        /// fills only the fields it serializes and no dictionaries.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public struct BuildCompression { public static BuildCompression LZ4Runtime => default; }
    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
    public class AssetBundleRequest : AsyncOperation { public Object asset { get; internal set; } }
    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string humanReadableResult { get; internal set; }
    }

    // Bundle format: {"texts": {name: any JSON}, "objects": [node, ...]}; see the project spec. Prefabs are not in the scene.
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc = 0) =>
            new AssetBundleCreateRequest { assetBundle = Parse(() => File.ReadAllBytes(path)) };
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc = 0) =>
            new AssetBundleCreateRequest { assetBundle = Parse(() => { var m = new MemoryStream(); stream.CopyTo(m); return m.ToArray(); }) };
        /// <summary>
        /// Checks that the input parses as a bundle, then copies the file unchanged, whereas Unity
        /// rewrites the bundle with the new compression.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint crc = 0)
        {
            var op = new AssetBundleRecompressOperation { humanReadableResult = "Input is not an asset bundle: " + inputPath };
            if (Parse(() => File.ReadAllBytes(inputPath)) != null)
            {
                try { File.Copy(inputPath, outputPath, true); op.success = true; op.humanReadableResult = "Success"; }
                catch (Exception e) { op.humanReadableResult = e.Message; }
            }
            return op;
        }
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { asset = LoadAsset<T>(name) };

        static AssetBundle Parse(Func<byte[]> read)
        {
            try
            {
                JObject json = JObject.Parse(Encoding.UTF8.GetString(read()).TrimStart('\uFEFF'));
                var bundle = new AssetBundle();
                foreach (var text in (JObject)json["texts"] ?? new JObject())
                    bundle.assets.Add(new TextAsset(text.Value.ToString(Formatting.None)) { name = text.Key });
                foreach (JObject node in (JArray)json["objects"] ?? new JArray())
                {
                    var made = new List<(JObject, GameObject)>();
                    GameObject root = Node(node, null, made);
                    foreach (var (n, g) in made) Dress(n, g, root.GetComponentsInChildren<Transform>(true));
                    bundle.assets.Add(root);
                }
                return bundle;
            }
            catch (Exception) { return null; }
        }
        static Vector3 V(JToken a, float d) => a == null ? new Vector3(d, d, d) : new Vector3((float)a[0], (float)a[1], (float)a[2]);
        static GameObject Node(JObject node, Transform parent, List<(JObject, GameObject)> made)
        {
            var g = new GameObject((string)node["name"], false);
            Transform t = g.transform;
            t.SetParent(parent, false);
            t.localPosition = V(node["p"], 0f); t.localRotation = Quaternion.Euler(V(node["r"], 0f)); t.localScale = V(node["s"], 1f);
            made.Add((node, g));
            foreach (JObject child in (JArray)node["children"] ?? new JArray()) Node(child, t, made);
            return g;
        }
        static BoneWeight W(JToken pairs)
        {
            float[] a = pairs.ToObject<float[]>();
            float F(int i) => i < a.Length ? a[i] : 0f;
            return new BoneWeight { boneIndex0 = (int)F(0), weight0 = F(1), boneIndex1 = (int)F(2), weight1 = F(3), boneIndex2 = (int)F(4), weight2 = F(5), boneIndex3 = (int)F(6), weight3 = F(7) };
        }
        static void Dress(JObject node, GameObject g, Transform[] all)
        {
            if (node["animator"] is JObject map)
                g.AddComponent<Animator>().avatar = new Avatar { name = g.name, bones = map.Properties().ToDictionary(p => (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), p.Name), p => (string)p.Value) };
            if (!(node["mesh"] is JObject m)) return;
            var r = g.AddComponent<SkinnedMeshRenderer>();
            r.bones = m["bones"].Select(b => all.First(t => t.name == (string)b)).ToArray();
            var subs = (JArray)m["submeshes"] ?? new JArray();
            var mesh = new Mesh { name = g.name, vertices = m["vertices"].Select(v => V(v, 0f)).ToArray(), subMeshCount = subs.Count };
            mesh.boneWeights = m["weights"]?.Select(W).ToArray();
            for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i].ToObject<int[]>(), i, false);
            mesh.shapes = m["shapes"]?.ToObject<string[]>() ?? new string[0];
            mesh.bindposes = r.bones.Select(b => b.worldToLocalMatrix * g.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            r.sharedMesh = mesh;
            r.localBounds = mesh.bounds;
            r.sharedMaterials = Enumerable.Range(0, subs.Count).Select(i => new Material { name = g.name + "_" + i }).ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        LeftArrow, RightArrow, UpArrow, DownArrow, Insert, Delete, Home, End, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl { public bool wasPressedThisFrame { get; internal set; } }

    public class Keyboard
    {
        internal static readonly HashSet<Key> Pressed = new HashSet<Key>();
        /// <summary>
        /// Never null here, whereas Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = Pressed.Contains(key) };
        // Stand-in: the key reads as pressed during the next frame run only.
        public void Press(Key key) => Pressed.Add(key);
    }
}


namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default; public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y; public float magnitude => Sqrt(sqrMagnitude);
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Clamp01(t);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f; public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0); public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public static Vector3 zero => default; public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1); public static Vector3 down => -up;
        public static Vector3 forward => new Vector3(0, 0, 1); public static Vector3 back => -forward;
        public static Vector3 right => new Vector3(1, 0); public static Vector3 left => -right;
        public float sqrMagnitude => x * x + y * y + z * z; public float magnitude => Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 a, Vector3 b) { var d = Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-15f ? 0 : Acos(Clamp(Dot(a, b) / d, -1, 1)) * Rad2Deg; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Clamp01(t);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f; public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
        public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
        public static bool operator ==(Vector4 a, Vector4 b) { var d = a - b; return d.x * d.x + d.y * d.y + d.z * d.z + d.w * d.w < 1e-10f; }
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0); public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        static SN.Quaternion N(Quaternion q) => new SN.Quaternion(q.x, q.y, q.z, q.w);
        static Quaternion Q(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public Quaternion normalized => Q(SN.Quaternion.Normalize(N(this)));
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => Q(SN.Quaternion.Inverse(N(q)));
        public static Quaternion AngleAxis(float angle, Vector3 axis) { var n = axis.normalized; return Q(SN.Quaternion.CreateFromAxisAngle(new SN.Vector3(n.x, n.y, n.z), angle * Deg2Rad)); }
        // Unity order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public Vector3 eulerAngles
        {
            get
            {   // R = Ry * Rx * Rz: m12 = -sin x, (m02, m22) = cos x (sin y, cos y), (m10, m11) = cos x (sin z, cos z)
                float m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y), cx = Sqrt(m02 * m02 + m22 * m22), ex = Atan2(2 * (w * x - y * z), cx), ey = Atan2(m02, m22), ez = Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                if (cx < 1e-4f) { ey = Atan2(2 * (w * y - x * z), 1 - 2 * (y * y + z * z)); ez = 0; }
                static float D(float r) { var d = Repeat(r * Rad2Deg, 360); return d < 360 ? d : 0; }
                return new Vector3(D(ex), D(ey), D(ez));
            }
            set => this = Euler(value);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized; if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(up, f).normalized; if (r == Vector3.zero) return FromToRotation(Vector3.forward, f);
            var u = Vector3.Cross(f, r); // the rows of this row-vector matrix are the images of right, up, forward
            return Q(SN.Quaternion.CreateFromRotationMatrix(new SN.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1)));
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized, c = Vector3.Cross(a, b); var d = Vector3.Dot(a, b);
            if (d < -0.999999f) { c = Vector3.Cross(Vector3.right, a); return AngleAxis(180, c.sqrMagnitude < 1e-6f ? Vector3.Cross(Vector3.up, a) : c); }
            return new Quaternion(c.x, c.y, c.z, 1 + d).normalized;
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => Q(SN.Quaternion.Slerp(N(a), N(b), Clamp01(t)));
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => Q(SN.Quaternion.Lerp(N(a), N(b), Clamp01(t)));
        public static float Angle(Quaternion a, Quaternion b) { var d = Mathf.Min(Abs(Dot(a, b)), 1); return d > 0.999999f ? 0 : Acos(d) * 2 * Rad2Deg; }
        /// <summary>
        /// Slerp clamps t to 0..1, so a negative maxDegrees leaves from unchanged; Unity uses an
        /// unclamped slerp there and turns away from to.
        /// </summary>
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegrees) { var a = Angle(from, to); return a == 0 ? to : Slerp(from, to, maxDegrees / a); }
        public static Quaternion operator *(Quaternion a, Quaternion b) => Q(N(a) * N(b));
        public static Vector3 operator *(Quaternion q, Vector3 v) { var u = new Vector3(q.x, q.y, q.z); var t = 2 * Vector3.Cross(u, v); return v + q.w * t + Vector3.Cross(u, t); }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f; public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    }

    // Fields mRC = row R, column C; column vectors (M * v), translation in column 3.
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        // Same element layout as System.Numerics (M[R+1][C+1] = mRC): products and inverses don't depend on the vector convention.
        SN.Matrix4x4 N => new SN.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        static Matrix4x4 M(SN.Matrix4x4 n) => new Matrix4x4 { m00 = n.M11, m01 = n.M12, m02 = n.M13, m03 = n.M14, m10 = n.M21, m11 = n.M22, m12 = n.M23, m13 = n.M24, m20 = n.M31, m21 = n.M32, m22 = n.M33, m23 = n.M34, m30 = n.M41, m31 = n.M42, m32 = n.M43, m33 = n.M44 };
        public static Matrix4x4 identity => M(SN.Matrix4x4.Identity);
        public Matrix4x4 inverse => SN.Matrix4x4.Invert(N, out var r) ? M(r) : default;
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => M(a.N * b.N);
        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            Vector3 a = q * Vector3.right * s.x, b = q * Vector3.up * s.y, c = q * Vector3.forward * s.z;
            return new Matrix4x4 { m00 = a.x, m10 = a.y, m20 = a.z, m01 = b.x, m11 = b.y, m21 = b.z, m02 = c.x, m12 = c.y, m22 = c.z, m03 = t.x, m13 = t.y, m23 = t.z, m33 = 1 };
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b; public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); return from + (to - from) * t * t * (3 - 2 * t); }
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0, length);
        public static float Exp(float p) => MathF.Exp(p); public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f); public static float Cos(float f) => MathF.Cos(f);
        public static float Asin(float f) => MathF.Asin(f); public static float Acos(float f) => MathF.Acos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Round(float f) => MathF.Round(f); public static float Floor(float f) => MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y; public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a); public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)RoundToInt(Clamp01(f) * 255);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2; public Vector3 min => center - extents; public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    }

    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble stays below 1, so max is never returned, whereas Unity's float Random.Range
        /// can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();
        public static int Range(int min, int max) => min < max ? rng.Next(min, max) : min;
    }
}
