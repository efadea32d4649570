// Stand-in for Unity's UnityEngine.Audio mixer and mixer groups: no sound, a set parameter is accepted and dropped.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public bool SetFloat(string name, float value) { return true; }
    }

    public class AudioMixerGroup : Object { }
}
