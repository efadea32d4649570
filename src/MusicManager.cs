/*
 * Plays background music, ambient sounds and scene transition sounds, treating scenes only as
 * fight or not fight. Awake creates one music AudioSource per slot of the longest sequence plus an
 * ambient and a transition source, and starts loading every referenced clip; Update stays idle
 * until all clips are loaded. A sequence plays by scheduling clip i on source i, delayed by the
 * total length of the clips before it. SwitchToScene plays scene intros, StartFight starts battle
 * music after the fight intro, and when all music is silent Update picks a new random sequence for
 * the current scene. StopMusic silences music and ambience and holds off automatic restarts for 20
 * seconds.
 */
using System;
using ExtensionMethods;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

public class MusicManager : MonoBehaviour
{
    public MusicSequence[] battleSequences;
    public AudioClip fightIntro;
    public AudioClip gameplayAmbientSounds;
    public AudioMixerGroup musicMixerGroup;
    public MusicSequence[] otherSequences;
    public AudioClip preparationIntro;
    public AudioClip preparationLoop;
    public AudioMixerGroup soundMixerGroup;
    public AudioClip transitionClip;

    public AudioClip[] ambientSounds;
    /// <summary>
    /// Seconds range (x to y) for the random gap between ambient clips outside fights.
    /// </summary>
    public Vector2 ambientSoundTimeRange;
    /// <summary>
    /// Every clip referenced by this component, keyed by clip name so each is loaded once.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, AudioClip> allClips;
    private AudioSource ambientSource;
    private bool clipsLoaded;
    /// <summary>
    /// Null until the first SwitchToScene completes; only whether it equals FIGHT is ever checked.
    /// </summary>
    private Scene? currentScene;
    private AudioSource[] musicSources;
    private bool started;
    /// <summary>
    /// Time of the last StopMusic; automatic playback waits 20 s after it. It starts at 0, so
    /// nothing auto-plays in the first 20 s of game time either.
    /// </summary>
    private float stopMusicTime;
    private AudioSource transitionSource;
    private float nextAmbientSoundTime;

    public static MusicManager Instance { get; private set; }

    internal void Awake()
    {
        Instance = this;

        int maxLength = 0;
        for (int i = 0; i < battleSequences.Length; i++)
        {
            maxLength = Mathf.Max(battleSequences[i].sequence.Length, maxLength);
        }

        for (int i = 0; i < otherSequences.Length; i++)
        {
            maxLength = Mathf.Max(otherSequences[i].sequence.Length, maxLength);
        }

        // Sized to the longest sequence so any sequence has one source per clip.
        musicSources = new AudioSource[maxLength];
        for (int i = 0; i < maxLength; i++)
        {
            musicSources[i] = gameObject.AddComponent<AudioSource>();
            musicSources[i].playOnAwake = false;
            musicSources[i].loop = false;
            musicSources[i].outputAudioMixerGroup = musicMixerGroup;

            // Priority 1 is near the top of Unity's 0 to 256 scale, so these sources are among the
            // last to be culled when voices run out.
            musicSources[i].priority = 1;
        }

        // The ambient source also carries the gameplay, preparation and fight intros, so while an
        // intro plays Update's ambience check finds it busy.
        ambientSource = gameObject.AddComponent<AudioSource>();
        ambientSource.playOnAwake = false;
        ambientSource.loop = false;
        ambientSource.outputAudioMixerGroup = musicMixerGroup;

        ambientSource.priority = 1;

        ambientSource.clip = gameplayAmbientSounds;

        transitionSource = gameObject.AddComponent<AudioSource>();
        transitionSource.playOnAwake = false;
        transitionSource.loop = false;
        transitionSource.outputAudioMixerGroup = soundMixerGroup;
        transitionSource.priority = 1;

        transitionSource.clip = transitionClip;

        started = false;

        allClips = new System.Collections.Generic.Dictionary<string, AudioClip>
        {
            {preparationIntro.name, preparationIntro},
            {preparationLoop.name, preparationLoop},
            {fightIntro.name, fightIntro},
            {transitionClip.name, transitionClip}
        };

        for (int i = 0; i < battleSequences.Length; i++)
        {
            foreach (AudioClip clip in battleSequences[i].sequence)
            {
                if (!allClips.ContainsKey(clip.name))
                {
                    allClips.Add(clip.name, clip);
                }
            }
        }

        for (int i = 0; i < otherSequences.Length; i++)
        {
            foreach (AudioClip clip in otherSequences[i].sequence)
            {
                if (!allClips.ContainsKey(clip.name))
                {
                    allClips.Add(clip.name, clip);
                }
            }
        }

        foreach (AudioClip clip in ambientSounds)
        {
            if (!allClips.ContainsKey(clip.name))
            {
                allClips.Add(clip.name, clip);
            }
        }

        foreach (AudioClip audioClip in allClips.Values)
        {
            // Update polls each clip's loadState and does nothing else until all report Loaded.
            audioClip.LoadAudioData();
        }

        clipsLoaded = false;
        nextAmbientSoundTime = float.MaxValue;
    }

