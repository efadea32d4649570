// Instantiate's copy, as Unity makes it: the whole GameObject tree with its components, the
// scripts' serialized fields copied and references inside the tree pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly object Skip = new object();
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            if (source == null)
            {
                Object copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from && !(from is Transform)) CopyComponent(from, (Component)pair.Value, map);
            }
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (source.activeSelf) root.SetActive(true);
            return (Object)map[original];
        }

        // The copies start inactive so that no script wakes before all fields are in place.
        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.SetActive(false);
            copy.tag = source.tag;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyLocalFrom(source.transform);
            ((RectTransform)copy.transform).CopyRectFrom((RectTransform)source.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = copy.AddComponentRaw(c.GetType());
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
                if (child.gameObject.activeSelf) childCopy.SetActive(true);
            }
            return copy;
        }

        private static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
            bool engineType = IsEngineType(from.GetType());
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (engineType ? f.IsDefined(typeof(NonSerializedAttribute)) : !IsSerializedField(f)) continue;
                    object value = CopyValue(f.GetValue(from), f.FieldType, engineType, map, 0);
                    if (value != Skip) f.SetValue(to, value);
                }
            }
        }

        private static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        // As Unity's serializer leaves a script: no serialized string, array, list or serializable
        // class field is null.
        internal static void FillSerialized(object owner, int depth)
        {
            if (depth > 7 || IsEngineType(owner.GetType())) return;
            for (Type t = owner.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    Type ft = f.FieldType;
                    if (!IsSerializedField(f) || f.GetValue(owner) != null || typeof(Object).IsAssignableFrom(ft) || ft.IsValueType) continue;
                    if (ft == typeof(string)) f.SetValue(owner, "");
                    else if (ft.IsArray && ft.GetArrayRank() == 1) f.SetValue(owner, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(owner, Activator.CreateInstance(ft));
                    else if (ft.IsDefined(typeof(SerializableAttribute), false) && !ft.IsAbstract && !ft.IsGenericType && !ft.IsInterface && ft.Assembly != typeof(object).Assembly && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        object value = Activator.CreateInstance(ft);
                        f.SetValue(owner, value);
                        FillSerialized(value, depth + 1);
                    }
                }
            }
        }

        private static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute))) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField));
        }

        // Engine types are copied whole; the game's own values as Unity's serializer would.
        private static object CopyValue(object value, Type declared, bool engineType, Dictionary<object, object> map, int depth)
        {
            // A null stays null in the copy, while Unity's serializer gives a script's serialized
            // string, array, list or serializable class field an empty value.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            // The copy takes the value's runtime type, so a subclass instance stays one; Unity's
            // serializer, without SerializeReference, stores it as the field's declared type.
            Type t = value.GetType();
            // A struct is handed over whole: one without Serializable is still copied, where Unity
            // leaves it at its default, and a list inside a serializable struct stays shared with
            // the original rather than duplicated.
            if (t.IsValueType || value is string) return value;
            // Nesting past depth 7 is dropped here; Unity's serializer stops at a depth of 10.
            if (depth > 7) return engineType ? value : Skip;
            if (value is Array array && t.GetArrayRank() == 1)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object element = CopyValue(array.GetValue(i), t.GetElementType(), engineType, map, depth + 1);
                    if (element == Skip) return engineType ? value : Skip;
                    copy.SetValue(element, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                {
                    object element = CopyValue(item, t.GetGenericArguments()[0], engineType, map, depth + 1);
                    if (element == Skip) return engineType ? value : Skip;
                    copy.Add(element);
                }
                return copy;
            }
            bool engineClass = IsEngineType(t);
            if (value is Delegate || (!engineClass && !t.IsDefined(typeof(SerializableAttribute), false)) || t.Assembly == typeof(object).Assembly)
            {
                return engineType ? value : Skip;
            }
            object result = t.GetConstructor(InstanceFields & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
            {
                foreach (FieldInfo f in bt.GetFields(InstanceFields))
                {
                    if (engineClass ? f.IsDefined(typeof(NonSerializedAttribute)) : !IsSerializedField(f)) continue;
                    object fieldValue = CopyValue(f.GetValue(value), f.FieldType, engineClass, map, depth + 1);
                    if (fieldValue != Skip) f.SetValue(result, fieldValue);
                }
            }
            return result;
        }
    }
}
