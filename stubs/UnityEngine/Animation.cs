// Stand-in for UnityEngine's Animator: keeps the current state per layer and the parameters; states are registered by the host (no clips are played).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_clip;
        public AnimationClip clip => m_clip;
    }

    public struct AnimatorStateInfo
    {
        internal int m_hash;
        internal float m_normalizedTime;
        public int shortNameHash => m_hash;
        public float normalizedTime => m_normalizedTime;
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55,
    }

    public class Animator : Behaviour
    {
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        // State name hash -> clip length in seconds.
        internal Dictionary<int, float> m_states = new Dictionary<int, float>();
        internal Dictionary<int, (int hash, float start)> m_current = new Dictionary<int, (int, float)>();
        internal Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        internal Dictionary<int, float> m_floats = new Dictionary<int, float>();
        internal HashSet<int> m_triggers = new HashSet<int>();
        internal Dictionary<int, AnimatorControllerParameterType> m_params = new Dictionary<int, AnimatorControllerParameterType>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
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

        // Host-facing: the game stand-in registers the controller's states (and their clip lengths).
        public void AddState(string name, float length = 1f)
        {
            m_states[StringToHash(name)] = length > 0f ? length : 1f;
            m_states[StringToHash("Base Layer." + name)] = length > 0f ? length : 1f;
        }
        // Host-facing: declares a parameter so it is listed in parameters.
        public void AddParameter(string name, AnimatorControllerParameterType type) => m_params[StringToHash(name)] = type;

        public bool HasState(int layerIndex, int stateID) => m_states.ContainsKey(stateID);
        public bool IsInTransition(int layerIndex) => false;
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int l = Math.Max(0, layer);
            float start = Time.time;
            if (!float.IsNegativeInfinity(normalizedTime)) start -= normalizedTime * StateLength(stateNameHash);
            m_current[l] = (stateNameHash, start);
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        float StateLength(int hash) => m_states.TryGetValue(hash, out float len) ? len : 1f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!m_current.TryGetValue(layerIndex, out var cur)) return default;
            float len = StateLength(cur.hash);
            return new AnimatorStateInfo { m_hash = cur.hash, m_normalizedTime = (Time.time - cur.start) / len };
        }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (!m_current.TryGetValue(layerIndex, out var cur) || runtimeAnimatorController == null) return new AnimatorClipInfo[0];
            return runtimeAnimatorController.animationClips.Where(c => c != null && StringToHash(c.name) == cur.hash)
                .Select(c => new AnimatorClipInfo { m_clip = c }).ToArray();
        }

        public void SetBool(int id, bool v) { m_bools[id] = v; Note(id, AnimatorControllerParameterType.Bool); }
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetFloat(int id, float v) { m_floats[id] = v; Note(id, AnimatorControllerParameterType.Float); }
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetTrigger(int id) { m_triggers.Add(id); Note(id, AnimatorControllerParameterType.Trigger); }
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
