using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace FootsiesPlayer
{
    /// <summary>
    /// What Unity's scene loading does for a scene file: makes the objects, adds the scripts and
    /// fills their serialized fields. UI fields left empty get a child object of their own, named
    /// after the field; sprites, clips and materials get a blank placeholder of that name.
    /// </summary>
    public static class Scene
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static GameObject Obj(string name, Transform parent = null, bool active = true)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            if (!active) go.SetActive(false);
            return go;
        }

        // Adds the script to a new object and wires its empty serialized fields.
        public static T Add<T>(string name, Transform parent = null, bool active = true) where T : Component
        {
            return Wire(Obj(name, parent, active).AddComponent<T>());
        }

        public static T Wire<T>(T component) where T : Component
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Fields))
                {
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (field.GetValue(component) != null && !(field.GetValue(component) is UnityEngine.Object o && o == null)) continue;
                    object value = Make(field.FieldType, field.Name, component.transform);
                    if (value != null) field.SetValue(component, value);
                }
            }
            return component;
        }

        static object Make(Type type, string name, Transform parent)
        {
            if (type == typeof(GameObject)) return Obj(name, parent);
            if (type == typeof(Sprite)) return new Sprite(name);
            if (type == typeof(AudioClip)) return new AudioClip(name);
            if (type == typeof(VideoClip)) return new VideoClip(name);
            if (type == typeof(Material)) return new Material(name);
            bool ui = typeof(Graphic).IsAssignableFrom(type) || typeof(Selectable).IsAssignableFrom(type) || type == typeof(Canvas) || type == typeof(VideoPlayer);
            if (ui && !type.IsAbstract)
            {
                GameObject go = Obj(name, parent);
                if (typeof(Selectable).IsAssignableFrom(type)) go.AddComponent<Image>();
                return go.AddComponent(type);
            }
            return null;
        }

        // Sets a serialized field by name, as the inspector would.
        public static void Set(object target, string name, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Fields);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static object Get(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Fields);
                if (field != null) return field.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        // The wired child of a script's object, by field name.
        public static T Child<T>(Component owner, string name) where T : Component
        {
            return owner.transform.Find(name).GetComponent<T>();
        }

        public static string PathOf(Transform t)
        {
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }
    }
}
