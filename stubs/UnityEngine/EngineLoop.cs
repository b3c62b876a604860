// Stand-in for UnityEngine (Unity engine): the player loop (stand-in-only entry EngineLoop), messages, coroutines, Invoke and destroys. Only what the mod, the host and the tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static readonly List<KeyValuePair<Object, double>> s_PendingDestroys = new List<KeyValuePair<Object, double>>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_Orders = new Dictionary<Type, int>();
        private static MonoBehaviour[] s_Ordered;
        private static long s_FixedSteps;
        private static bool s_InEndOfFrame;

        public static void RunFrame(float deltaTime)
        {
            Time.BeginFrame(Math.Max(0f, deltaTime));
            StartPass();
            while (Time.BeginFixedStep())
            {
                try
                {
                    s_FixedSteps++;
                    Phase("FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                    StepCoroutines(Coroutine.Wait.FixedUpdate);
                }
                finally
                {
                    Time.EndFixedStep();
                }
            }
            StartPass();
            Phase("Update");
            StepCoroutines(Coroutine.Wait.Frame);
            Phase("LateUpdate");
            Application.BeforeRender();
            s_InEndOfFrame = true;
            StepCoroutines(Coroutine.Wait.EndOfFrame);
            s_InEndOfFrame = false;
            ProcessDestroys();
        }

        public static void Reset()
        {
            Application.Quitting();
            for (int pass = 0; pass < 8 && s_GameObjects.Count > 0; pass++)
                foreach (GameObject go in s_GameObjects.ToArray())
                    if (!go.m_Destroyed && go.transform.m_Parent is null)
                        DestroyNow(go);
            foreach (GameObject go in s_GameObjects.ToArray())
                DestroyNow(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Colliders.Clear();
            s_Bodies.Clear();
            s_Ordered = null;
            s_PendingDestroys.Clear();
            s_Coroutines.Clear();
            s_FixedSteps = 0;
            Time.Reset();
            Application.ResetEvents();
            Physics.ResetState();
        }

        internal static void Register(Object o)
        {
            switch (o)
            {
                case GameObject go:
                    s_GameObjects.Add(go);
                    break;
                case MonoBehaviour behaviour:
                    s_Behaviours.Add(behaviour);
                    s_Ordered = null;
                    break;
                case Collider collider:
                    s_Colliders.Add(collider);
                    break;
                case Rigidbody body:
                    s_Bodies.Add(body);
                    break;
            }
        }

        private static void Unregister(Object o)
        {
            switch (o)
            {
                case GameObject go:
                    s_GameObjects.Remove(go);
                    break;
                case MonoBehaviour behaviour:
                    s_Behaviours.Remove(behaviour);
                    s_Ordered = null;
                    break;
                case Collider collider:
                    s_Colliders.Remove(collider);
                    break;
                case Rigidbody body:
                    s_Bodies.Remove(body);
                    break;
            }
        }

        // Messages: the most derived declaration with that name and no parameters, any visibility.
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out MethodInfo cached))
                return cached;
            MethodInfo found = null;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_Methods[(type, name)] = found;
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMethod(behaviour.GetType(), message);
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine && message == "Start")
                    StartCoroutine(behaviour, routine);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static IEnumerable<Type> RequiredComponents(Type type)
        {
            foreach (object attribute in type.GetCustomAttributes(true))
            {
                if (attribute.GetType().Name != "RequireComponent" && attribute.GetType().Name != "RequireComponentAttribute")
                    continue;
                foreach (string field in new[] { "m_Type0", "m_Type1", "m_Type2" })
                    if (attribute.GetType().GetField(field)?.GetValue(attribute) is Type required)
                        yield return required;
            }
        }

        private static int ExecutionOrder(Type type)
        {
            if (s_Orders.TryGetValue(type, out int order))
                return order;
            foreach (object attribute in type.GetCustomAttributes(true))
            {
                Type at = attribute.GetType();
                if (at.Name != "DefaultExecutionOrder" && at.Name != "DefaultExecutionOrderAttribute")
                    continue;
                object value = at.GetProperty("order")?.GetValue(attribute) ?? at.GetField("order")?.GetValue(attribute);
                if (value is int i)
                    order = i;
            }
            return s_Orders[type] = order;
        }

        private static MonoBehaviour[] Ordered()
        {
            return s_Ordered ??= s_Behaviours.OrderBy(b => ExecutionOrder(b.GetType())).ThenBy(b => b.m_InstanceID).ToArray();
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.m_Awake || behaviour.m_Destroyed)
                return;
            behaviour.m_Awake = true;
            Send(behaviour, "Awake");
            UpdateEnabled(behaviour);
        }

        internal static void UpdateEnabled(MonoBehaviour behaviour)
        {
            bool enabled = behaviour.m_Awake && !behaviour.m_Destroyed && behaviour.m_Enabled && behaviour.gameObject.activeInHierarchy;
            if (enabled == behaviour.m_OnEnableCalled)
                return;
            behaviour.m_OnEnableCalled = enabled;
            Send(behaviour, enabled ? "OnEnable" : "OnDisable");
        }

        // Brings a subtree in line with its active state: Awake/OnEnable for what became active, OnDisable for the rest.
        internal static void Refresh(Transform t)
        {
            GameObject go = t.gameObject;
            if (go.m_Destroyed)
                return;
            foreach (Component component in go.m_Components.ToArray())
            {
                if (!(component is MonoBehaviour behaviour) || behaviour.m_Destroyed)
                    continue;
                if (!behaviour.m_Awake && go.activeInHierarchy)
                    Wake(behaviour);
                else
                    UpdateEnabled(behaviour);
                if (!go.activeInHierarchy)
                    StopCoroutines(behaviour, c => true);
            }
            foreach (Transform child in t.m_Children.ToArray())
                Refresh(child);
        }

        private static void StartPass()
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.m_Started || !behaviour.m_OnEnableCalled || behaviour.m_Destroyed)
                    continue;
                behaviour.m_Started = true;
                Send(behaviour, "Start");
            }
        }

        private static void Phase(string message)
        {
            foreach (MonoBehaviour behaviour in Ordered())
                if (behaviour.m_Started && behaviour.m_OnEnableCalled && !behaviour.m_Destroyed)
                    Send(behaviour, message);
        }

        internal static void ScheduleDestroy(Object o, double time)
        {
            s_PendingDestroys.Add(new KeyValuePair<Object, double>(o, time));
        }

        /// <summary>
        /// Scheduled destroys are carried out only here, after the end-of-frame coroutines, so
        /// those coroutines still see an object passed to Destroy this frame. Unity completes such
        /// destroys before rendering, ahead of WaitForEndOfFrame.
        /// </summary>
        private static void ProcessDestroys()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                var due = s_PendingDestroys.Where(p => p.Value <= Time.timeAsDouble).ToList();
                if (due.Count == 0)
                    return;
                s_PendingDestroys.RemoveAll(p => p.Value <= Time.timeAsDouble);
                foreach (KeyValuePair<Object, double> pending in due)
                    DestroyNow(pending.Key);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_Destroyed)
                return;
            switch (o)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the Transform of " + t.name + " is not permitted; destroy the GameObject instead.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    o.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            CollectTree(root.transform, all);
            foreach (GameObject go in all)
                foreach (Component component in go.m_Components.ToArray())
                    if (component is MonoBehaviour behaviour && !behaviour.m_Destroyed)
                    {
                        StopCoroutines(behaviour, c => true);
                        if (behaviour.m_OnEnableCalled)
                        {
                            behaviour.m_OnEnableCalled = false;
                            Send(behaviour, "OnDisable");
                        }
                    }
            foreach (GameObject go in all)
                foreach (Component component in go.m_Components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour.m_Awake && !behaviour.m_Destroyed)
                        Send(behaviour, "OnDestroy");
            root.transform.m_Parent?.m_Children.Remove(root.transform);
            root.transform.m_Parent = null;
            foreach (GameObject go in all)
            {
                foreach (Component component in go.m_Components)
                    Forget(component);
                Forget(go);
            }
        }

        private static void CollectTree(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (Transform child in t.m_Children)
                CollectTree(child, all);
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                StopCoroutines(behaviour, c => true);
                if (behaviour.m_OnEnableCalled)
                {
                    behaviour.m_OnEnableCalled = false;
                    Send(behaviour, "OnDisable");
                }
                if (behaviour.m_Awake && !behaviour.m_Destroyed)
                    Send(behaviour, "OnDestroy");
            }
            if (component.m_Destroyed)
                return;
            component.gameObject.m_Components.Remove(component);
            Forget(component);
        }

        private static void Forget(Object o)
        {
            o.m_Destroyed = true;
            Unregister(o);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!Object.IsAlive(owner) || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner?.name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (Coroutine coroutine in s_Coroutines)
                if (ReferenceEquals(coroutine.m_Owner, owner) && which(coroutine))
                    coroutine.m_Done = true;
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void StepCoroutines(Coroutine.Wait kind)
        {
            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                if (coroutine.m_Done)
                    continue;
                if (!Object.IsAlive(coroutine.m_Owner) || !coroutine.m_Owner.gameObject.activeInHierarchy)
                {
                    coroutine.m_Done = true;
                    continue;
                }
                if (coroutine.m_Wait != kind)
                    continue;
                bool ready = kind == Coroutine.Wait.FixedUpdate ? s_FixedSteps >= coroutine.m_ResumeFixedStep
                    : coroutine.m_WaitFor != null ? coroutine.m_WaitFor.m_Done
                    : Time.frameCount >= coroutine.m_ResumeFrame && Time.timeAsDouble >= coroutine.m_ResumeTime;
                if (ready)
                    Advance(coroutine);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void Advance(Coroutine coroutine)
        {
            while (!coroutine.m_Done)
            {
                IEnumerator top = coroutine.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.m_Done = true;
                    return;
                }
                if (coroutine.m_Done)
                    return;
                if (!more)
                {
                    coroutine.m_Stack.Pop();
                    if (coroutine.m_Stack.Count == 0)
                        coroutine.m_Done = true;
                    continue;
                }
                object yielded = top.Current;
                coroutine.m_Wait = Coroutine.Wait.Frame;
                coroutine.m_WaitFor = null;
                coroutine.m_ResumeTime = 0;
                coroutine.m_ResumeFrame = Time.frameCount + 1;
                switch (yielded)
                {
                    case IEnumerator nested:
                        coroutine.m_Stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.m_Done)
                            continue;
                        coroutine.m_WaitFor = other;
                        return;
                    case WaitForSeconds wait:
                        coroutine.m_ResumeTime = Time.timeAsDouble + wait.m_Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        coroutine.m_Wait = Coroutine.Wait.FixedUpdate;
                        coroutine.m_ResumeFixedStep = s_FixedSteps + 1;
                        return;
                    case WaitForEndOfFrame _:
                        coroutine.m_Wait = Coroutine.Wait.EndOfFrame;
                        coroutine.m_ResumeFrame = s_InEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                        return;
                    // Any other yielded object waits just one frame here, whereas Unity gives some
                    // yield types, such as AsyncOperation, a wait of their own.
                    default:
                        return;
                }
            }
        }
    }
}
