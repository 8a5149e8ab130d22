// Stand-in for Unity's Instantiate: a deep copy of a GameObject hierarchy whose internal references point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        public static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyObjects(source, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) { RemapFields(c, map); c.AfterClone(); }
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            root.transform.localScale = source.transform.localScale;
            // Awake/OnEnable run for the whole copy once every reference is in place.
            foreach (var pair in map)
                if (pair.Value is GameObject g) g.RefreshActivation();
            return root;
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.selfActive = source.activeSelf;
            copy.tag = source.tag;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.GetComponents<Component>())
            {
                if (c is Transform) continue;
                Component cc = (Component)c.ShallowCopy();
                cc.Attach(copy);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.Children())
            {
                GameObject childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// References are redirected to the copies only where a field holds an Object directly, an
        /// array or a List&lt;&gt;; Unity also remaps references inside nested serializable
        /// classes, which this stub leaves pointing at the originals. Read-only fields are not
        /// remapped here.
        /// </summary>
        private static void RemapFields(object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(target);
                    if (v == null || f.IsInitOnly) continue;
                    if (v is Object o) { if (map.TryGetValue(o, out Object m)) f.SetValue(target, m); }
                    else if (v is Array arr && !arr.GetType().GetElementType().IsPrimitive)
                    {
                        Array copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object me)) copy.SetValue(me, i);
                        f.SetValue(target, copy);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        IList copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out Object me) ? me : e);
                        f.SetValue(target, copy);
                    }
                }
            }
        }
    }
}
