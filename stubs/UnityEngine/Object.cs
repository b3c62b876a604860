// Stand-in for UnityEngine (Unity engine): Object, with Instantiate (hierarchy clone of serialized state) and Destroy. Only what the mod, the host and the tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceID;
        [NonSerialized] internal int m_InstanceID = ++s_NextInstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] private string m_Name = string.Empty;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => m_Name;

        internal virtual void SetName(string value) => m_Name = value ?? string.Empty;

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => !(o is null) && !o.m_Destroyed;

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            return xAlive && yAlive ? ReferenceEquals(x, y) : xAlive == yAlive;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static Object Instantiate(Object original) => Clone(original, null, true, false, default, default);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Clone(original, null, false, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsAlive(obj))
                EngineLoop.ScheduleDestroy(obj, Time.timeAsDouble + Math.Max(0f, t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsAlive(go))
                go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => First(FindAll<T>(false));

        private static T First<T>(T[] found) => found.Length > 0 ? found[0] : default;

        private static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy))
                    continue;
                if (go is T self)
                    found.Add(self);
                foreach (Component c in go.m_Components)
                    if (c is T t)
                        found.Add(t);
            }
            return found.ToArray();
        }

        private static Object Clone(Object original, Transform parent, bool worldSpace, bool posed, Vector3 position, Quaternion rotation)
        {
            if (!IsAlive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                // An original that is neither a GameObject nor a component is copied member by
                // member here, so its reference fields (lists, arrays, plain class instances) are
                // shared with the clone and its non-serialized fields are copied too; Unity clones
                // it through serialization, which gives the copy its own serialized data.
                var copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = ++s_NextInstanceID;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = ObjectCloner.CloneHierarchy(source, map);
            root.name = source.name + "(Clone)";
            Transform from = source.transform, to = root.transform;
            if (posed)
            {
                to.SetParentCore(parent, false);
                to.SetPositionAndRotation(position, rotation);
            }
            else if (parent is null || worldSpace)
            {
                Vector3 worldPosition = from.position;
                Quaternion worldRotation = from.rotation;
                to.SetParentCore(parent, false);
                to.SetPositionAndRotation(worldPosition, worldRotation);
            }
            else
            {
                to.SetParentCore(parent, false);
            }
            EngineLoop.Refresh(to);
            return original is GameObject ? root : map[original];
        }
    }

    // Copies what Unity serializes: public and [SerializeField] fields of script types (walking base types),
    // all fields of engine types except [NonSerialized] bookkeeping; references into the copied hierarchy are remapped.
    internal static class ObjectCloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_DeepStructs = new Dictionary<Type, bool>();
        private static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneTree(source, null, map, pairs);
            foreach (KeyValuePair<Component, Component> pair in pairs)
                CopyComponent(pair.Key, pair.Value, map);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            go.m_ActiveSelf = source.m_ActiveSelf;
            Transform from = source.transform, to = go.transform;
            map[source] = go;
            map[from] = to;
            to.m_LocalPosition = from.m_LocalPosition;
            to.m_LocalRotation = from.m_LocalRotation;
            to.m_LocalScale = from.m_LocalScale;
            if (!(parent is null))
            {
                to.m_Parent = parent;
                parent.m_Children.Add(to);
            }
            foreach (Component component in source.m_Components)
            {
                if (component is Transform)
                    continue;
                Component copy = go.AttachNew(component.GetType());
                map[component] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(component, copy));
            }
            foreach (Transform child in from.m_Children)
                CloneTree(child.gameObject, to, map, pairs);
            return go;
        }

        private static void CopyComponent(Component source, Component copy, Dictionary<Object, Object> map)
        {
            copy.hideFlags = source.hideFlags;
            if (source is Behaviour behaviour)
                ((Behaviour)copy).m_Enabled = behaviour.m_Enabled;
            CopyFields(source, copy, map, 0);
        }

        private static void CopyFields(object source, object copy, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in FieldsOf(source.GetType()))
                field.SetValue(copy, CopyValue(field.GetValue(source), map, field.DeclaringType.Assembly == s_Engine, depth));
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] cached))
                return cached;
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized)
                        continue;
                    if (t.Assembly == s_Engine || (!f.IsInitOnly && (f.IsPublic || HasAttribute(f, "SerializeField")) && IsSerializable(f.FieldType, false))
                        || HasAttribute(f, "SerializeReference"))
                        fields.Add(f);
                }
            }
            return s_Fields[type] = fields.ToArray();
        }

        internal static bool HasAttribute(MemberInfo member, string name)
        {
            foreach (object attribute in member.GetCustomAttributes(true))
            {
                string n = attribute.GetType().Name;
                if (n == name || n == name + "Attribute")
                    return true;
            }
            return false;
        }

        private static bool IsSerializable(Type t, bool element)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                return true;
            if (t.IsArray)
                return !element && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return !element && IsSerializable(t.GetGenericArguments()[0], true);
            if (t.Assembly == s_Engine)
                return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object)
                || (t.Namespace != null && t.Namespace.StartsWith("System")))
                return false;
            return t.IsSerializable;
        }

        // Nested plain classes are copied by value down to Unity's depth limit of 10.
        private static object CopyValue(object value, Dictionary<Object, Object> map, bool engine, int depth)
        {
            // Null stays null here; Unity's serializer instead turns a null serialized array, List
            // or [Serializable] plain class field (one not marked SerializeReference) into an
            // empty array or list or a new default instance in the clone.
            if (value == null)
                return null;
            if (value is Object o)
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string)
                return value;
            if (value is Array array)
            {
                if (array.Rank != 1)
                    return array.Clone();
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map, engine, depth), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                    list.Add(CopyValue(item, map, engine, depth));
                return list;
            }
            if (t.IsValueType)
            {
                if (NeedsDeepCopy(t))
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        f.SetValue(value, CopyValue(f.GetValue(value), map, engine, depth));
                return value;
            }
            if (engine || !IsSerializable(t, false))
                return value;
            if (depth >= 10)
                return null;
            object clone = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }

        private static bool NeedsDeepCopy(Type t)
        {
            if (s_DeepStructs.TryGetValue(t, out bool deep))
                return deep;
            s_DeepStructs[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!(ft.IsPrimitive || ft.IsEnum) && (!ft.IsValueType || NeedsDeepCopy(ft)))
                    deep = true;
            }
            return s_DeepStructs[t] = deep;
        }
    }
}
