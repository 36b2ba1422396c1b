// Stand-in for the Unity engine (UnityEngine.GameObject): plain headless semantics for this game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal RectTransform rect;
        internal bool active = true;
        internal int scene;
        internal bool loading; // built by a scene builder that has not returned yet: no messages until it does

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            objectName = name;
            rect = new RectTransform();
            rect.go = this;
            components.Add(rect);
            EngineHost.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        // Every GameObject's transform is a RectTransform.
        public Transform transform => rect;

        public bool activeSelf => active;

        /// <summary>
        /// A destroyed object here reads as inactive, and so does everything under it, whereas
        /// Unity throws MissingReferenceException on any access to a destroyed GameObject.
        /// </summary>
        public bool activeInHierarchy => active && !destroyed && (rect.parentT is null || rect.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            EngineHost.HierarchyChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake and OnEnable run at once on an active object, otherwise when it first becomes active.
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return rect;
            ConstructorInfo ctor = componentType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (componentType.IsAbstract || ctor == null || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException("Cannot add component of type " + componentType.FullName);
            }
            // gameObject is set before the constructor runs, so constructors may already use it.
            var c = (Component)RuntimeHelpers.GetUninitializedObject(componentType);
            c.go = this;
            try
            {
                ctor.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineHost.behaviours.Add(mb);
                if (!loading && activeInHierarchy) EngineHost.Awaken(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            Gather(list, true, false, false);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(list, includeInactive, true, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(list, includeInactive, false, true);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = rect; t is not null; t = t.parentT)
            {
                if (t.go.activeInHierarchy)
                {
                    T found = t.go.GetComponent<T>();
                    if (found != null) return found;
                }
            }
            return default;
        }

        // Depth-first from this object; inactive objects are skipped unless asked for.
        void Gather<T>(List<T> list, bool includeInactive, bool firstOnly, bool children)
        {
            if (!includeInactive && !activeInHierarchy && children) return;
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                    if (firstOnly) return;
                }
            }
            if (!children) return;
            foreach (Transform child in rect.children)
            {
                child.go.Gather(list, includeInactive, firstOnly, true);
                if (firstOnly && list.Count > 0) return;
            }
        }
    }
}
