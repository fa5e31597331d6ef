// Stand-in for the Unity engine's objects, components, transforms and frames: only the members EvilTim,
// its example and its tests call, written from those callers. World is the stand-in's own (not engine API):
// it steps the frames that the engine's player loop would run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    /// <summary>
    /// A destroyed object compares equal to null, so that callers holding a stale reference see it
    /// gone, as in the engine.
    /// </summary>
    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        [NonSerialized] internal bool _destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, position, rotation);

        /// <summary>
        /// Destroys at once rather than at the end of the frame; nothing here reads an object in
        /// the same frame after destroying it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o._destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in World.Objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.Components)
                {
                    if (c is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            World.Objects.Add(this);
        }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _activeSelf = value;
            World.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// On an active object the new behaviour wakes at once; on an inactive one (a prefab) it
        /// waits until a copy of it is made active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            World.Wake(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c._gameObject = this;
            c.name = name;
            Components.Add(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            World.Objects.FindAll(go => go.activeInHierarchy && go.tag == tag).ToArray();

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb._awoken) mb.Send("OnDestroy");
            c._destroyed = true;
            Components.Remove(c);
        }

        /// <summary>
        /// Children go first, so that each OnDestroy still sees its parents in place.
        /// </summary>
        internal void DestroyTree()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            foreach (Component c in Components.ToArray()) RemoveComponent(c);
            transform.SetParent(null, false);
            _destroyed = true;
            World.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Awake, Start, Update, LateUpdate and OnDestroy are found by name, whatever their access, as the
    /// engine finds its messages.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        [NonSerialized] internal bool _awoken;
        [NonSerialized] internal bool _started;

        internal void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }
    }

    public class Transform : Component
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] private readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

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

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        /// <summary>
        /// Moving an object under an active parent wakes it, as activating it would.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
            World.Wake(gameObject);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The stand-in's own frame loop (not engine API): the example and the tests step it where the
    /// engine would run its player loop.
    /// </summary>
    public static class World
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>
        /// Above 0 while a copy is being assembled, so that nothing in it wakes before its fields
        /// are in place.
        /// </summary>
        internal static int Holding;

        /// <summary>
        /// One frame: pending Start calls, Update, agents walking, then LateUpdate, each on the
        /// enabled behaviours of active objects. Behaviours made during the frame join the next one.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = new List<Behaviour>();
            foreach (GameObject go in Objects)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.Components)
                {
                    if (c is Behaviour b) behaviours.Add(b);
                }
            }
            foreach (Behaviour b in behaviours)
            {
                if (b is MonoBehaviour mb && Live(mb) && !mb._started)
                {
                    mb._started = true;
                    mb.Send("Start");
                }
            }
            foreach (Behaviour b in behaviours)
            {
                if (b is MonoBehaviour mb && Live(mb)) mb.Send("Update");
            }
            foreach (Behaviour b in behaviours)
            {
                if (b is AI.NavMeshAgent agent && Live(agent)) agent.Walk(deltaTime);
            }
            foreach (Behaviour b in behaviours)
            {
                if (b is MonoBehaviour mb && Live(mb)) mb.Send("LateUpdate");
            }
        }

        /// <summary>
        /// Destroys every object of the scene between rounds. Hidden objects (such as the holder of
        /// the prefabs) stay, as they outlive scenes in the engine.
        /// </summary>
        public static void Clear()
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.transform.parent == null && (go.hideFlags & HideFlags.DontSave) == 0) Object.Destroy(go);
            }
        }

        private static bool Live(Behaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Wake(GameObject go)
        {
            if (Holding > 0 || !go.activeInHierarchy) return;
            foreach (Component c in go.Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb._awoken && c)
                {
                    mb._awoken = true;
                    mb.Send("Awake");
                }
            }
            for (int i = 0; i < go.transform.childCount; i++) Wake(go.transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Copies a prefab as the engine instantiates it: the same tree of objects and components, with
    /// references inside the tree pointing at the copies, serializable plain values copied rather
    /// than shared, and scripts' private fields left at their initial values.
    /// </summary>
    internal static class Cloner
    {
        public static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            World.Holding++;
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            }
            World.Holding--;
            World.Wake(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer, tag = original.tag, hideFlags = original.hideFlags };
            if (!original.activeSelf) go.SetActive(false);
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            for (int i = 0; i < original.transform.childCount; i++)
                CopyTree(original.transform.GetChild(i).gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>
        /// The engine keeps all of its own components' state and the public fields of scripts.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!engine && !f.IsPublic) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (!v.GetType().IsSerializable || v is Delegate) return v;
            object plain = Activator.CreateInstance(v.GetType(), true);
            CopyFields(v, plain, map);
            return plain;
        }
    }
}
