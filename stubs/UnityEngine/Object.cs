// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour.
// Plain: components live in lists, Instantiate copies a hierarchy (Unity's serialization rules, lists copied),
// Awake/OnEnable/Start/OnDestroy are called as Unity calls them, Destroy takes effect at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool _destroyed;
        internal bool _pendingDestroy;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj._pendingDestroy) return;
            if (t > 0f) { Engine.Later(Time.time + t, () => Destroy(obj)); return; }
            obj._pendingDestroy = true;
            Engine.DestroyAtEndOfFrame(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here and any object is destroyed at once,
        /// whereas Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }
        /// <summary>
        /// Empty in this stub, whereas Unity keeps the target's root object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sortMode argument is ignored in this stub, unlike Unity, which orders the results by
        /// instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Engine.Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t._gameObject = this;
            _components.Add(t);
            Engine.Register(this);
            foreach (var c in components) AddComponent(c);
        }
        internal GameObject(bool bare) { }

        public GameObject gameObject => this;
        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null ? !Engine.IsAssetRoot(this) : transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Always gives a default Scene in this stub, whereas Unity gives the scene the object
        /// actually belongs to.
        /// </summary>
        public Scenes.Scene scene => default;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (!before && after) Engine.Activate(this);
            else if (before && !after) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            if (c is Transform nt)
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                var old = transform;
                nt.localPosition = old.localPosition; nt.localRotation = old.localRotation; nt.localScale = old.localScale;
                nt._parent = old._parent; nt._children.AddRange(old._children);
                foreach (var ch in nt._children) ch._parent = nt;
                if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = nt;
                _components[0] = nt;
                return nt;
            }
            _components.Add(c);
            // The loop body is empty, so required components are never added here, unlike Unity,
            // which adds any component named by RequireComponent that the object does not already
            // have.
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true)) { }
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => _components.FirstOrDefault(c => !c._destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => _components.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => Walk(false).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// The includeInactive argument is ignored here and inactive parents are searched too,
        /// whereas Unity skips inactive objects when it is false.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// The includeInactive argument is ignored here as well, so inactive parents always
        /// contribute, unlike Unity.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !_activeSelf) yield break;
            yield return this;
            foreach (var child in transform._children.ToArray())
                foreach (var g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                var root = Engine.Roots().FirstOrDefault(g => g.activeInHierarchy && g.name == parts[0]);
                return root?.transform.Find(parts[1])?.gameObject;
            }
            return Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        /// <summary>
        /// A tag that was never defined simply gives an empty array in this stub, unlike Unity,
        /// which throws for an undefined tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.AllGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        /// <summary>
        /// The options argument is ignored, so a missing receiver passes silently here, whereas
        /// Unity logs an error under RequireReceiver when no component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour) Engine.Call(c, methodName, value);
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.tag == t;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy && _awoken) Engine.Call(this, value ? "OnEnable" : "OnDisable", null);
            }
        }
        internal bool _awoken;
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        public bool useGUILayout = true;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => Engine.StartCoroutine(this, (IEnumerator)Engine.Call(this, methodName, null));
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking() => Engine.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        /// <summary>
        /// A root object always reports index 0 here, whereas Unity gives its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        /// <summary>
        /// Does nothing for a root object in this stub, whereas Unity reorders the scene's root
        /// objects.
        /// </summary>
        public void SetSiblingIndex(int i) { if (_parent == null) return; _parent._children.Remove(this); _parent._children.Insert(Math.Min(i, _parent._children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            if (_parent != null) _parent._children.Remove(this); else Engine.Unroot(gameObject);
            _parent = p;
            if (p != null) p._children.Add(this); else Engine.Root(gameObject);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : scale.x, ps.y != 0 ? scale.y / ps.y : scale.y, ps.z != 0 ? scale.z / ps.z : scale.z);
            }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) Engine.Activate(gameObject);
            else if (wasActive && !isActive) Engine.Deactivate(gameObject);
        }
        public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null); }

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
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 1e-9f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void Rotate(Vector3 euler, Space space = Space.Self) { var q = Quaternion.Euler(euler); if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void Translate(Vector3 d) => position += rotation * d;

        public Transform Find(string n)
        {
            var parts = n.Split('/');
            Transform cur = this;
            foreach (var part in parts)
            {
                if (part == "" ) continue;
                if (part == "..") { cur = cur._parent; if (cur == null) return null; continue; }
                cur = cur._children.FirstOrDefault(c => c.gameObject.name == part);
                if (cur == null) return null;
            }
            return cur;
        }
        public Transform FindChild(string n) => Find(n);
    }

    /// <summary>
    /// Holds position, rotation and scale rather than the sixteen matrix elements Unity's Matrix4x4
    /// stores, so arbitrary matrices, including projections, cannot be represented.
    /// </summary>
    public struct Matrix4x4
    {
        public Vector3 p; public Quaternion r; public Vector3 s;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { p = pos, r = q, s = s };
        public Vector3 MultiplyPoint3x4(Vector3 v) => p + r * Vector3.Scale(s, v);
        /// <summary>
        /// No perspective divide is done here, unlike Unity's MultiplyPoint, which divides by the w
        /// component.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 v) => MultiplyPoint3x4(v);
        public Vector3 MultiplyVector(Vector3 v) => r * Vector3.Scale(s, v);
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
    }

    namespace Scenes
    {
        /// <summary>
        /// Always named "main" and always valid here, whereas Unity gives the real scene's name and
        /// reports a default Scene as invalid.
        /// </summary>
        public struct Scene { public string name => "main"; public bool IsValid() => true; }
    }

    // The copy that Instantiate makes: Unity's serialization rules (public and [SerializeField] fields;
    // lists, arrays and [Serializable] classes copied; references inside the copied hierarchy remapped).
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?._gameObject;
            if (srcRoot == null)
            {
                if (original is Material mat) return new Material(mat) { name = mat.name + "(Clone)" };
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var created = new List<GameObject>();
            var root = CopyTree(srcRoot, map, created);
            root.name = srcRoot.name + "(Clone)";
            var pairs = map.Where(kv => kv.Key is Component).ToList();
            foreach (var kv in pairs)
                if (!(kv.Key is Transform) || kv.Key is RectTransform) CopyFields(kv.Key, kv.Value, map);
            var t = root.transform;
            var st = srcRoot.transform;
            if (pos.HasValue)
            {
                if (parent != null) { t._parent = parent; parent._children.Add(t); }
                t.position = pos.Value; t.rotation = rot.Value;
            }
            else if (parent != null)
            {
                t._parent = parent; parent._children.Add(t);
                if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            else { t.localPosition = st.position; t.localRotation = st.rotation; }
            if (t._parent == null) Engine.Root(root);
            foreach (var go in created) Engine.Register(go, go == root && t._parent == null);
            if (root.activeInHierarchy) Engine.Activate(root);
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<GameObject> created)
        {
            var go = new GameObject(true) { name = src.name, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go._activeSelf = src._activeSelf;
            created.Add(go);
            map[src] = go;
            foreach (var c in src._components)
            {
                if (c._destroyed) continue;
                Component n;
                if (c is Transform st)
                {
                    var t = (Transform)Activator.CreateInstance(st.GetType(), true);
                    t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
                    n = t;
                }
                else
                {
                    n = (Component)Activator.CreateInstance(c.GetType(), true);
                    if (c is Behaviour b) ((Behaviour)n).enabled = b.enabled;
                }
                n._gameObject = go;
                go._components.Add(n);
                map[c] = n;
            }
            foreach (var child in src.transform._children)
            {
                var cc = CopyTree(child.gameObject, map, created);
                cc.transform._parent = go.transform;
                go.transform._children.Add(cc.transform);
            }
            return go;
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] Serialized(Type type)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)) continue;
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsNotSerialized || fi.IsInitOnly) continue;
                        if (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!Copyable(fi.FieldType)) continue;
                        list.Add(fi);
                    }
                }
                return Fields[type] = list.ToArray();
            }
        }

        private static bool Copyable(Type t)
        {
            // Any struct passes here, whereas Unity only serializes custom structs that are marked
            // Serializable.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            return t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var fi in Serialized(src.GetType()))
                fi.SetValue(dst, Copy(fi.GetValue(src), map));
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (t.IsValueType)
            {
                var fs = Serialized(t);
                if (fs.Length == 0) return v;
                object boxed = v;
                foreach (var fi in fs) fi.SetValue(boxed, Copy(fi.GetValue(boxed), map));
                return boxed;
            }
            // Serializable class instances shared by several fields stay shared in the copy here,
            // whereas Unity's serializer, without SerializeReference, writes each field's object
            // inline, so the clone gets separate copies.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (v is IList list && t.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in list) nl.Add(Copy(e, map));
                return nl;
            }
            var copy = MemberwiseCloneMethod.Invoke(v, null);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the instance in this stub, whereas Unity also calls Awake and OnEnable
        /// on the new ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
