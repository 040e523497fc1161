using System.Linq;
using System.Reflection;
using UnityEngine;
using ValsaFen;
using Xunit;

public class HeldToyTests
{
    // The registered valuable spawned by the game, its first frame run, then grabbed by the local player.
    private static (GameObject toy, PhysGrabObject grab) SpawnAndGrab(string name, Vector3 position)
    {
        var toy = StandInGame.Spawn("Valuables/" + name, position);
        // Two frames run before the grab so the toy's start-up work is done; the CD player test
        // shows its grip midpoint only settles after the second step.
        StandIn.Step();
        StandIn.Step();
        var grab = toy.GetComponent<PhysGrabObject>();
        PhysGrabber.instance.OverrideGrab(grab, 0.1f, false);
        return (toy, grab);
    }

    /// <summary>
    /// Inactive children are searched too, because parts such as the waltzing pair start disabled;
    /// First throws if no child has exactly this name.
    /// </summary>
    private static T Part<T>(GameObject toy, string name) where T : Component =>
        toy.GetComponentsInChildren<T>(true).First(part => part.gameObject.name == name);

    [Fact]
    public void CdPlayer_loops_its_melody_in_3d_and_calls_enemies_every_second_while_held()
    {
        Harness.Play();
        // The enemy stands about 3.2 m from the toy spawned at (0, 1, 1), so it is within reach of
        // the calls.
        var investigate = StandInGame.AddEnemy(new Vector3(3f, 0f, 1f)).GetComponentInChildren<EnemyStateInvestigate>();
        int heard = 0;
        investigate.onInvestigateTriggered.AddListener(() => heard++);
        var toy = StandInGame.Spawn("Valuables/" + Plugin.PrefabName, new Vector3(0f, 1f, 1f));
        var grab = toy.GetComponent<PhysGrabObject>();
        // The grip centre of the player shell, in the toy's local space, is where the grab
        // midpoint must end up; before any frame runs the prefab's offset is more than 1 cm away
        // from it.
        var grip = toy.transform.InverseTransformPoint(PlayerShell.GripCenter(toy.transform.Find("Player shell")));
        Assert.True((grab.midPointOffset - grip).magnitude > 0.01f);
        StandIn.Step();
        StandIn.Step();
        Assert.True((grab.midPointOffset - grip).magnitude < 1e-4f && (grab.midPoint - toy.transform.TransformPoint(grip)).magnitude < 1e-4f);
        var speaker = Part<AudioSource>(toy, "Pingi speaker");
        Assert.False(speaker.isPlaying);

        PhysGrabber.instance.OverrideGrab(grab, 0.1f, false);
        // Three investigations in 2.5 s match one call at the grab and one each second after it,
        // at 0, 1 and 2 s.
        StandIn.Run(2.5f);
        Assert.True(speaker.isPlaying && speaker.loop && speaker.spatialBlend == 1f && speaker.clip == Plugin.Melody);
        Assert.Equal(3, heard);
        // The private trigger position is read by reflection to prove that enemies are sent to the
        // speaker itself, not to the toy's root.
        var heardAt = (Vector3)typeof(EnemyStateInvestigate).GetField("onInvestigateTriggeredPosition", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(investigate)!;
        Assert.Equal(speaker.transform.position, heardAt);

        PhysGrabber.instance.ReleaseObject();
        // Two silent seconds after release leave the count at 3, so the calls stop together with
        // the music.
        StandIn.Run(2f);
        Assert.False(speaker.isPlaying);
        Assert.Equal(3, heard);
    }

    [Fact]
    public void Edward_lights_up_sweeps_its_spotlights_and_sings_while_held()
    {
        Harness.Play();
        var toy = StandInGame.Spawn("Valuables/" + Plugin.EdwardPrefabName, new Vector3(0f, 0f, 2f));
        var lights = toy.GetComponent<HeldEdwardLights>();
        StandIn.Step();
        // One unheld frame is enough for the lights to settle in their off state.
        Assert.True(lights.MatchesState(false));

        PhysGrabber.instance.OverrideGrab(toy.GetComponent<PhysGrabObject>(), 0.1f, false);
        StandIn.Step();
        Assert.True(lights.MatchesState(true));
        Assert.True(lights.MusicPlaying);
        var before = lights.SpotlightDirection;
        StandIn.Run(0.5f);
        // Only horizontal directions are compared, so a 45° sweep in 0.5 s means the spotlights
        // turn at about 90° per second.
        Assert.InRange(Vector3.Angle(Vector3.ProjectOnPlane(before, Vector3.up), Vector3.ProjectOnPlane(lights.SpotlightDirection, Vector3.up)), 44.5f, 45.5f);
        Assert.True(lights.MatchesState(true) && lights.MusicPlaying);

        PhysGrabber.instance.ReleaseObject();
        StandIn.Step();
        Assert.True(lights.MatchesState(false));
        Assert.False(lights.MusicPlaying);
    }

    [Fact]
    public void MusicBox_opens_its_lid_spins_the_dancers_and_plays_while_held()
    {
        Harness.Play();
        var (toy, _) = SpawnAndGrab("Valuable Moon Palace Music Box", new Vector3(0f, 1f, 1f));
        var lid = Part<Transform>(toy, "Hinged walnut lid");
        var dancers = Part<Transform>(toy, "Waltzing pair");
        var song = Part<AudioSource>(toy, "Moon waltz music");
        var light = Part<Light>(toy, "Moonlight inside the music box");
        // One more frame after the grab lets the song start before the lid has moved.
        StandIn.Step();
        // The song starts quietly and the dancers and light wait for the lid.
        Assert.True(song.isPlaying && song.volume < 0.03f && !light.enabled && !dancers.gameObject.activeSelf);
        StandIn.Run(0.44f);
        // After 0.44 s the lid is still opening, between 90° and just short of its 102° stop; the
        // next frame reaches the stop.
        Assert.InRange(Quaternion.Angle(Quaternion.identity, lid.localRotation), 90f, 101.8f);
        StandIn.Step();
        Assert.Equal(102f, Quaternion.Angle(Quaternion.identity, lid.localRotation), 0.1f);
        var turn = dancers.localRotation;
        StandIn.Step();
        // The dancers appear and turn more than 0.5° in a single frame only once the lid is fully
        // open.
        Assert.True(dancers.gameObject.activeSelf && Quaternion.Angle(turn, dancers.localRotation) > 0.5f);
        Assert.True(song.isPlaying && song.clip == Plugin.MoonWaltzSong && song.volume == 0.22f && light.enabled);

        PhysGrabber.instance.ReleaseObject();
        // 0.34 s after release is enough for the lid to close and for the dancers, light and song
        // to be off.
        StandIn.Run(0.34f);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, lid.localRotation), 0.1f);
        Assert.False(dancers.gameObject.activeSelf || light.enabled || song.isPlaying);
    }

    [Fact]
    public void Wolf_dances_to_its_song_and_turns_the_holders_camera_then_rests()
    {
        Harness.Play();
        var (toy, _) = SpawnAndGrab("Valuable IchWillNicht", new Vector3(0f, 1f, 1f));
        var joints = toy.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name is "Wolf dance visuals" or "Upper joint" or "Lower joint" or "Wolf tail").ToArray();
        // The rest pose is captured before any dance frame, so the check after release can require
        // an exact return to it.
        var rest = joints.Select(t => (t.localPosition, t.localRotation)).ToArray();
        var song = Part<AudioSource>(toy, "Dancing wolf speaker");
        var aim = PlayerController.instance.cameraAim;

        StandIn.Run(1f);
        Assert.True(song.isPlaying && song.clip == Plugin.WolfMelody);
        // The pitch stretches or squeezes the clip to exactly one 15.68 s loop; for example, a
        // 31.36 s clip would play at pitch 2.
        Assert.Equal(Plugin.WolfMelody!.length / 15.68f, song.pitch, 1e-4f);
        Assert.True(joints.Where(t => t.name != "Lower joint").All(t => Quaternion.Angle(t.localRotation, Quaternion.identity) > 0.1f));
        float aimed = aim.AimX;
        Assert.True(aimed > 0f);
        // Wherever the song is, the body takes the routine's pose for that point of the 15.68 s loop.
        song.timeSamples = Plugin.WolfMelody.samples / 3;
        // Seeking to a third of the clip gives 15.68 / 3 ≈ 5.23 s into the routine, and the body
        // must match that sampled pose after one frame.
        var pose = WolfEmoteDance.Sample(song.timeSamples * (15.68f / Plugin.WolfMelody.samples));
        StandIn.Step();
        var body = joints.First(t => t.name == "Wolf dance visuals");
        Assert.True(Quaternion.Angle(body.localRotation, Quaternion.Euler(0f, pose.Yaw, pose.Lean)) < 0.05f);
        // The holder's camera keeps turning in the same direction while the dance goes on.
        Assert.True(aim.AimX > aimed);

        PhysGrabber.instance.ReleaseObject();
        StandIn.Step();
        Assert.False(song.isPlaying);
        for (int i = 0; i < joints.Length; i++)
            Assert.True((joints[i].localPosition - rest[i].localPosition).magnitude < 1e-5f && Quaternion.Angle(joints[i].localRotation, rest[i].localRotation) < 0.05f);
    }

    [Fact]
    public void Wand_shines_freezes_near_enemies_and_a_shake_throws_orbs_that_splash()
    {
        Harness.Play();
        var near = StandInGame.AddEnemy(new Vector3(3f, 0f, 1f)).GetComponentInChildren<Enemy>();
        // Enemies at 3 m and 12 m show that the freeze has a limited reach: only the near one is
        // frozen.
        var far = StandInGame.AddEnemy(new Vector3(12f, 0f, 1f)).GetComponentInChildren<Enemy>();
        var (toy, _) = SpawnAndGrab("Valuable Lunar Prismana", new Vector3(0f, 0.8f, 1f));
        StandIn.Step();
        Assert.True(new[] { "Prismatic room fill", "Prism sweep A", "Prism sweep B" }.All(name => Part<Light>(toy, name).enabled));
        Assert.True(new[] { "Moon Prism pink stars", "Moon Prism turquoise stars", "Moon Prism light streaks" }.All(name => Part<ParticleSystem>(toy, name).particleCount > 0));
        var crystal = Part<Renderer>(toy, "Pearlescent silver crystal");
        var glow = new MaterialPropertyBlock();
        crystal.GetPropertyBlock(glow);
        Assert.True(glow.GetColor(Shader.PropertyToID("_EmissionColor")).maxColorComponent > 1f);
        var song = Part<AudioSource>(toy, "Moon Prism speaker");
        Assert.True(song.isPlaying && song.clip == Plugin.MoonPrismSong);
        StandIn.Run(1f);
        Assert.True(near.FreezeTimer > 0f);
        Assert.Equal(0f, far.FreezeTimer);

        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.position = new Vector3(0f, 0f, 1f);
        // A 0.1 m thick slab centred at y = 0 has its top at y = 0.05, which is the height where
        // the chime sounds when an orb lands.
        floor.transform.localScale = new Vector3(20f, 0.1f, 20f);
        var orbs = toy.GetComponentsInChildren<MoonOrbCollision>().Select(orb => orb.GetComponent<ParticleSystem>()).ToArray();
        // A hand swinging the wand right, then back left.
        foreach (float step in Enumerable.Repeat(0.05f, 9).Concat(Enumerable.Repeat(-0.05f, 9)))
        {
            // Nine steps of 0.05 m move the wand 0.45 m right, then nine more bring it back, which
            // is a brisk return stroke.
            toy.transform.position += new Vector3(step, 0f, 0f);
            StandIn.Step();
        }
        Assert.Equal(6, orbs.Sum(orb => orb.particleCount));
        var chime = Part<AudioSource>(toy, "Moon orb chime");
        // The last system with this name is taken as the splash droplets.
        var droplets = toy.GetComponentsInChildren<ParticleSystem>().Last(system => system.name == "Moon orb particles");
        StandIn.Run(0.8f);
        Assert.True(droplets.particleCount > 0 && chime.isPlaying);
        Assert.Equal(0.05f, chime.transform.position.y, 1e-3f);

        PhysGrabber.instance.ReleaseObject();
        StandIn.Step();
        crystal.GetPropertyBlock(glow);
        // One frame after release turns off the lights, the song and the crystal's emission, and
        // clears the star particles.
        Assert.False(Part<Light>(toy, "Prismatic room fill").enabled || song.isPlaying || glow.GetColor(Shader.PropertyToID("_EmissionColor")).maxColorComponent > 0f);
        Assert.Equal(0, Part<ParticleSystem>(toy, "Moon Prism pink stars").particleCount);
    }

    [Fact]
    public void PrismShake_bursts_on_a_brisk_return_stroke_only()
    {
        var shake = new PrismShake();
        // Every sample moves along x only, so any burst direction is either Vector3.left or
        // Vector3.right.
        bool Feed(float x, float at, out Vector3 direction) => shake.Sample(new Vector3(x, 0f, 0f), at, out direction);
        // Out and back, 0.1 m every 0.05 s: the return bursts along the way back.
        Assert.False(Feed(0f, 0f, out _) || Feed(0.1f, 0.05f, out _) || Feed(0.2f, 0.1f, out _));
        // Coming back from 0.2 to 0.1 in 0.05 s is 2 m/s against the previous direction, which
        // fires a burst pointing left.
        Assert.True(Feed(0.1f, 0.15f, out var burst));
        Assert.Equal(Vector3.left, burst);
        // The cooldown swallows an immediate second shake.
        Assert.False(Feed(0.2f, 0.2f, out _) || Feed(0.1f, 0.25f, out _));
        // After the cooldown a slow stroke does not count, and a long gap breaks the stroke.
        Assert.False(Feed(0.12f, 1.2f, out _) || Feed(0.14f, 1.25f, out _) || Feed(0.04f, 1.3f, out _));
        // The 0.3 s gap after 1.3 s breaks the stroke, and the outward move that follows cannot
        // fire on its own.
        Assert.False(Feed(0.14f, 1.6f, out _) || Feed(0.24f, 1.65f, out _));
    }

    [Fact]
    public void Spectrum_blends_the_palette_cyclically()
    {
        // Only red, green and blue are compared, as a summed absolute difference; alpha is
        // ignored.
        static void Same(Color expected, Color actual) => Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) < 1e-4f);
        Same(new Color(0.06f, 1f, 0.65f), HeldMoonPrism.Spectrum(0f));
        // Phase 0.3 must give the exact halfway mix of two neighbouring palette colours.
        Same(Color.Lerp(new Color(0.12f, 0.42f, 1f), new Color(0.53f, 0.11f, 1f), 0.5f), HeldMoonPrism.Spectrum(0.3f));
        // The last colour blends back into the first, and phases outside [0, 1) wrap.
        Same(Color.Lerp(new Color(1f, 0.6f, 0.08f), new Color(0.06f, 1f, 0.65f), 0.5f), HeldMoonPrism.Spectrum(0.9f));
        // −0.7 wraps to 0.3 because the phase is taken modulo 1.
        Same(HeldMoonPrism.Spectrum(0.3f), HeldMoonPrism.Spectrum(-0.7f));
    }

    [Fact]
    public void WolfDance_interpolates_its_keys_and_wraps_the_loop()
    {
        // 1.24 s is source frame 31, a fifth of the way from key 30 to key 35: linear body, eased limbs.
        var frame = WolfEmoteDance.Sample(1.24f);
        Assert.Equal(Mathf.Lerp(-39f, -25f, 0.2f), frame.Yaw, 1e-3f);
        // The limbs use smoothstep easing: with t = 0.2, 3t² − 2t³ = 0.12 − 0.016 = 0.104.
        Assert.Equal(Mathf.Lerp(0.6f, 0.47f, 0.104f), frame.Spread, 1e-4f);
        // The last leg spans the two frames from 390 to 392.
        Assert.Equal(Mathf.Lerp(-4.4f, -2.4f, 0.5f), WolfEmoteDance.Sample(15.64f).Lean, 1e-3f);
        var later = WolfEmoteDance.Sample(15.68f + 1.24f);
        Assert.Equal(frame.Yaw, later.Yaw, 1e-2f);
        // Yaw repeats one 15.68 s loop later, but At keeps the unwrapped time.
        Assert.Equal(15.68f + 1.24f, later.At);
    }

    [Fact]
    public void WolfMotionTrack_blends_its_last_frame_back_into_the_first()
    {
        // The private static sample table is reached by reflection and written into directly; each
        // frame holds 14 values, and its first value is read as Shift.
        var samples = (float[])typeof(WolfMotionTrack).GetField("Samples", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        try
        {
            samples[391 * 14] = 1f;
            samples[0] = 3f;
            // 15.66 s lies halfway between frame 391 at 15.64 s and the wrap back to frame 0 at
            // 15.68 s, so Shift is (1 + 3) / 2 = 2.
            Assert.Equal(2f, new WolfMotionTrack.Frame(15.66f).Shift, 1e-2f);
            // −0.02 s wraps to 15.66 s and gives the same blend.
            Assert.Equal(2f, new WolfMotionTrack.Frame(-0.02f).Shift, 1e-2f);
            // Exactly two loops in lands on frame 0.
            Assert.Equal(3f, new WolfMotionTrack.Frame(15.68f * 2f).Shift, 1e-2f);
        }
        finally { samples[391 * 14] = samples[0] = 0f; }
    }
}
