// Stand-in for the Unity engine (UnityEngine): the object model (Object, GameObject, Component, Behaviour, MonoBehaviour), for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    /// <summary>
    /// Base of every engine object. Every object made is live until destroyed; Destroy takes effect
    /// at the end of the frame (as in Unity), DestroyImmediate at once. A destroyed object compares
    /// equal to null.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        static readonly List<Object> all = new List<Object>();
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        static int nextId;
        static int deadCount;

        int id;
        string objName;
        internal bool destroyed;
        /// <summary>True for resources (prefabs and other assets): not in a scene, not found by FindObjectsOfType.</summary>
        internal bool isAsset;

        public Object()
        {
            Register();
        }

        void Register()
        {
            id = ++nextId;
            destroyed = false;
            all.Add(this);
        }

        public virtual string name
        {
            get => objName ?? "";
            set => objName = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool ax = Alive(x), ay = Alive(y);
            if (!ax || !ay) return !ax && !ay;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- creation ----

        /// <summary>
        /// Copies a non-GameObject asset (mesh, material...). The default is a shallow field copy;
        /// types with mutable data (arrays, lists) override it to copy that data.
        /// </summary>
        protected virtual Object CloneObject() => (Object)MemberwiseClone();

        internal Object CloneAndRegister() => CloneObject().ReRegister();

        /// <summary>Gives a fresh copy (made by MemberwiseClone) its own identity in the live set.</summary>
        internal Object ReRegister()
        {
            Register();
            isAsset = false;
            return this;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent);

        static Object InstantiateCore(Object original, Transform parent)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return GameObject.CloneHierarchy(go, parent);
                case Component c:
                    {
                        GameObject copy = GameObject.CloneHierarchy(c.gameObject, parent, c, out Component match);
                        return match ?? (Object)copy;
                    }
                default:
                    {
                        Object copy = original.CloneAndRegister();
                        copy.name = original.name + "(Clone)";
                        return copy;
                    }
            }
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys at the end of this frame, or after t seconds of game time.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            pending.Add((obj, t > 0f ? Time.time + t : float.NegativeInfinity));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) return; // a Transform goes only with its GameObject
            obj.OnDestroyed();
        }

        /// <summary>Marks this object dead. GameObjects and components extend it to take their parts along.</summary>
        internal virtual void OnDestroyed()
        {
            destroyed = true;
            deadCount++;
            if (deadCount > 256 && deadCount > all.Count / 2)
            {
                all.RemoveAll(o => o.destroyed);
                deadCount = 0;
            }
        }

        /// <summary>Runs the destroys that are due (called by the frame loop).</summary>
        internal static void FlushDestroys()
        {
            if (pending.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].at <= now)
                {
                    due.Add(pending[i].obj);
                    pending.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--) DestroyNow(due[i]);
        }

        /// <summary>Keeps a root GameObject (or the root one of a component) through scene changes; assets outlive scenes anyway.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null && go.transform.parent == null) go.keepOnLoad = true;
        }

        /// <summary>A scene change: destroys every live root GameObject of the scene (with its hierarchy) not kept by DontDestroyOnLoad.</summary>
        internal static void DestroyScene()
        {
            foreach (Object o in all.ToArray())
                if (o is GameObject g && Alive(g) && !g.isAsset && !g.keepOnLoad && g.transform.parent == null) DestroyNow(g);
        }

        // ---- lookup ----

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppReferenceArray<T>(Find<T>(false, false));

        internal static T[] Find<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var list = new List<T>();
            for (int i = 0; i < all.Count; i++)
            {
                if (!(all[i] is T t) || t.destroyed) continue;
                if (!includeAssets && t.isAsset) continue;
                if (!includeInactive)
                {
                    if (t is GameObject g && !g.activeInHierarchy) continue;
                    if (t is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                }
                list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>Forgets every object and pending destroy (for tests).</summary>
        internal static void ResetAll()
        {
            foreach (var o in all) o.destroyed = true;
            all.Clear();
            pending.Clear();
            deadCount = 0;
        }
    }

    /// <summary>A data asset: an Object that is not in a scene.</summary>
    public class ScriptableObject : Object
    {
        public ScriptableObject() { isAsset = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform tr;
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            tr = new Transform();
            Attach(tr);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => tr;

        public GameObject gameObject => this;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = tr; t != null; t = t.parentRaw)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value) => active = value;

        public Scene scene => isAsset ? default : SceneManager.GetActiveScene();

        // ---- components ----

        void Attach(Component c)
        {
            c.go = this;
            c.isAsset = isAsset;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return tr;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            return c;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (T t in Collect<T>(tr, includeInactive, true)) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(tr, includeInactive, false).ToArray();

        internal static List<T> Collect<T>(Transform root, bool includeInactive, bool firstOnly)
        {
            var list = new List<T>();
            CollectInto(root, includeInactive, firstOnly, list);
            return list;
        }

        static bool CollectInto<T>(Transform t, bool includeInactive, bool firstOnly, List<T> list)
        {
            GameObject g = t.gameObject;
            if (!includeInactive && !g.activeInHierarchy) return false;
            foreach (Component c in g.components)
            {
                if (c is T found && !c.destroyed)
                {
                    list.Add(found);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t.ChildList)
                if (CollectInto(child, includeInactive, firstOnly, list)) return true;
            return false;
        }

        // ---- creation ----

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }

        internal static GameObject CloneHierarchy(GameObject original, Transform parent)
            => CloneHierarchy(original, parent, null, out _);

        /// <summary>
        /// Copies a GameObject with all its components and children. References between objects of
        /// the copied hierarchy (component fields and arrays) are pointed at the copies, as Unity does.
        /// </summary>
        internal static GameObject CloneHierarchy(GameObject original, Transform parent, Component wanted, out Component wantedCopy)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(original, map);
            root.name = original.name + "(Clone)";
            Transform ot = original.transform;
            if (parent != null) root.transform.SetParent(parent, false);
            else
            {
                root.transform.localPosition = ot.position;
                root.transform.localRotation = ot.rotation;
                root.transform.localScale = ot.lossyScale;
            }
            foreach (Object copy in map.Values)
                if (copy is Component c && !(c is Transform)) Remap(c, map);
            wantedCopy = wanted != null && map.TryGetValue(wanted, out Object w) ? (Component)w : null;
            return root;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer, tag = src.tag, active = src.active, hideFlags = src.hideFlags };
            map[src] = dst;
            map[src.tr] = dst.tr;
            dst.tr.localPosition = src.tr.localPosition;
            dst.tr.localRotation = src.tr.localRotation;
            dst.tr.localScale = src.tr.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = c.CloneForInstantiate();
                dst.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.tr.ChildList)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.tr.SetParent(dst.tr, false);
            }
            return dst;
        }

        const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            c.RemapAfterClone(o => o != null && map.TryGetValue(o, out Object m) ? m : o);
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(AllInstance))
                {
                    if (f.IsInitOnly) continue;
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object m)) f.SetValue(c, m);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        if (!(f.GetValue(c) is Array arr)) continue;
                        Array copy = null;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            if (arr.GetValue(i) is Object o && map.TryGetValue(o, out Object m))
                            {
                                copy ??= (Array)arr.Clone();
                                copy.SetValue(m, i);
                            }
                        }
                        if (copy != null) f.SetValue(c, copy);
                    }
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in tr.ChildList.ToArray()) DestroyNow(child.gameObject);
            foreach (Component c in components.ToArray())
                if (!(c is Transform)) DestroyNow(c);
            tr.DetachFromParent();
            tr.MarkDead();
            base.OnDestroyed();
        }

        /// <summary>Set by DontDestroyOnLoad: a scene change leaves this root object alive.</summary>
        internal bool keepOnLoad;

        /// <summary>Marks this hierarchy as a resource (prefab): out of the scene and out of FindObjectsOfType.</summary>
        internal void MarkAsset()
        {
            isAsset = true;
            foreach (Component c in components) c.isAsset = true;
            foreach (Transform child in tr.ChildList) child.gameObject.MarkAsset();
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go?.transform;

        public override string name
        {
            get => go != null ? go.name : base.name;
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public string tag
        {
            get => go?.tag;
            set { if (go != null) go.tag = value; }
        }

        public T GetComponent<T>() => go != null ? go.GetComponent<T>() : default;

        public T GetComponentInChildren<T>(bool includeInactive = false) => go != null ? go.GetComponentInChildren<T>(includeInactive) : default;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            go != null ? go.GetComponentsInChildren<T>(includeInactive) : Array.Empty<T>();

        /// <summary>
        /// Makes the copy of this component that Instantiate attaches to the cloned GameObject.
        /// The default copies every field (shallow); a component with mutable data of its own
        /// (lists, arrays it alone owns) overrides this to copy that data too. References to other
        /// objects of the cloned hierarchy are re-pointed afterwards.
        /// </summary>
        protected virtual Component CloneComponent() => (Component)MemberwiseClone();

        /// <summary>For references Instantiate can't see in fields or arrays (e.g. inside structs): map each to its copy.</summary>
        internal virtual void RemapAfterClone(Func<Object, Object> map) { }

        internal Component CloneForInstantiate()
        {
            Component copy = CloneComponent();
            copy.go = null;
            return (Component)copy.ReRegister();
        }

        internal override void OnDestroyed()
        {
            go?.RemoveComponent(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
