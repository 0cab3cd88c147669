// Stand-in for Unity's object model: Object identity and destruction, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, tags, Debug and Application logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        private string _name;
        public HideFlags hideFlags;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) { _name = value; }
        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Destroy takes effect at the end of the current frame (or after t seconds).
        public static void Destroy(Object obj, float t = 0f) { if (!(obj is null)) Frames.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (!(obj is null) && !obj.destroyed) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object here carries its whole root into the DontDestroy scene; Unity accepts
            // only root GameObjects and leaves a child in place with a warning.
            if (go != null) go.transform.root.gameObject.sceneData = SceneManager.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && !c.destroyed && (!(c is Behaviour b) || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Anything that is neither a GameObject nor a Component is copied shallowly with
            // MemberwiseClone, so it keeps the original's name and instance ID; Unity gives the
            // copy a new ID and a "(Clone)" name.
            if (source == null) return (T)original.MemberwiseClone();
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, parent, map);
            foreach (Object o in map.Values) if (o is Component c) Remap(c, map);
            copy.AwakeAll();
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            T copy = Instantiate(original, parent);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component).transform;
            t.position = position; t.rotation = rotation;
            return copy;
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            // Only a copy made with no parent gets the "(Clone)" suffix here; Unity adds it to the
            // copied root whether or not a parent is given.
            var copy = new GameObject(parent == null && map.Count == 0 ? source.name + "(Clone)" : source.name);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.tag = source.tag; copy.layer = source.layer;
            copy.activeSelf = source.activeSelf;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                clone.ResetCopy();
                Unserialized(clone);
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children.ToArray()) Clone(child.gameObject, copy.transform, map);
            return copy;
        }

        // A script's fields that Unity doesn't serialize (not public, or read-only) start in the
        // copy as in a new instance.
        private static void Unserialized(Component clone)
        {
            Type engine = typeof(Component), type = clone.GetType();
            if (type.Assembly == engine.Assembly) return;
            // Private fields marked SerializeField are reset here and public NonSerialized fields
            // are kept, both unlike Unity; a public field of a type Unity cannot serialize, such
            // as a Dictionary, shares the original's object instead of starting fresh.
            object fresh = Activator.CreateInstance(type, true);
            for (Type t = type; t.Assembly != engine.Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsPublic || f.IsInitOnly) f.SetValue(clone, f.GetValue(fresh));
        }

        // Fields of a copied component that point into the copied hierarchy point at the copies.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
                    else if (v is Object[] arr && arr.Any(x => x is not null && map.ContainsKey(x)))
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        [ThreadStatic] internal static GameObject Constructing;
        // The tags the game defines; any other tag is an error, as in Unity.
        internal static readonly HashSet<string> DefinedTags = new HashSet<string>
        {
            "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController",
            "PlayerBody", "Enemy", "EnemySpawn", "PhysicsProp", "InteractTrigger", "Aluminum", "Catwalk", "Concrete",
            "Grass", "Gravel", "Rock", "Snow", "Wood", "Carpet", "Metal", "Puddle", "Mud", "OutsideAINode", "AINode",
        };

        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        private string _tag = "Untagged";
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneData = SceneManager.ActiveScene;
            All.Add(this);
            // A Transform subclass in the list (such as RectTransform) is the object's transform.
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Attach(transformType);
            foreach (Type t in components) if (t != transformType) AddComponent(t);
        }

        internal static void CheckTag(string tag)
        {
            if (tag == null || !DefinedTags.Contains(tag)) throw new UnityException("Tag: " + tag + " is not defined.");
        }

        public string tag { get => _tag; set { CheckTag(value); _tag = value; } }
        public bool CompareTag(string tag) { CheckTag(tag); return _tag == tag; }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is ever sent here, though Unity sends them on activation
        /// changes; turning an object on only gives Awake to scripts that have not had it yet.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (value && activeInHierarchy) AwakeAll();
        }

        internal void AwakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b) b.AwakeOnce();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.AwakeAll();
        }

        private Component Attach(Type t)
        {
            GameObject before = Constructing;
            Constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(t, true);
                c.gameObject = this;
                components.Add(c);
                return c;
            }
            finally { Constructing = before; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            Component c = Attach(componentType);
            if (c is MonoBehaviour b && activeInHierarchy) b.AwakeOnce();
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too; Unity's GetComponentInParent without
            // includeInactive skips components on inactive GameObjects.
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        /// <summary>
        /// A name containing a slash is matched whole here; Unity's GameObject.Find reads it as a
        /// path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) { CheckTag(tag); return All.FirstOrDefault(g => g.activeInHierarchy && g._tag == tag); }
        public static GameObject[] FindGameObjectsWithTag(string tag) { CheckTag(tag); return All.Where(g => g.activeInHierarchy && g._tag == tag).ToArray(); }

        internal bool dying;

        internal override void DestroyNow()
        {
            if (dying) return;
            dying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null, true);
            All.Remove(this);
            destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Neither Awake nor OnEnable runs on the new instance here, unlike Unity's CreateInstance;
        /// the new() constraint, which Unity lacks, also demands a public parameterless
        /// constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        protected Component() { _gameObject = GameObject.Constructing; }

        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => _gameObject.transform;
        internal override string GetName() => _gameObject?.name;
        internal override void SetName(string value) { _gameObject.name = value; }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        internal virtual void ResetCopy() { destroyed = false; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform && !_gameObject.dying) { _gameObject.DestroyNow(); return; }
            _gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, started;
        internal Exception awakeError;

        // Unity finds Awake, Start, Update, LateUpdate and OnDestroy by name, whatever their access.
        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = m;
        }

        internal void SendMessage(string name)
        {
            MethodInfo m = Message(GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                // Any message that returns an IEnumerator is started as a coroutine here, Awake
                // and OnDestroy included; Unity runs Start that way but not Awake, Update,
                // LateUpdate or OnDestroy.
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                if (name == "Awake") awakeError = e.InnerException ?? e;
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal void AwakeOnce()
        {
            if (awoken) return;
            awoken = true;
            Live.Add(this);
            SendMessage("Awake");
        }

        internal override void ResetCopy() { base.ResetCopy(); awoken = false; started = false; }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Coroutine.StopAll(this);
            if (awoken) SendMessage("OnDestroy");
            Live.Remove(this);
            base.DestroyNow();
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            // Only position and rotation are kept when worldPositionStays is true; Unity also
            // adjusts localScale so the world scale stays the same.
            if (worldPositionStays) { position = pos; rotation = rot; }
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
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? l : _parent.TransformPoint(l);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = _parent == null ? p : _parent.InverseTransformPoint(p);
            l = Quaternion.Inverse(localRotation) * (l - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        // "a/b" looks for child a, then its child b.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack-trace argument is always an empty string here, and LogException puts the
        /// exception's full text into the condition; Unity passes the exception's type and message
        /// as the condition and the stack trace separately.
        /// </summary>
        internal static void Send(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Application.Send(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Send(message?.ToString(), LogType.Error);
        public static void LogException(Exception exception) => Application.Send(exception.ToString(), LogType.Exception);
    }
}
