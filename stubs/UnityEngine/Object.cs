// Stand-in for the Unity engine's object model: Object (destroyed equals null, Destroy,
// Instantiate, the find calls), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject,
// the SceneManagement Scene a GameObject lives in, and Resources.FindObjectsOfTypeAll.
// Every object is kept in a registry in creation order; Frames (Loop.cs) runs the messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Live objects in creation order (destroyed ones are taken out).
        internal static readonly List<Object> Live = new List<Object>();
        private static int s_NextId;

        internal bool m_Destroyed;
        internal int m_Id;
        private string m_Name = "";

        public Object()
        {
            m_Id = ++s_NextId;
            Live.Add(this);
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }

        private static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destroying ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { Frames.DestroyLater(obj, Time.time + t); return; }
            // With no delay the object is destroyed at once in this stub, before the caller's next
            // line runs, unlike Unity, where Destroy takes effect only after the current Update
            // loop, before rendering.
            DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform tr: Debug.LogError("Can't destroy Transform component of '" + tr.name + "'."); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only here; the mark is kept for anyone who asks.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroy = true;
        }

        // ---- finding ----
        private static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return true; // assets like clips and types
            if (!go.scene.IsValid()) return false;
            return includeInactive || go.activeInHierarchy;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in Live) if (o is T t && InScene(o, includeInactive)) return t;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Live.OfType<T>().Where(o => InScene(o, includeInactive)).ToArray();

        // ---- instantiating ----
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var newGos = new List<GameObject>();
            var newComps = new List<Component>();
            GameObject root = CloneGo(srcGo, map, newGos, newComps);
            root.name = srcGo.name + "(Clone)";
            foreach (var c in newComps) Remap(c, map);

            // Placed before Awake runs, as Unity does.
            Transform rt = root.transform;
            Vector3 srcPos = srcGo.transform.position; Quaternion srcRot = srcGo.transform.rotation;
            rt.m_Parent = parent;
            if (parent != null) parent.m_Children.Add(rt);
            if (pos.HasValue) rt.SetPositionAndRotation(pos.Value, rot.Value);
            else if (parent == null || worldStays) rt.SetPositionAndRotation(srcPos, srcRot);

            Frames.Refresh(root);
            return map[original];
        }

        private static GameObject CloneGo(GameObject src, Dictionary<Object, Object> map, List<GameObject> gos, List<Component> comps)
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, unlike
            // Unity's Instantiate, which copies only serialized fields and leaves the rest at
            // their initial values.
            var go = (GameObject)src.MemberwiseClone();
            go.Register();
            go.m_Asset = false;
            go.m_DontDestroy = false;
            go.m_Components = new List<Component>();
            map[src] = go;
            gos.Add(go);
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                var cc = (Component)c.MemberwiseClone();
                cc.Register();
                cc.m_GameObject = go;
                cc.Cloned();
                go.m_Components.Add(cc);
                map[c] = cc;
                comps.Add(cc);
            }
            var t = (Transform)map[src.transform];
            go.m_Transform = t;
            t.m_Children = new List<Transform>();
            foreach (var child in src.transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                var cg = CloneGo(child.gameObject, map, gos, comps);
                cg.transform.m_Parent = t;
                t.m_Children.Add(cg.transform);
            }
            return go;
        }

        private void Register()
        {
            m_Id = ++s_NextId;
            m_Destroyed = false;
            Live.Add(this);
        }

        // Points a clone's references into the original hierarchy at the clones, as Unity does for
        // serialized fields; arrays and lists are copied so clone and original don't share them.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !f.FieldType.IsArray && !IsList(f.FieldType) && !IsSet(f.FieldType)) continue;
                    object v = f.GetValue(c);
                    if (v == null) continue;
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array arr)
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) copy.SetValue(ne, i);
                        f.SetValue(c, copy);
                    }
                    else if (IsList(v.GetType()))
                    {
                        var src = (IList)v;
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in src) copy.Add(e is Object eo && map.TryGetValue(eo, out var ne) ? ne : e);
                        f.SetValue(c, copy);
                    }
                    else if (IsSet(v.GetType()))
                    {
                        // Dictionaries, sets and queues get their own copy too, so clones never share state.
                        var ctor = v.GetType().GetConstructors().FirstOrDefault(k =>
                            k.GetParameters().Length == 1 && k.GetParameters()[0].ParameterType.IsInterface
                            && k.GetParameters()[0].ParameterType.IsAssignableFrom(v.GetType()));
                        if (ctor != null) f.SetValue(c, ctor.Invoke(new[] { v }));
                    }
                }
            }
        }
        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        private static bool IsSet(Type t) => t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>)
            || t.GetGenericTypeDefinition() == typeof(HashSet<>) || t.GetGenericTypeDefinition() == typeof(Queue<>));
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Frames.Send(so, "Awake");
            Frames.Send(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        // Everything loaded: inactive scene objects and prefab assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_Asset;
        internal bool m_DontDestroy;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag that
        /// is not defined is assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_Asset) return false;
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public Scene scene => new Scene(m_Destroyed || m_Asset ? 0 : 1);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Frames.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_Transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Behaviour b) Frames.Track(b);
            Frames.Refresh(this, c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in m_Transform.m_Children.ToArray())
                if (!ch.m_Destroyed)
                    foreach (var g in ch.m_GameObject.Subtree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => Subtree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (var o in Live)
                    if (o is GameObject g && g.m_Transform.m_Parent == null && g.activeInHierarchy && g.name == first)
                    {
                        if (slash < 0) return g;
                        var t = g.m_Transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var o in Live) if (o is GameObject g && g.activeInHierarchy && g.name == name) return g;
            return null;
        }
        /// <summary>
        /// An undefined tag gives an empty array in this stub, unlike Unity, which throws for a tag
        /// that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live.OfType<GameObject>().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        internal void DestroyHierarchy()
        {
            // Children first (leaves then parents), each object's behaviours disabled then destroyed.
            foreach (var ch in m_Transform.m_Children.ToArray()) if (!ch.m_Destroyed) ch.m_GameObject.DestroyHierarchy();
            foreach (var c in m_Components.ToArray()) if (c is Behaviour b) Frames.Disable(b, destroying: true);
            foreach (var c in m_Components.ToArray()) { if (c is MonoBehaviour mb) Frames.DestroyMessage(mb); c.MarkDestroyed(); }
            var p = m_Transform.m_Parent;
            if (p != null && !p.m_Destroyed) p.m_Children.Remove(m_Transform);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        // A MemberwiseClone made by Instantiate: fresh engine state for the copy.
        internal virtual void Cloned() { }

        internal void DestroyComponent()
        {
            if (this is Behaviour b) Frames.Disable(b, destroying: true);
            if (this is MonoBehaviour mb) Frames.DestroyMessage(mb);
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (m_GameObject != null) Frames.Refresh(m_GameObject, this); }
        }
        internal override void Cloned() { base.Cloned(); Frames.Track(this); }
    }
}

namespace UnityEngine.SceneManagement
{
    // One scene; objects marked as assets (prefabs) are in none.
    public struct Scene
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public bool IsValid() => m_Handle != 0;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }
}