    internal void Update()
    {
        if (!clipsLoaded)
        {
            foreach (AudioClip audioClip in allClips.Values)
            {
                if (audioClip.loadState != AudioDataLoadState.Loaded)
                {
                    return;
                }
            }
            clipsLoaded = true;
        }

        // Before SwitchToScene sets started, or within 20 s of StopMusic, no music is
        // auto-started.
        if (!started || Time.time - stopMusicTime < 20.0f)
        {
            return;
        }

        bool playing = false;
        for (int i = 0; i < musicSources.Length; i++)
        {
            if (musicSources[i].isPlaying)
            {
                playing = true;
                break;
            }
        }
        // A new random sequence starts with no delay only when every music source is idle; the
        // looping preparation track keeps source 0 playing, so this branch stays off during fight
        // preparation.
        if (!playing)
        {
            if (currentScene.HasValue && currentScene.Value == Scene.FIGHT)
            {
                PlaySequence(battleSequences.RandomElement().sequence, 0);
            }
            else
            {
                PlaySequence(otherSequences.RandomElement().sequence, 0);
            }
        }

        // Outside fights, an idle ambience source plays a random ambient clip, and the next check
        // waits for it to end.
        if (Time.time > nextAmbientSoundTime && currentScene.HasValue && currentScene.Value != Scene.FIGHT)
        {
            float delay = 0.0f;
            if (!ambientSource.isPlaying)
            {
                AudioClip ambientSound = ambientSounds.RandomElement();
                ambientSource.clip = ambientSound;
                ambientSource.Play();
                delay += ambientSound.length;
            }
            // Example: a 10 s clip with a range of (20, 40) sets the next check 30 to 50 s ahead;
            // if the source was busy, only the random gap is added.
            nextAmbientSoundTime = Time.time + delay + Random.Range(ambientSoundTimeRange.x, ambientSoundTimeRange.y);
        }
    }

    private void PlaySequence(AudioClip[] sequence, float delay)
    {
        for (int i = 0; i < musicSources.Length; i++)
        {
            musicSources[i].Stop();
        }

        for (int i = 0; i < sequence.Length; i++)
        {
            // loop is reset here because the fight preparation loop leaves source 0 looping.
            musicSources[i].loop = false;
            musicSources[i].clip = sequence[i];
            musicSources[i].PlayDelayed(delay);
            // Example: clips of 30 s and 45 s after a 5 s delay start at 5 s and 35 s.
            delay += sequence[i].length;
        }
    }

    public void PlayTransitionSound(Scene newScene)
    {
        // Music stops when no scene is known yet or the move crosses between fight and non-fight;
        // the transition sound plays in every case.
        if (!currentScene.HasValue || ((newScene == Scene.FIGHT) != (currentScene.Value == Scene.FIGHT && currentScene.HasValue)))
        {
            StopMusic();
        }
        transitionSource.Play();
    }

    public void SwitchToScene(Scene newScene)
    {
        StartCoroutine(SwitchToSceneInternal(newScene));
    }

    private IEnumerator SwitchToSceneInternal(Scene newScene)
    {
        started = true;
        nextAmbientSoundTime = Time.time + Random.Range(ambientSoundTimeRange.x, ambientSoundTimeRange.y);
        // Moving between two non-fight scenes, or fight to fight, keeps the current music and
        // leaves currentScene unchanged, though the ambience timer above is still reset.
        if (currentScene.HasValue && ((newScene == Scene.FIGHT) == (currentScene.Value == Scene.FIGHT && currentScene.HasValue)))
        {
            yield break;
        }

        // Scene music waits for any transition sound from PlayTransitionSound to finish, polling
        // every 0.1 s.
        while (transitionSource.isPlaying)
        {
            yield return new WaitForSeconds(0.1f);
        }

        if (newScene != Scene.FIGHT)
        {
            ambientSource.Stop();
            ambientSource.clip = gameplayAmbientSounds;
            ambientSource.Play();
            // The music sequence starts only once the gameplay ambience clip has played through.
            PlaySequence(otherSequences.RandomElement().sequence, gameplayAmbientSounds.length);
        }
        else
        {
            for (int i = 0; i < musicSources.Length; i++)
            {
                musicSources[i].Stop();
            }

            // Fight preparation: the intro plays on the ambient source and the preparation loop
            // follows on source 0, repeating until StartFight replaces it.
            ambientSource.clip = preparationIntro;
            musicSources[0].clip = preparationLoop;
            musicSources[0].loop = true;
            ambientSource.Play();
            musicSources[0].PlayDelayed(preparationIntro.length);
        }

        // Assigned only after the wait, so a second switch started during the wait still compares
        // against the previous scene.
        currentScene = newScene;
    }

    public void StartFight()
    {
        // Allowed when no scene is known yet; only a known non-fight scene throws.
        if (currentScene.HasValue && currentScene.Value != Scene.FIGHT)
        {
            throw new TitanException("Trying to start fight music outside of a fight", -1);
        }

        ambientSource.Stop();
        ambientSource.clip = fightIntro;
        ambientSource.Play();
        // PlaySequence stops every music source first, which ends the looping preparation track.
        PlaySequence(battleSequences.RandomElement().sequence, fightIntro.length);
    }

    public void StopMusic()
    {
        ambientSource.Stop();
        for (int i = 0; i < musicSources.Length; i++)
        {
            musicSources[i].Stop();
        }

        // Starts the 20 s window in Update during which no new sequence is picked.
        stopMusicTime = Time.time;
    }
}

/// <summary>
/// Serializable so each sequence's clip array can be filled in the Unity inspector as an element of
/// the arrays above.
/// </summary>
[Serializable]
public class MusicSequence
{
    public AudioClip[] sequence;
}
