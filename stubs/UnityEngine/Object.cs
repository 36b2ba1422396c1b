// Stand-in for the Unity engine (UnityEngine.Object): names, Unity's null for destroyed objects, Instantiate, Destroy, DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal string objectName = "";
        internal bool destroyed;

        // A component shares its GameObject's name, as in Unity.
        public string name
        {
            get { return this is Component c && c.go is not null ? c.go.objectName : objectName; }
            set
            {
                if (this is Component c && c.go is not null)
                {
                    c.go.objectName = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        internal static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        // The layout is plain stored values, so worldPositionStays changes nothing here.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.go;
            if (source is null) return (T)CopyValue(original, map, true);
            CloneHierarchy(source, parent, map);
            return (T)map[original];
        }

        // Deep-clones a GameObject with its children and components. Every field is copied; references
        // to objects inside the cloned hierarchy are remapped to their clones, others are kept. The clone
        // is a new object: it gets Awake/OnEnable/Start as any new object does.
        static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var gameObjects = new List<GameObject>();
            Collect(source, gameObjects);
            var originals = new List<Object>();
            foreach (GameObject g in gameObjects)
            {
                originals.Add(g);
                originals.AddRange(g.components);
            }
            foreach (Object o in originals) map[o] = o.MemberwiseClone();
            foreach (Object o in originals) CopyFields(map[o], map);
            foreach (Object o in originals)
            {
                var clone = (Object)map[o];
                clone.destroyed = false;
                if (clone is Behaviour b) b.awoken = b.started = b.enableCalled = false;
            }
            var root = (GameObject)map[source];
            root.objectName = source.objectName + "(Clone)";
            root.rect.parentT = null;
            foreach (GameObject g in gameObjects) EngineHost.Register((GameObject)map[g]);
            foreach (GameObject g in gameObjects)
            {
                foreach (Component c in ((GameObject)map[g]).components) if (c is MonoBehaviour mb) EngineHost.behaviours.Add(mb);
            }
            if (parent is not null)
            {
                root.rect.parentT = parent;
                parent.children.Add(root.rect);
            }
            EngineHost.ActivateTree(root);
            return root;
        }

        internal static void Collect(GameObject g, List<GameObject> list)
        {
            list.Add(g);
            foreach (Transform child in g.rect.children) Collect(child.go, list);
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, bool> plainTypes = new Dictionary<Type, bool>();

        // True for values that hold no references, so a plain copy is already a deep copy.
        static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer || t == typeof(decimal)) return true;
            if (!t.IsValueType) return false;
            if (plainTypes.TryGetValue(t, out bool plain)) return plain;
            plainTypes[t] = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsPlain(f.FieldType))
                {
                    plainTypes[t] = false;
                    break;
                }
            }
            return plainTypes[t];
        }

        // Serializable classes and Unity events (with what derives from them) are copied, not shared.
        static bool IsData(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.IsDefined(typeof(SerializableAttribute), false) || t.Namespace == "UnityEngine.Events") return true;
            }
            return false;
        }

        // Copies a value as Unity serialization would: engine objects are remapped (or kept when outside
        // the clone), arrays, collections and serializable data classes are copied, anything else shared.
        static object CopyValue(object v, Dictionary<object, object> map, bool top = false)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (IsPlain(t) || v is Delegate || v is MemberInfo) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Object && !top) return v;
            if (!t.IsValueType && !t.IsArray && !IsData(t) && !top) return v;
            object copy = t.IsArray ? ((Array)v).Clone() : memberwiseClone.Invoke(v, null);
            if (!t.IsValueType) map[v] = copy;
            if (copy is Array a)
            {
                if (a.Rank == 1 && !IsPlain(t.GetElementType()))
                {
                    for (int i = 0; i < a.Length; i++) a.SetValue(CopyValue(a.GetValue(i), map), i);
                }
            }
            else
            {
                CopyFields(copy, map);
            }
            return copy;
        }

        static void CopyFields(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!IsPlain(f.FieldType)) f.SetValue(target, CopyValue(f.GetValue(target), map));
                }
            }
        }

        // Deferred to the end of the frame: OnDisable, then OnDestroy, then the object reads as null.
        // The first active and enabled component of type T among the live objects, as Unity finds it.
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in EngineHost.AllObjects)
            {
                if (!go.activeInHierarchy) continue;
                foreach (T found in go.GetComponents<T>())
                {
                    if (!(found is Behaviour b) || b.enabled) return found;
                }
            }
            return null;
        }

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) EngineHost.QueueDestroy(obj);
        }

        // As in Unity, only a root object (or a component on one) is kept across scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.go;
            if (IsNull(g)) return;
            if (g.rect.parentT is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects: " + g.name);
                return;
            }
            g.scene = EngineHost.DontDestroyScene;
        }
    }
}
