// Stand-in for Unity's animation and particle components (Animation, AnimationState, AnimationClip, Animator, ParticleSystem): they keep their settings, nothing moves.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { ClampForever = 8 }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public class AnimationState
    {
        public float length { get; internal set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        public AnimationClip clip { get; set; }

        public AnimationState this[string name]
        {
            get
            {
                if (!states.TryGetValue(name, out AnimationState state))
                    states[name] = state = new AnimationState { length = clip != null && clip.name == name ? clip.length : 0f };
                return state;
            }
        }

        public bool Play() { return clip != null && Play(clip.name); }

        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            state.enabled = true;
            state.time = 0f;
            return true;
        }

        public void Stop()
        {
            foreach (AnimationState state in states.Values)
            {
                state.enabled = false;
                state.time = 0f;
            }
        }

        public void Sample() { }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        public void Play(int stateNameHash, int layer, float normalizedTime) { }

        public void SetTrigger(string name) { }
    }

    public class ParticleSystem : Component
    {
        public bool playOnAwake { get; set; } = true;
        public float duration { get; set; } = 5f;
        public float startDelay { get; set; }
        public float startSize { get; set; } = 1f;

        public void Play(bool withChildren = true) { }

        public void Stop(bool withChildren = true) { }

        public void Pause() { }

        public void Clear(bool withChildren = true) { }
    }
}
