/*
 * Checks the static Framework.Audio engine on the shipped sound dictionary: each fact creates
 * sources, plays them, reads their output volume or play state, and then destroys them.
 */
using Framework;
using Framework.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

/// <summary>
/// All calls go through the static CEngine, so these tests are kept from running in parallel with
/// other collections.
/// </summary>
[CollectionDefinition("AudioEngine", DisableParallelization = true)]
public class AudioEngineCollection { }

/// <summary>Framework.Audio on the shipped sounds.xml (needs an OpenAL device: ALSOFT_DRIVERS=null headless).</summary>
[Collection("AudioEngine")]
public class AudioTests
{
    public AudioTests()
    {
        // xUnit builds a new instance for each fact, so this runs before every test and resets the
        // volumes the previous one changed.
        CEngine.Init(new ContentManager(new GameServiceContainer(), "Content"), 2);
        CEngine.LoadSampleDictionary("Content\\sounds\\sounds.xml");
        CEngine.SetMasterVolume(1.0f);
        CEngine.SetGroupVolume("FX", 1.0f);
    }

    [Fact]
    public void SourceFarFromBothListenersIsQuieterThanNearOne()
    {
        CEngine.UpdateListener(0, new TVector3(0, 0, 0), new TVector3(0, 0, -1));
        CEngine.UpdateListener(1, new TVector3(1000, 0, 0), new TVector3(0, 0, -1));
        CSource nearFirst = CEngine.CreateSoundSource("engine", 0);
        CSource nearSecond = CEngine.CreateSoundSource("engine", 0);
        // The far source at (500,0,500) is about 707 units from both listeners. Each near source
        // is 5 units from its own listener, and both near sources play at full volume.
        CSource far = CEngine.CreateSoundSource("engine", 0);
        nearFirst.Play3D(new TVector3(0, 0, -5));
        nearSecond.Play3D(new TVector3(1000, 0, -5));
        far.Play3D(new TVector3(500, 0, 500));

        Assert.Equal(1.0f, nearFirst.GetOutputVolume());
        Assert.Equal(1.0f, nearSecond.GetOutputVolume());
        Assert.True(far.GetOutputVolume() < 0.1f);

        far.SetPosition(new TVector3(0, 0, -5));
        Assert.Equal(1.0f, far.GetOutputVolume());
        CEngine.DestroySoundSource(ref nearFirst);
        CEngine.DestroySoundSource(ref nearSecond);
        CEngine.DestroySoundSource(ref far);
    }

    [Fact]
    public void GroupAndMasterVolumesMultiplyTheSourceVolume()
    {
        Assert.Null(CEngine.CreateSoundSource("no such sound", 0));
        CSource source = CEngine.CreateSoundSource("go", 0);
        source.SetVolume(0.5f);
        CEngine.SetGroupVolume("FX", 0.5f);
        CEngine.SetMasterVolume(0.4f);
        source.Play();

        // 0.5 source × 0.5 group × 0.4 master gives 0.1. It is checked to four decimals because
        // the float product is inexact.
        Assert.Equal(0.1f, source.GetOutputVolume(), 4);
        CEngine.DestroySoundSource(ref source);
        // Passing the source by ref lets the destroy call clear the caller's variable.
        Assert.Null(source);
    }

    [Fact]
    public void ResumeAllSoundsResumesOnlyWhatPauseAllSoundsPausedAndOnlyWhenAllowed()
    {
        CSource playing = CEngine.CreateSoundSource("engine", 0);
        CSource pausedByOwner = CEngine.CreateSoundSource("engine", 0);
        playing.Play();
        pausedByOwner.Play();
        pausedByOwner.Pause();

        // With resume disallowed, ResumeAllSounds leaves the paused source paused.
        CEngine.AllowResume(false);
        CEngine.PauseAllSounds();
        CEngine.ResumeAllSounds();
        Assert.True(playing.IsPaused());

        CEngine.AllowResume(true);
        CEngine.ResumeAllSounds();
        Assert.True(playing.IsPlaying());
        // A source its owner paused before PauseAllSounds is not resumed.
        Assert.True(pausedByOwner.IsPaused());
        CEngine.DestroySoundSource(ref playing);
        CEngine.DestroySoundSource(ref pausedByOwner);
    }
}
