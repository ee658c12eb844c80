// Stand-in for Unity's UnityEngine.Animator, RuntimeAnimatorController, AnimatorControllerParameter and
// AnimatorStateInfo: a controller lists its parameters; an animator keeps parameter values and its current
// state as a plain store (no state machine runs), the state's time following the frame loop's clock.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimatorControllerParameter[] Parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash, float normalizedTime)
        {
            this.shortNameHash = shortNameHash;
            this.normalizedTime = normalizedTime;
        }

        public int shortNameHash { get; }
        public float normalizedTime { get; }

        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
    }

    public class Animator : Behaviour
    {
        /// <summary>Seconds every state lasts, for its normalized time.</summary>
        const float StateLength = 1f;

        Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        Dictionary<int, float> _floats = new Dictionary<int, float>();
        int _state;
        float _stateStart;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isInitialized { get; private set; }

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.Parameters.ToArray() : Array.Empty<AnimatorControllerParameter>();

        /// <summary>A stable hash of a state or parameter name (FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        void OnEnable() => Rebind();

        /// <summary>Starts over: parameters back to their defaults (as on every enable), state at the entry.</summary>
        public void Rebind()
        {
            _bools = new Dictionary<int, bool>();
            _floats = new Dictionary<int, float>();
            _state = 0;
            _stateStart = Time.time;
            isInitialized = runtimeAnimatorController != null;
        }

        public void Update(float deltaTime) => _stateStart -= deltaTime;

        public void Play(string stateName)
        {
            _state = StringToHash(stateName);
            _stateStart = Time.time;
        }

        public bool GetBool(int id) => _bools.TryGetValue(id, out bool value) && value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public void SetTrigger(string name) => _bools[StringToHash(name)] = true;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(_state, (Time.time - _stateStart) / StateLength);
    }
}
