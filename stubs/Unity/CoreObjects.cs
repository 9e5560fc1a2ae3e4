// Stand-in for the Unity engine: objects, the live-object registry, game objects and components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public partial class Object : Il2CppObjectBase
    {
        static readonly List<Object> Live = new();
        static readonly List<Object> Doomed = new();
        internal bool destroyed;
        public Object() { Live.Add(this); }
        public virtual string name { get => _name; set => _name = value; }
        string _name = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && Dead(this);
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>Destroyed at the end of the frame (see EndOfFrame), as Unity does.</summary>
        public static void Destroy(Object o) { if (!Dead(o) && !Doomed.Contains(o)) Doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.Kill(); }
        /// <summary>There is one scene here and it is never unloaded, so every object already stays.</summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Host: call once at the end of every frame; runs the deferred Destroy calls.</summary>
        public static void EndOfFrame()
        {
            var d = Doomed.ToArray(); Doomed.Clear();
            foreach (var o in d) if (!Dead(o)) o.Kill();
        }

        internal virtual void Kill() { destroyed = true; }

        internal static IEnumerable<Object> All() { Live.RemoveAll(Dead); return Live.ToArray(); }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => All().OfType<T>().Where(o => includeInactive || o switch
            {
                GameObject g => g.activeInHierarchy,
                Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
                _ => true
            }).ToArray();

        /// <summary>A game object is copied with its whole hierarchy and components; anything else field by field.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)Copy(g);
            // A component is cloned by itself here; Unity instead copies the component's whole
            // game object and returns the matching component on the copy.
            var o = (T)original.CloneObject();
            o.destroyed = false; Live.Add(o);
            return o;
        }

        static GameObject Copy(GameObject g)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(g, null, map);
            root.name = g.name + "(Clone)";
            // Fields of copied components that point inside the copied hierarchy point at the copies.
            foreach (var o in map.Values)
                for (var t = o.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(o) is Object v && map.TryGetValue(v, out var nv))
                            f.SetValue(o, nv);
            return root;
        }

        static GameObject CopyTree(GameObject g, Transform parent, Dictionary<Object, Object> map)
        {
            var n = new GameObject(g.name, g.transform, parent) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
            n.activeSelf = g.activeSelf;
            map[g] = n; map[g.transform] = n.transform;
            foreach (var c in g.comps)
            {
                if (c is Transform) continue;
                var k = (Component)c.CloneObject();
                k.destroyed = false; k.go = n; Live.Add(k);
                n.comps.Add(k); map[c] = k;
            }
            foreach (var ch in g.transform.kids) CopyTree(ch.gameObject, n.transform, map);
            return n;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> comps = new();
        bool _active = true;
        public GameObject() : this("") { }
        public GameObject(string name) { this.name = name; comps.Add(new Transform { go = this }); }
        internal GameObject(string name, Transform like, Transform parent) : this(name)
        {
            transform.SetParent(parent, false);
            transform.localPosition = like.localPosition; transform.localRotation = like.localRotation; transform.localScale = like.localScale;
            if (parent == null) { transform.position = like.position; transform.rotation = like.rotation; }
        }
        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public SceneManagement.Scene scene => new(true);
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get => _active; internal set => _active = value; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the affected
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            // Nothing is called on the new component here; Unity calls Awake, and OnEnable if it
            // is enabled, at once when the object is active.
            var c = (Component)Activator.CreateInstance(t);
            c.go = this; comps.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : class => comps.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>(); Collect(this, includeInactive, list); return list.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> list) where T : class
        {
            if (!inactive && !g.activeInHierarchy) return;
            list.AddRange(g.comps.OfType<T>());
            foreach (var k in g.transform.kids) Collect(k.gameObject, inactive, list);
        }
        public T GetComponentInParent<T>() where T : class
        {
            // Inactive objects are searched too here, while Unity by default returns only
            // components on active objects.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }

        /// <summary>
        /// No OnDisable or OnDestroy is called on the components here, unlike Unity.
        /// </summary>
        internal override void Kill()
        {
            foreach (var k in transform.kids.ToArray()) k.gameObject.Kill();
            foreach (var c in comps) c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => go?.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go?.GetComponentsInChildren<T>(includeInactive) ?? new T[0];
        public T GetComponentInParent<T>() where T : class => go?.GetComponentInParent<T>();
        internal override void Kill()
        {
            // Destroying a Transform destroys its whole game object here; Unity refuses to destroy
            // a Transform and logs an error.
            if (this is Transform) { go?.Kill(); return; }
            go?.comps.Remove(this);
            destroyed = true;
        }
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour { }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All().OfType<T>().ToArray();
    }
}
