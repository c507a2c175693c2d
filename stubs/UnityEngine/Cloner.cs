// Stand-in for the Unity engine: the copy that Object.Instantiate makes. A GameObject is copied with its children
// and its components' fields (the fields Unity would keep: public or [SerializeField], not [NonSerialized];
// arrays, lists and [Serializable] classes are copied, references into the copied hierarchy point at the copies).
#pragma warning disable SYSLIB0050 // the Serializable and NotSerialized flags are what Unity copies by
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject source = original as GameObject;
            if (source == null && original is Component) source = ((Component)original).gameObject;
            if (source == null)
            {
                // Anything other than a GameObject or Component is copied shallowly here, so
                // arrays and class fields stay shared with the original, unlike Unity, which
                // copies the object's serialized data.
                Object copy = (Object)memberwiseClone.Invoke(original, null);
                copy.instanceId = Object.NewInstanceId();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<GameObject> made = new List<GameObject>();
            GameObject root = CopyStructure(source, null, map, made);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component && !(pair.Key is Transform))
                    CopyFields(pair.Key, pair.Value, map, 0);

            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;

            foreach (GameObject go in made)
                foreach (Component c in go.components)
                    if (c is MonoBehaviour) EngineLoop.RegisterBehaviour((MonoBehaviour)c);
            foreach (GameObject go in made)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                        if (c is MonoBehaviour && !c.destroyed) EngineLoop.AwakeAndEnable((MonoBehaviour)c);

            return (Object)map[original];
        }

        static GameObject CopyStructure(GameObject source, Transform parent, Dictionary<object, object> map, List<GameObject> made)
        {
            GameObject go = new GameObject(source.name);
            made.Add(go);
            go.activeSelfFlag = source.activeSelfFlag;
            go.tag = source.tag;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            Transform t = go.transform;
            if (parent != null)
            {
                t.parentTransform = parent;
                parent.children.Add(t);
            }
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            map[source] = go;
            map[source.transform] = t;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AttachTo(go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.ChildList())
                CopyStructure(child.gameObject, t, map, made);
            return go;
        }

        static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!engineType && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    // This also keeps multidimensional arrays and nested arrays or lists, unlike
                    // Unity, which does not serialize them, so its copy keeps their initial
                    // values.
                    if (!engineType && !Kept(f.FieldType)) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
                }
            }
        }

        static bool Serializable(Type type) { return (type.Attributes & TypeAttributes.Serializable) != 0; }

        static bool Kept(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type.IsValueType || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return Kept(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Kept(type.GetGenericArguments()[0]);
            return type.IsClass && Serializable(type) && !typeof(Delegate).IsAssignableFrom(type) && !type.IsGenericType;
        }

        static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null) return null;
            object mapped;
            if (value is Object) return map.TryGetValue(value, out mapped) ? mapped : value;
            Type type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (depth > 7) return null;
            if (value is Array)
            {
                Array source = (Array)value;
                Array copy = (Array)source.Clone();
                if (source.Rank == 1)
                    for (int i = 0; i < source.Length; i++) copy.SetValue(CopyValue(source.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList source = (IList)value;
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in source) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            if (Serializable(type) && !(value is Delegate))
            {
                object copy = memberwiseClone.Invoke(value, null);
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return value;
        }
    }
}
