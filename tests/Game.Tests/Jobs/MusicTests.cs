using UnityEngine;
using Xunit;

public class MusicTests
{
    static AudioClip Clip(string name) => new AudioClip { name = name };

    // The manager as the Common scene holds it: one clip per sequence, each clip named apart.
    static MusicManager Music(AudioClip other, AudioClip battle, AudioClip ambient = null)
    {
        GameObject go = new GameObject("Music");
        go.SetActive(false);
        MusicManager music = go.AddComponent<MusicManager>();
        music.otherSequences = new[] { new MusicSequence { sequence = new[] { other } } };
        music.battleSequences = new[] { new MusicSequence { sequence = new[] { battle } } };
        music.fightIntro = Clip("fightIntro");
        music.preparationIntro = Clip("preparationIntro");
        music.preparationLoop = Clip("preparationLoop");
        music.transitionClip = Clip("transition");
        music.gameplayAmbientSounds = Clip("gameplayAmbient");
        music.ambientSounds = ambient == null ? new AudioClip[0] : new[] { ambient };
        music.ambientSoundTimeRange = new Vector2(1f, 1f);
        go.SetActive(true);
        return music;
    }

    [Fact]
    public void SwitchToScenePlaysThatScenesMusic()
    {
        World.Reset();
        AudioClip ship = Clip("ship"), battle = Clip("battle");
        MusicManager music = Music(ship, battle);
        AudioSource[] sources = music.GetComponents<AudioSource>(); // music, ambience, transition

        music.PlayTransitionSound(Scene.NONE);
        music.SwitchToScene(Scene.NONE);
        Assert.Same(ship, sources[0].clip);
        Assert.Same(music.gameplayAmbientSounds, sources[1].clip);

        music.PlayTransitionSound(Scene.FIGHT);
        music.SwitchToScene(Scene.FIGHT);
        Assert.Same(music.preparationLoop, sources[0].clip);
        Assert.True(sources[0].isPlaying);
        Assert.Same(music.preparationIntro, sources[1].clip);
    }

    [Fact]
    public void AnAmbientSoundPlaysOutsideFightsWhenItsTimeComes()
    {
        World.Reset();
        AudioClip ambient = Clip("ambient");
        MusicManager music = Music(Clip("ship"), Clip("battle"), ambient);
        music.SwitchToScene(Scene.NONE);

        World.Frames(2, 21f);

        Assert.Same(ambient, music.GetComponents<AudioSource>()[1].clip);
    }
}
