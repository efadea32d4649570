/*
 * Checks the music manager's three audio sources after loading. Switching to the fight scene puts
 * the preparation loop on the music source and the intro on the second source. Outside fights, an
 * ambient sound plays once enough time has passed.
 */
using UnityEngine;
using Xunit;

public class MusicTests
{
    // The Common scene's manager once the start has played the home scene's music.
    static MusicManager Music()
    {
        World.Reset();
        LoadedGame.Load();
        return MusicManager.Instance;
    }

    [Fact]
    public void SwitchToScenePlaysThatScenesMusic()
    {
        MusicManager music = Music();
        AudioSource[] sources = music.GetComponents<AudioSource>(); // music, ambience, transition
        Assert.Same(music.otherSequences[0].sequence[0], sources[0].clip);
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
        MusicManager music = Music();

        // Two frames of 21 seconds each let the ambient timer run out.
        World.Frames(2, 21f);

        Assert.Same(music.ambientSounds[0], music.GetComponents<AudioSource>()[1].clip);
    }
}
