// Stand-in for the Unity engine (UnityEngine.Component, Transform, RectTransform, Behaviour, MonoBehaviour, ScriptableObject): plain headless semantics for this game.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go.rect;

        public T GetComponent<T>() => go.GetComponent<T>();

        public Component GetComponent(Type type) => go.GetComponent(type);

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    // Positions are plain stored values: the world position is the sum of the local positions up the
    // chain (no rotation or scale applied).
    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 localEulerAngles { get; set; }

        public Vector3 position
        {
            get { return parentT is null ? localPosition : parentT.position + localPosition; }
            set { localPosition = parentT is null ? value : value - parentT.position; }
        }

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value, true); }
        }

        public Transform root => parentT is null ? this : parentT.root;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            for (Transform t = p; t is not null; t = t.parentT)
            {
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be parented to itself or its own child.");
            }
            bool was = go.activeInHierarchy;
            Vector3 world = position;
            int oldScene = EngineHost.SceneOf(go);
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (p is null) go.scene = oldScene;
            if (worldPositionStays) position = world;
            EngineHost.HierarchyChanged(go, was);
        }

        // Direct children by name; a path with '/' walks down one level per part.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.go.objectName == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null) return null;
                current = next;
            }
            return current;
        }
    }

    // Anchors and pivot are taken at the parent's centre, so anchoredPosition is localPosition's x and y.
    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Vector2 sizeDelta { get; set; }

        // Bottom-left, top-left, top-right, bottom-right around the world position, scaled by the
        // local scales up the chain.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float sx = 1f, sy = 1f;
            for (Transform t = this; t is not null; t = t.parentT)
            {
                sx *= t.localScale.x;
                sy *= t.localScale.y;
            }
            Vector3 c = position;
            float hx = sizeDelta.x * 0.5f * sx;
            float hy = sizeDelta.y * 0.5f * sy;
            fourCornersArray[0] = new Vector3(c.x - hx, c.y - hy, c.z);
            fourCornersArray[1] = new Vector3(c.x - hx, c.y + hy, c.z);
            fourCornersArray[2] = new Vector3(c.x + hx, c.y + hy, c.z);
            fourCornersArray[3] = new Vector3(c.x + hx, c.y - hy, c.z);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool awoken, started, enableCalled;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && !go.loading && go.activeInHierarchy)
                {
                    if (value)
                    {
                        EngineHost.Awaken(mb);
                    }
                    else
                    {
                        EngineHost.Disable(mb);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && go.activeInHierarchy;
    }

    // Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit)
    // are found by name on the script's type, as Unity does.
    public class MonoBehaviour : Behaviour
    {
        // Runs the routine at once up to its first yield; it then resumes once per frame after Update
        // (yield null), when an AsyncOperation is done, or when a yielded Coroutine has finished.
        // A nested IEnumerator runs as a sub-routine. It stops when the object is deactivated or destroyed.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.name = typeof(T).Name;
            return instance;
        }
    }
}
