// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour, and the component attributes:
// Unity's message methods (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, ...) are found by
// reflection, private ones too, and called at the points Unity calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        internal void AttachTo(GameObject go) => _gameObject = go;

        public bool CompareTag(string value) => _gameObject.CompareTag(value);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            // This stub destroys the whole GameObject when its Transform is destroyed. Unity
            // refuses to destroy a Transform component and logs an error saying that Destroy
            // should be called on the game object instead.
            if (this is Transform)
            {
                _gameObject.DestroyNow();
                return;
            }
            if (this is Behaviour b) b.Teardown(_gameObject.activeInHierarchy);
            _gameObject.RemoveComponent(this);
            Destroyed = true;
        }

        /// <summary>Calls one of Unity's message methods by name, if this component's class declares it.</summary>
        internal void SendMessageToSelf(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; found == null && t != null && t != typeof(Component); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_messages[(type, message)] = found;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, Started, Enabled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy) SetEnabledState(value);
            }
        }

        public bool isActiveAndEnabled => !Destroyed && _enabled && Enabled && gameObject.activeInHierarchy;

        /// <summary>The component was added (or cloned): Awake and OnEnable run when its object is active.</summary>
        internal void Added()
        {
            Awoken = Started = Enabled = false;
            if (this is MonoBehaviour mono) mono.Coroutines = new List<Coroutine>();
            EngineLoop.Behaviours.Add(this);
            if (gameObject.activeInHierarchy) ActiveChanged(true);
        }

        internal void ActiveChanged(bool active)
        {
            if (active)
            {
                if (!Awoken)
                {
                    Awoken = true;
                    SendMessageToSelf("Awake");
                    if (Destroyed || !gameObject.activeInHierarchy) return;
                }
                if (_enabled) SetEnabledState(true);
            }
            else
            {
                SetEnabledState(false);
                if (this is MonoBehaviour mono) mono.StopAllCoroutines();
            }
        }

        void SetEnabledState(bool on)
        {
            if (Enabled == on) return;
            Enabled = on;
            SendMessageToSelf(on ? "OnEnable" : "OnDisable");
        }

        internal void Teardown(bool active)
        {
            if (Enabled) SetEnabledState(false);
            if (this is MonoBehaviour mono) mono.StopAllCoroutines();
            if (Awoken) SendMessageToSelf("OnDestroy");
            EngineLoop.Behaviours.Remove(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// This stub starts the routine even when the object is inactive or already destroyed.
        /// Unity logs an error and does not start a coroutine on an inactive game object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Coroutines.Add(coroutine);
            coroutine.Step(EngineLoop.Phase.Update, true);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            Coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine) => StopCoroutine(Coroutines.Find(c => c.Routine == routine));

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutines) c.Done = true;
            Coroutines.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
