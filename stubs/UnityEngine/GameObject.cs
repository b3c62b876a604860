// Stand-in for UnityEngine (Unity engine): GameObject (activation, layer, scene, components and their lookups). Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] private readonly Transform m_Transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
            EngineLoop.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
                AddComponent(type);
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool isStatic { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed)
                    return false;
                for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf)
                        return false;
                return true;
            }
        }

        public Scene scene => m_Destroyed ? default : new Scene(m_Transform.root.gameObject.m_DontDestroyOnLoad ? 2 : 1);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
                return;
            m_ActiveSelf = value;
            EngineLoop.Refresh(m_Transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType)
                || componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent: cannot add " + componentType + " to " + name);
                return null;
            }
            foreach (Type required in EngineLoop.RequiredComponents(componentType))
                if (!required.IsAbstract && GetComponent(required) is null)
                    AddComponent(required);
            Component component = AttachNew(componentType);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                EngineLoop.Wake(behaviour);
            return component;
        }

        internal Component AttachNew(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            EngineLoop.Register(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T found)
                    return found;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return !(component is null);
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            GetComponents(result);
            return result.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (c is T found)
                    results.Add(found);
        }

        public Component[] GetComponents(Type type) => Collect<Component>(type, 0, true).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => FirstOf<T>(Collect<T>(typeof(T), 1, includeInactive));

        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            FirstOf<Component>(Collect<Component>(type, 1, includeInactive));

        public T[] GetComponentsInChildren<T>() => Collect<T>(typeof(T), 1, false).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(typeof(T), 1, includeInactive).ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(typeof(T), 1, includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Collect<Component>(type, 1, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => FirstOf<T>(Collect<T>(typeof(T), -1, includeInactive));

        public Component GetComponentInParent(Type type, bool includeInactive = false) =>
            FirstOf<Component>(Collect<Component>(type, -1, includeInactive));

        public T[] GetComponentsInParent<T>() => Collect<T>(typeof(T), -1, false).ToArray();

        public T[] GetComponentsInParent<T>(bool includeInactive) => Collect<T>(typeof(T), -1, includeInactive).ToArray();

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(typeof(T), -1, includeInactive));
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) =>
            Collect<Component>(type, -1, includeInactive).ToArray();

        private static T FirstOf<T>(List<T> found) => found.Count > 0 ? found[0] : default;

        // direction 0: this object; 1: this and its children depth first; -1: this and its parents.
        private List<T> Collect<T>(Type type, int direction, bool includeInactive)
        {
            var found = new List<T>();
            if (direction < 0)
            {
                for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
                    AddMatches(t.m_GameObject, type, includeInactive, found);
            }
            else
            {
                CollectDown(m_Transform, type, direction > 0, includeInactive, found);
            }
            return found;
        }

        private static void CollectDown<T>(Transform t, Type type, bool recurse, bool includeInactive, List<T> found)
        {
            AddMatches(t.m_GameObject, type, includeInactive, found);
            if (recurse)
                foreach (Transform child in t.m_Children)
                    CollectDown(child, type, true, includeInactive, found);
        }

        private static void AddMatches<T>(GameObject go, Type type, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            foreach (Component c in go.m_Components)
                if (type.IsInstanceOfType(c))
                    found.Add((T)(object)c);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.s_GameObjects)
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                    continue;
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    Transform root = go.transform.root;
                    if (ReferenceEquals(root, go.transform) && path.StartsWith(go.name + "/"))
                    {
                        Transform found = root.Find(path.Substring(go.name.Length + 1));
                        if (found != null && found.gameObject.activeInHierarchy)
                            return found.gameObject;
                    }
                }
                else if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        public static GameObject FindGameObjectWithTag(string tag)
        {
            GameObject[] all = FindGameObjectsWithTag(tag);
            return all.Length > 0 ? all[0] : null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var found = new List<GameObject>();
            foreach (GameObject go in EngineLoop.s_GameObjects)
                if (!go.m_Destroyed && go.activeInHierarchy && go.tag == tag)
                    found.Add(go);
            return found.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }
}
