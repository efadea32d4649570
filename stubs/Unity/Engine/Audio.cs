// Stand-in for Unity's AudioSource and AudioClip: no sound; a source counts as playing until its clip's length has passed.
namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loaded }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
        public AudioDataLoadState loadState { get; private set; }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float end;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get { return playing && clip != null && (loop || Time.time < end); } }

        public void Play() { PlayDelayed(0f); }

        public void PlayDelayed(float delay)
        {
            playing = true;
            end = Time.time + delay + (clip != null ? clip.length : 0f);
        }

        public void PlayOneShot(AudioClip clip) { }

        public void Stop() { playing = false; }
    }
}
