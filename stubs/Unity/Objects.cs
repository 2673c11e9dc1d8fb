// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, RectTransform, Behaviour, MonoBehaviour, ScriptableObject): a plain transform
// hierarchy with local/world position, rotation and scale, components on game objects, Unity's
// "destroyed equals null", Instantiate copying a hierarchy, and the Awake/OnEnable/OnDisable/
// OnDestroy/Start/Update/LateUpdate messages the engine sends. No renderer, no scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every Object joins one shared Live list on construction and leaves it in MarkDestroyed, and
    /// FindObjectsByType and RunBehaviours read that list. A GameObject always keeps its Transform
    /// at components[0]. Lifecycle messages go through Messages, which calls methods by name on
    /// MonoBehaviours only. SetActive and SetParent take a snapshot of activeInHierarchy for the
    /// subtree beforehand, and ActivityChanged sends Awake/OnEnable or OnDisable to each object
    /// whose state changed.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        readonly int _id = ++_nextId;
        string _name = "";

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? ReferenceEquals(this, u) : o is null && IsNull(this);
        public override int GetHashCode() => _id;

        /// <summary>Copy of an asset (mesh, material, texture …); game objects copy their hierarchy instead.</summary>
        protected virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.destroyed = false;
            lock (Live) Live.Add(c);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Instantiate(original);
            var t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return c;
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneHierarchy(go, parent, worldPositionStays, out _);
            if (original is Component comp)
            {
                var root = GameObject.CloneHierarchy(comp.gameObject, parent, worldPositionStays, out var map);
                return map[comp];
            }
            var copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Destruction happens at once in this stub, so OnDisable and OnDestroy run inside the
        /// call. In Unity, Destroy defers destruction to the end of the current frame, and the
        /// object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay is ignored here and the object is destroyed at once, whereas Unity waits the
        /// given number of seconds first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject g: g.DestroyTree(); break;
                case Transform t: throw new InvalidOperationException("Can't destroy Transform component of '" + t.name + "'.");
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        internal void MarkDestroyed() { destroyed = true; lock (Live) Live.Remove(this); }
        /// <summary>
        /// Does nothing in this stub; in Unity the target's root object is kept alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored, so results come in the order of the Live list even when
        /// InstanceID is asked for, unlike Unity, which then sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            AllLive<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        internal static List<T> AllLive<T>() { lock (Live) return Live.OfType<T>().ToList(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, while Unity calls both on a
        /// ScriptableObject created this way.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        public int layer;
        /// <summary>
        /// Any string can be assigned in this stub, while Unity throws when a tag is set that is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; components.Add(new Transform { gameObjectRef = this }); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Snapshot();
            _activeSelf = value;
            Messages.ActivityChanged(before);
        }

        /// <summary>Every game object in this subtree with its activeInHierarchy now.</summary>
        internal List<(GameObject, bool)> Snapshot() => transform.SelfAndDescendants().Select(t => (t.gameObject, t.gameObject.activeInHierarchy)).ToList();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform r) return r;
                var old = transform; var rt = new RectTransform { gameObjectRef = this };
                rt.TakeOver(old); components[0] = rt; old.MarkDestroyed();
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            components.Add(c);
            if (activeInHierarchy) { Messages.Awake(c); Messages.Enable(c); }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy && c is Behaviour b && b.enabled) Messages.Send(c, "OnDisable");
            if (c.awoken) Messages.Send(c, "OnDestroy");
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            var all = transform.SelfAndDescendants().ToList();
            foreach (var t in all)
                if (t.gameObject.activeInHierarchy)
                    foreach (var b in t.gameObject.components.OfType<Behaviour>().ToList()) if (b.enabled && b.awoken) Messages.Send(b, "OnDisable");
            foreach (var t in all)
                foreach (var c in t.gameObject.components.ToList()) if (c.awoken) Messages.Send(c, "OnDestroy");
            transform.SetParentRaw(null);
            foreach (var t in all) { foreach (var c in t.gameObject.components) c.MarkDestroyed(); t.gameObject.MarkDestroyed(); }
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var root = CloneNode(src, map);
            root.name = src.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>().ToList()) RemapFields(c, map);
            if (parent != null)
            {
                if (worldStays) { root.transform.SetParent(parent, true); root.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation); }
                else root.transform.SetParentRaw(parent);
            }
            if (root.activeInHierarchy)
                foreach (var t in root.transform.SelfAndDescendants())
                    if (t.gameObject.activeInHierarchy)
                        foreach (var c in t.gameObject.components.ToList()) { Messages.Awake(c); Messages.Enable(c); }
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, _activeSelf = src._activeSelf, hideFlags = src.hideFlags };
            if (src.transform is RectTransform) g.AddComponent(typeof(RectTransform));
            g.transform.CopyLocal(src.transform);
            map[src] = g; map[src.transform] = g.transform;
            foreach (var c in src.components.Skip(1))
            {
                var copy = c.CloneComponent();
                copy.gameObjectRef = g; g.components.Add(copy); map[c] = copy;
            }
            foreach (var child in src.transform.children.ToList())
                CloneNode(child.gameObject, map).transform.SetParentRaw(g.transform);
            return g;
        }

        /// <summary>References to objects inside the copied hierarchy are pointed at their copies.</summary>
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var n = (Array)a.Clone();
                        for (int i = 0; i < n.Length; i++) if (n.GetValue(i) is Object e && map.TryGetValue(e, out var m)) n.SetValue(m, i);
                        f.SetValue(c, n);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) n.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        f.SetValue(c, n);
                    }
                }
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        internal bool awoken, started;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name ?? ""; set { if (gameObjectRef != null) gameObjectRef.name = value; } }
        public string tag => gameObject.tag;
        protected internal virtual Component CloneComponent()
        {
            var c = (Component)MemberwiseClone(); c.awoken = c.started = false; c.ResetClone();
            // As in Unity, a field marked [NonSerialized] is not copied.
            for (var t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsNotSerialized) f.SetValue(c, null);
            return c;
        }
        void ResetClone() { destroyed = false; lock (Live) Live.Add(this); }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.tag == t;
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float waitUntil;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The routine starts even when the game object is inactive; Unity refuses in that case,
        /// logs an error and does not run it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            if (Messages.Step(co)) Messages.Coroutines.Add(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) => Messages.Coroutines.Remove(co);
        public void StopAllCoroutines() => Messages.Coroutines.RemoveAll(c => c.owner == this);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void CopyLocal(Transform s) { localPosition = s.localPosition; localRotation = s.localRotation; localScale = s.localScale; }
        internal virtual void TakeOver(Transform old)
        {
            CopyLocal(old);
            parentRef = old.parentRef;
            if (parentRef != null) parentRef.children[parentRef.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentRef = this;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal void SetParentRaw(Transform p)
        {
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            var before = gameObject.Snapshot();
            var pos = position; var rot = rotation; var scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Messages.ActivityChanged(before);
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentRef != null ? parentRef.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentRef != null ? parentRef.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = parentRef != null ? parentRef.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentRef != null ? parentRef.rotation * localRotation : localRotation;
            set => localRotation = parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value;
        }
        public Vector3 lossyScale => parentRef != null ? Vector3.Scale(parentRef.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRef) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentRef != null ? parentRef.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i)
        {
            if (parentRef == null) return;
            var l = parentRef.children; l.Remove(this); l.Insert(Math.Clamp(i, 0, l.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;
        Vector2 ParentSize => parentRef is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var size = new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }

    /// <summary>The engine's message dispatch: lifecycle calls by name, found by reflection like
    /// Unity does, with exceptions logged rather than thrown.</summary>
    internal static class Messages
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, name)] = m;
        }

        internal static bool Has(Component c, string name) => c is MonoBehaviour && Find(c.GetType(), name) != null;

        internal static void Send(Component c, string name)
        {
            if (!(c is MonoBehaviour)) return;
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[Unity] Exception in {c.GetType().Name}.{name}: {e.InnerException}"); }
        }

        internal static void Awake(Component c) { if (c.awoken) return; c.awoken = true; Send(c, "Awake"); }
        internal static void Enable(Component c) { if (c is Behaviour b && b.enabled && !c.destroyed) Send(c, "OnEnable"); }

        internal static void ActivityChanged(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                if (go.destroyed) continue;
                bool now = go.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in go.components.ToList())
                {
                    if (now) { Awake(c); Enable(c); }
                    else if (c is Behaviour b && b.enabled && c.awoken) Send(c, "OnDisable");
                }
            }
        }

        /// <summary>Runs one coroutine until its next yield; false once it has finished.</summary>
        internal static bool Step(Coroutine co)
        {
            if (Time.time < co.waitUntil) return true;
            while (co.stack.Count > 0)
            {
                var it = co.stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine("[Unity] Exception in coroutine: " + e); return false; }
                if (!more) { co.stack.Pop(); continue; }
                // Only a yielded IEnumerator is run as a nested routine; a yielded Coroutine
                // object from StartCoroutine falls through as a one-frame wait here, whereas Unity
                // resumes the caller only after that coroutine finishes.
                if (it.Current is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (it.Current is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                return true;
            }
            return false;
        }

        internal static void RunBehaviours(string name)
        {
            foreach (var mb in Object.AllLive<MonoBehaviour>())
            {
                if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                if (name == "Update" && !mb.started) { mb.started = true; Send(mb, "Start"); }
                if (!mb.destroyed && mb.isActiveAndEnabled) Send(mb, name);
            }
        }

        internal static void RunCoroutines()
        {
            foreach (var co in Coroutines.ToList())
                if (co.owner == null || !co.owner.isActiveAndEnabled || !Step(co)) Coroutines.Remove(co);
        }
    }
}
