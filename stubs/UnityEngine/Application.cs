// Stand-in for UnityEngine (Unity engine): Application (playing, onBeforeRender, quitting) and UnityAction. Only what the mod, the host and the tests use.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    using UnityEngine.Events;

    public static class Application
    {
        public static event UnityAction onBeforeRender;

        public static event Action quitting;

        internal static void BeforeRender() => InvokeEach(onBeforeRender);

        internal static void Quitting() => InvokeEach(quitting);

        /// <summary>
        /// Unity's Application has no such member. This drops every onBeforeRender and quitting
        /// handler at once.
        /// </summary>
        internal static void ResetEvents()
        {
            onBeforeRender = null;
            quitting = null;
        }

        private static void InvokeEach(Delegate handlers)
        {
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke();
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }
}
