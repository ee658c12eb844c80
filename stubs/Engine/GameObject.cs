// Stand-in for Unity's UnityEngine.GameObject: a named node with a Transform and components, active state,
// layer and tag; AddComponent runs Awake and OnEnable as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool DontDestroy;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            AttachComponent(rect ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            All.Add(this);
            AttachComponent(transform);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string value) => tag == value;
        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneOf(this);

        public static GameObject Find(string name)
        {
            foreach (GameObject go in All)
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (go.transform.parent == null && go.name == path.Substring(0, slash))
                    {
                        Transform found = go.transform.Find(path.Substring(slash + 1));
                        if (found != null) return found.gameObject;
                    }
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) HierarchyActiveChanged(activeInHierarchy);
        }

        internal void HierarchyActiveChanged(bool active)
        {
            foreach (Component c in Components.ToArray())
                if (c is Behaviour b) b.ActiveChanged(active);
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.HierarchyActiveChanged(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(type) != null) return null;
            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            if (component is Behaviour behaviour) behaviour.Added();
            return component;
        }

        void AttachComponent(Component component)
        {
            component.AttachTo(this);
            Components.Add(component);
            if (component is Transform t) transform = t;
        }

        void ReplaceTransform(RectTransform rect)
        {
            Transform old = transform;
            rect.CopyFrom(old);
            Components[Components.IndexOf(old)] = rect;
            rect.AttachTo(this);
            transform = rect;
            old.Destroyed = true;
        }

        internal void RemoveComponent(Component component) => Components.Remove(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            bool active = activeInHierarchy;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
                if (c is Behaviour b) b.Teardown(active);
            foreach (Component c in Components) c.Destroyed = true;
            transform.DetachFromParent();
            Destroyed = true;
            All.Remove(this);
        }
    }

    /// <summary>Copies a GameObject hierarchy for Instantiate, pointing references inside it at the copies.</summary>
    static class GameObjectCloner
    {
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object made in map.Values)
                if (made is Component c) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Object made in map.Values)
                if (made is Behaviour b) b.Added();
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)source.transform.MemberwiseCloneObject();
            transform.ResetLinks();
            var go = new GameObject(source.name, transform) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            map[source.transform] = transform;
            foreach (Component c in source.Components)
            {
                if (c is Transform || c.Destroyed) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // and runs no constructor or field initializer. Unity's Instantiate copies only
                // serialized fields onto a freshly constructed component, so non-serialized fields
                // start from their initial values there.
                var clone = (Component)c.MemberwiseCloneObject();
                clone.AttachTo(go);
                go.Components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(transform, false);
            return go;
        }

        static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType.IsValueType || field.IsInitOnly && field.FieldType.IsArray) continue;
                    object value = field.GetValue(component);
                    // Only fields that hold an engine Object directly are pointed at the copies.
                    // References inside arrays, lists or nested plain classes still point into the
                    // source hierarchy, whereas Unity's Instantiate also remaps serialized
                    // references held in those.
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(component, mapped);
                }
            }
        }
    }
}
