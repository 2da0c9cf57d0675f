// Stand-in for the game engine's object model: objects, GameObjects with their components and
// transform hierarchy held in memory, MonoBehaviour messages (Awake, Start, Update, LateUpdate,
// FixedUpdate, OnDestroy) run by Runtime.Frame, cloning by Instantiate. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id = ++_nextId;
        internal bool Destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        protected Object() { lock (Live) Live.Add(this); }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object o) => o is Object x ? this == x : o is null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once in this stub, so the object tests as null immediately after
        /// the call; Unity waits until after the current Update loop to destroy it.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored and the object is destroyed immediately, unlike Unity, which
        /// destroys it only after the given number of seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DestroyImmediate(Object o, bool allowAssets) => Destroy(o);
        /// <summary>
        /// Empty body in this stub, so it has no effect; in Unity it keeps the object alive when a
        /// new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void DestroyNow() { Destroyed = true; lock (Live) Live.Remove(this); }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// The worldPositionStays flag is ignored here, and the clone always copies the original's
        /// local position, rotation and scale under the parent. Unity keeps the world pose when the
        /// flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = (T)Clone(original, null, position, rotation);
            return o;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, position, rotation);

        static Object Clone(Object original, Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            if (original is GameObject go) return go.CloneTree(parent, pos, rot);
            if (original is Component c) return c.gameObject.CloneTree(parent, pos, rot).GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)];
            var copy = (Object)original.MemberwiseClone();
            (copy as Mesh)?.Unshare();
            copy.Destroyed = false;
            typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++_nextId);
            lock (Live) Live.Add(copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored, so results come back in creation order whatever is asked.
        /// Unity sorts by InstanceID when FindObjectsSortMode.InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            lock (Live)
                return Live.OfType<T>().Where(o => !o.Destroyed && (inactive == FindObjectsInactive.Include
                    || !(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            mesh.bounds = new Bounds(Vector3.zero, type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            // Deactivating sends no OnDisable here. Reactivating a tree whose behaviours already
            // woke sends no OnEnable either, because Wake returns early for them. Unity sends both
            // messages in these cases.
            if (!was && activeInHierarchy) WakeTree();
        }

        void WakeTree()
        {
            foreach (var c in Components.ToArray()) if (c is MonoBehaviour mb) mb.Wake();
            foreach (var ch in transform.Children.ToArray()) if (ch.gameObject.activeSelf) ch.gameObject.WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T && !c.Destroyed);
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.Destroyed);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !_active) return;
            into.AddRange(GetComponents<T>());
            foreach (var ch in transform.Children) ch.gameObject.Collect(into, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        public bool CompareTag(string t) => tag == t;

        public static GameObject Find(string name)
        {
            lock (Live) return Live.OfType<GameObject>().FirstOrDefault(g => !g.Destroyed && g.name == name && g.activeInHierarchy);
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var ch in transform.Children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in Components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
        }

        /// <summary>Copies this object and its children with every component; references that
        /// point inside the copied tree are pointed at the copies, as the engine does.</summary>
        internal GameObject CloneTree(Transform parent, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyShallow(map, parent == null ? null : parent);
            copy.name = name + "(Clone)";
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            if (copy.activeInHierarchy) copy.WakeTree();
            return copy;
        }

        GameObject CopyShallow(Dictionary<Object, Object> map, Transform parent)
        {
            var go = new GameObject(name) { layer = layer, tag = tag, _active = false };
            map[this] = go;
            map[transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = transform.localPosition;
            go.transform.localRotation = transform.localRotation;
            go.transform.localScale = transform.localScale;
            foreach (var c in Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var cc = (Component)c.CloneRaw();
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (var ch in transform.Children.ToArray()) ch.gameObject.CopyShallow(map, go.transform);
            go._active = _active;
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        var v = f.GetValue(c) as Object;
                        if (!(v is null) && map.TryGetValue(v, out var nv)) f.SetValue(c, nv);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()) && f.GetValue(c) is Array arr)
                    {
                        var na = (Array)arr.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object o && map.TryGetValue(o, out var no)) na.SetValue(no, i);
                        f.SetValue(c, na);
                    }
                    else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && f.GetValue(c) is System.Collections.IList list)
                    {
                        var nl = (System.Collections.IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list) nl.Add(item is Object o && map.TryGetValue(o, out var no) ? no : item);
                        f.SetValue(c, nl);
                    }
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        internal Object CloneRaw()
        {
            var copy = (Component)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++_idSeed);
            copy.Destroyed = false;
            lock (Live) Live.Add(copy);
            if (copy is MonoBehaviour mb) mb.ResetLife();
            return copy;
        }
        static int _idSeed = 1 << 24;

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is MonoBehaviour mb) mb.Call("OnDestroy");
            gameObject?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            // Only a false-to-true change sends OnEnable in this stub, even on an inactive
            // GameObject, and turning it off sends no OnDisable. Unity sends OnDisable on disable,
            // and sends OnEnable only while the GameObject is active.
            set { bool was = _enabled; _enabled = value; if (this is MonoBehaviour mb && value && !was) mb.Call("OnEnable"); }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        bool _awake, _started;
        readonly List<(float at, string method)> _invokes = new List<(float, string)>();

        internal void ResetLife() { _awake = false; _started = false; }

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            lock (All) All.Add(this);
            Call("Awake");
            if (enabled && !Destroyed) Call("OnEnable");
        }

        internal void Call(string method)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }

        public void Invoke(string method, float delay) => _invokes.Add((Time.time + delay, method));
        public void CancelInvoke() => _invokes.Clear();
        /// <summary>
        /// The rate is ignored, so the method runs once after the delay. Unity keeps calling it
        /// every rate seconds until cancelled.
        /// </summary>
        public void InvokeRepeating(string method, float delay, float rate) => Invoke(method, delay);

        internal void Tick(string phase)
        {
            if (Destroyed || !isActiveAndEnabled) return;
            if (!_started) { _started = true; Call("Start"); }
            if (phase == "Update")
                foreach (var inv in _invokes.Where(i => i.at <= Time.time).ToList()) { _invokes.Remove(inv); Call(inv.method); }
            Call(phase);
        }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // The whole enumerator runs to its end inside this call, and yielded waits are
            // skipped. Unity resumes a coroutine across later frames. StopAllCoroutines has
            // nothing to stop.
            while (routine.MoveNext()) { }
            return new Coroutine();
        }
        public void StopAllCoroutines() { }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            lock (All) All.Remove(this);
        }
    }

    public sealed class Coroutine { }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 sc = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(sc.x / ps.x, sc.y / ps.y, sc.z / ps.z);
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
            => _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        /// <summary>Child by name, or by a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount;
        /// <summary>
        /// timeScale is applied to neither time nor deltaTime in this stub, so unscaledTime always
        /// equals time. In Unity, time and deltaTime are scaled and unscaledTime is not.
        /// </summary>
        public static float unscaledTime => time;
        public static float timeScale = 1f;
    }

    /// <summary>Runs the engine's frame: every live behaviour gets Start once, then Update,
    /// FixedUpdate and LateUpdate, and the clock moves on by deltaTime.</summary>
    public static class Runtime
    {
        public static void Frame()
        {
            MonoBehaviour[] all;
            lock (MonoBehaviour.All) all = MonoBehaviour.All.ToArray();
            foreach (var phase in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var mb in all) mb.Tick(phase);
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        /// <summary>Destroys every object, for a fresh world.</summary>
        public static void Reset()
        {
            Object[] live;
            lock (Object.Live) live = Object.Live.ToArray();
            foreach (var o in live) if (o is GameObject g && g.transform.parent == null) Object.DestroyImmediate(g);
            lock (Object.Live) Object.Live.Clear();
            lock (MonoBehaviour.All) MonoBehaviour.All.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object m) => System.Console.WriteLine(m);
        public static void LogWarning(object m) => System.Console.WriteLine(m);
        public static void LogError(object m) => System.Console.WriteLine(m);
    }
}
