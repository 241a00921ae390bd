// Stand-in for UnityEngine's Animator: keeps the current state per layer and the parameters; states are registered by the host (no clips are played).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationClip : Object
    {
        public float length { get; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; } = new AnimationClip[0];
    }

    public struct AnimatorClipInfo
    {
        // No clip assets exist.
        public AnimationClip clip => null;
    }

    public struct AnimatorStateInfo
    {
        internal int m_hash;
        internal float m_normalizedTime;
        public int shortNameHash => m_hash;
        public float normalizedTime => m_normalizedTime;
    }

    public enum HumanBodyBones { Hips = 0, Head = 10 }

    public class Animator : Behaviour
    {
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        // Registered state hashes; every state lasts one second.
        internal HashSet<int> m_states = new HashSet<int>();
        // Layer -> current state hash and the time it started.
        internal Dictionary<int, (int hash, float start)> m_current = new Dictionary<int, (int, float)>();
        internal Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        internal Dictionary<int, AnimatorControllerParameterType> m_params = new Dictionary<int, AnimatorControllerParameterType>();

        // No controller asset exists: the game stand-in registers the states.
        public RuntimeAnimatorController runtimeAnimatorController => null;
        public int layerCount => m_current.Count == 0 ? 1 : m_current.Keys.Max() + 1;
        public AnimatorControllerParameter[] parameters =>
            m_params.Select(p => new AnimatorControllerParameter { name = s_names.TryGetValue(p.Key, out string n) ? n : p.Key.ToString(), type = p.Value }).ToArray();

        // Unity hashes names with CRC32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            int h = (int)~crc;
            s_names[h] = name;
            return h;
        }

        // Host-facing: the game stand-in registers the controller's states.
        public void AddState(string name) => m_states.Add(StringToHash(name));
        // Host-facing: declares a parameter so it is listed in parameters.
        public void AddParameter(string name, AnimatorControllerParameterType type) => m_params[StringToHash(name)] = type;

        public bool HasState(int layerIndex, int stateID) => m_states.Contains(stateID);
        public bool IsInTransition(int layerIndex) => false;
        public void Play(int stateNameHash, int layer, float normalizedTime) => m_current[Math.Max(0, layer)] = (stateNameHash, Time.time - normalizedTime);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!m_current.TryGetValue(layerIndex, out var cur)) return default;
            return new AnimatorStateInfo { m_hash = cur.hash, m_normalizedTime = Time.time - cur.start };
        }
        // No clip assets exist.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public void SetBool(int id, bool v) { m_bools[id] = v; Note(id, AnimatorControllerParameterType.Bool); }
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        // Nothing reads float or trigger values back: only the parameter is listed.
        public void SetFloat(int id, float v) => Note(id, AnimatorControllerParameterType.Float);
        public void SetTrigger(int id) => Note(id, AnimatorControllerParameterType.Trigger);
        void Note(int id, AnimatorControllerParameterType t) { if (!m_params.ContainsKey(id)) m_params[id] = t; }

        // No avatar: the bone is the descendant transform named like the bone (e.g. "Hips").
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            string n = bone.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }
    }
}
