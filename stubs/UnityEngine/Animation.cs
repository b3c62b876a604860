// Stand-in for UnityEngine (Unity engine): Animator and Animation. Data only: parameters are kept, nothing is animated. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public sealed class Animator : Behaviour
    {
        [SerializeField] private AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;
        [SerializeField] private float m_Speed = 1f;
        [SerializeField] private bool m_ApplyRootMotion;
        [NonSerialized] private Dictionary<int, object> _parameterValues;

        public AnimatorCullingMode cullingMode { get { return m_CullingMode; } set { m_CullingMode = value; } }
        public float speed { get { return m_Speed; } set { m_Speed = value; } }
        public bool applyRootMotion { get { return m_ApplyRootMotion; } set { m_ApplyRootMotion = value; } }

        private Dictionary<int, object> _parameters { get { return _parameterValues ?? (_parameterValues = new Dictionary<int, object>()); } }

        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            if (name != null)
                foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public void SetBool(string name, bool value) { _parameters[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { _parameters[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { object value; return _parameters.TryGetValue(id, out value) && value is bool b && b; }
        public void SetFloat(string name, float value) { _parameters[StringToHash(name)] = value; }
        public void SetFloat(int id, float value) { _parameters[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { object value; return _parameters.TryGetValue(id, out value) && value is float f ? f : 0f; }
        public void SetInteger(string name, int value) { _parameters[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) { _parameters[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { object value; return _parameters.TryGetValue(id, out value) && value is int i ? i : 0; }
        public void SetTrigger(string name) { _parameters[StringToHash(name)] = true; }
        public void SetTrigger(int id) { _parameters[id] = true; }
        public void ResetTrigger(string name) { _parameters.Remove(StringToHash(name)); }
        public void ResetTrigger(int id) { _parameters.Remove(id); }
    }

    public sealed class Animation : Behaviour
    {
        [NonSerialized] private string _playing;

        public bool isPlaying { get { return _playing != null; } }

        public bool Play() { _playing = ""; return true; }
        public bool Play(string animation) { _playing = animation ?? ""; return true; }
        public bool IsPlaying(string name) { return _playing == name; }
        public void Stop() { _playing = null; }
    }
}
