// Stand-in for UnityEngine (Unity engine): GameObject (activation, layer, scene, components and their lookups). Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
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

        public Transform transform => m_Transform;

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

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

        /// <summary>
        /// The scene here is one of two fixed handles: 2 when the root was passed to
        /// DontDestroyOnLoad, 1 otherwise, and default once the object is destroyed; Unity returns
        /// the scene the object actually belongs to.
        /// </summary>
        public Scene scene => m_Destroyed ? default : new Scene(m_Transform.root.gameObject.m_DontDestroyOnLoad ? 2 : 1);

        public void SetActive(bool value)
        {
            // A destroyed object returns quietly here, and activeInHierarchy gives false for one;
            // Unity throws a MissingReferenceException in both cases.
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

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => FirstOf<T>(Collect<T>(typeof(T), 1, includeInactive));

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(typeof(T), 1, includeInactive).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(typeof(T), 1, includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => FirstOf<T>(Collect<T>(typeof(T), -1, includeInactive));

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
    }
}
