// Jobs 5 to 10 in play: the crystal's preset, the tea cup, the Doshirak, the banner and the standee, spawned and handled as the game does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValsaFen;
using Xunit;

public class InPlayTests
{
    /// <summary>
    /// The dots are part of the prefab's name.
    /// </summary>
    private const string Tea = "Valuables/Valuable Vanilly 2.0.0.7.";
    /// <summary>
    /// These field references read the private values as they are right now, so each call sees the
    /// current price or tea count.
    /// </summary>
    private static readonly AccessTools.FieldRef<ValuableObject, float> Value =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private static readonly AccessTools.FieldRef<SpillableTea, int> Remaining =
        AccessTools.FieldRefAccess<SpillableTea, int>("remaining");
    private static byte[]? resource; // what the plugin's tea resources read while a reader test feeds them bad data

    /// <summary>
    /// Spawning 2 m to the side and running one frame lets the valuable finish its setup before a
    /// test touches it.
    /// </summary>
    private static GameObject Spawn(string path)
    {
        Harness.Play();
        var spawned = StandInGame.Spawn(path, new Vector3(2f, 0f, 1f));
        StandIn.Step();
        return spawned;
    }

    private static void Grab(GameObject valuable) =>
        PhysGrabber.instance.OverrideGrab(valuable.GetComponent<PhysGrabObject>(), 0.1f, false);

    private static void Tilt(GameObject valuable, float degrees, float seconds)
    {
        // The rotation is set absolutely each time, so tilts do not add up: Tilt(cup, 0f, …)
        // stands the cup upright again.
        valuable.transform.rotation = Quaternion.Euler(degrees, 0f, 0f);
        StandIn.Run(seconds);
    }

    private static string[] Phrases() =>
        new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("ValsaFen.tea-phrases.txt")!).ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void Crystal_has_its_own_tougher_durability_preset_and_the_sculpture_keeps_its_own()
    {
        var crystal = Spawn("Valuables/Valuable Simsy Plumbomby").GetComponent<ValuableObject>().durabilityPreset;
        var stock = Resources.Load<GameObject>("Valuables/03 Medium/Valuable Museum Cubic Sculpture")
            .GetComponent<ValuableObject>().durabilityPreset;
        // The crystal must get a preset object of its own, since changing a shared one would also
        // change the stock sculpture.
        Assert.NotSame(stock, crystal);
        Assert.Equal((70f, 70f), (crystal.fragility, crystal.durability));
        Assert.Equal((100f, 60f), (stock.fragility, stock.durability));
    }

    [Fact]
    public void Tea_cup_steams_upward_pours_when_tipped_charging_each_pour_once_and_stops_steaming_empty()
    {
        var cup = Spawn(Tea);
        var tea = cup.GetComponent<SpillableTea>();
        var model = cup.transform.Find("Pink autumn tea cup");
        var steam = cup.transform.Find("Tea steam").GetComponent<ParticleSystem>();
        var droplets = cup.transform.Find("Pouring tea droplets").GetComponent<ParticleSystem>();
        var valuable = cup.GetComponent<ValuableObject>();
        var price = Value(valuable);

        // A 30° tilt does not pour. The steam sits 0.88 units above the cup in model space and
        // keeps pointing straight up while the cup is tilted.
        Tilt(cup, 30f, 0.02f);
        Assert.True(Vector3.Distance(steam.transform.position, model.TransformPoint(new Vector3(0f, 0.88f, 0f))) < 1e-4f);
        Assert.True(Vector3.Dot(steam.transform.forward, Vector3.up) > 0.9999f);
        Assert.False(droplets.isEmitting);

        Tilt(cup, 60f, 0.3f);
        Assert.True(droplets.isEmitting && droplets.particleCount > 0);
        StandIn.Run(1.2f);
        Assert.Equal(6, Remaining(tea));
        Assert.True(model.Find("Tea surface").localPosition.y < -0.05f);
        // The whole 60° pour, which empties two of the eight portions, costs 7% only once; for
        // example, a price of 1000 becomes 930.
        Assert.Equal(Mathf.Round(price * 0.93f), Value(valuable));

        Tilt(cup, 0f, 0.02f);
        Assert.False(droplets.isEmitting);
        Tilt(cup, 180f, 2f);
        Assert.Equal(0, Remaining(tea));
        // The 180° pour empties the cup and is charged one more time: 930 × 0.93 = 864.9, which
        // rounds to 865.
        Assert.Equal(Mathf.Round(Mathf.Round(price * 0.93f) * 0.93f), Value(valuable));
        Assert.False(steam.isEmitting);
        Assert.False(model.Find("Tea surface").gameObject.activeSelf);
        Assert.DoesNotContain("Exception", Harness.Log);
    }

    [Fact]
    public void Held_tea_cup_has_the_player_speak_cup_phrases_and_the_love_potion_chat_in_russian()
    {
        var cup = Spawn(Tea);
        var phrases = Phrases();
        var avatar = PhysGrabber.instance.playerAvatar;
        var caption = AccessTools.FieldRefAccess<SoloTeaVoice, string>("caption");
        Grab(cup);
        // The voice component must not exist 2.9 s after the grab, and must exist by 3.1 s.
        StandIn.Run(2.9f);
        Assert.Null(avatar.GetComponent<SoloTeaVoice>());
        StandIn.Run(0.2f);
        var voice = avatar.GetComponent<SoloTeaVoice>();
        var first = caption(voice);
        Assert.True(voice.IsSpeaking);
        // Voice clips are numbered from 1, so the phrase at index 0 plays the clip "Tea avatar
        // phrase 1".
        Assert.Equal("Tea avatar phrase " + (Array.IndexOf(phrases, first) + 1), avatar.GetComponent<AudioSource>().clip.name);
        StandIn.Run(17.5f);
        Assert.NotEqual(first, caption(voice));
        Assert.Contains(caption(voice), phrases);

        Assert.NotEmpty(ChatManager.instance.Said);
        Assert.All(ChatManager.instance.Said, line => Assert.True(line.Locale == "ru-RU" && phrases.Contains(line.Text)));
        Assert.Same(cup.transform.Find("Tea potion hearts").GetComponent<ParticleSystem>(),
            AccessTools.FieldRefAccess<ValuableLovePotion, ParticleSystem>("particles")(cup.GetComponent<ValuableLovePotion>()));
        Assert.DoesNotContain("Exception", Harness.Log);
    }

    [Fact]
    public void Doshirak_lid_pops_off_on_the_first_grab_and_is_removed_30_seconds_later()
    {
        var doshirak = Spawn("Valuables/Valuable Doshirak");
        var lid = doshirak.transform.Find("White Doshirak tray/Doshirak lid");
        Grab(doshirak);
        // The lid comes off during the grab call itself, before any frame runs.
        Assert.Null(lid.parent);
        Assert.Equal(0.025f, lid.GetComponent<Rigidbody>().mass);
        Assert.NotNull(lid.GetComponent<BoxCollider>());
        PhysGrabber.instance.ReleaseObject();
        StandIn.Run(1f);
        Grab(doshirak);
        // Grabbing a second time must not add a second body or collider to the lid.
        Assert.Single(lid.GetComponents<Rigidbody>());
        Assert.Single(lid.GetComponents<BoxCollider>());
        StandIn.Run(28.8f);
        // Unity's overloaded == is needed to see a destroyed object; the lid is still there 29.8 s
        // after the first grab and gone by 30.2 s.
        Assert.True(lid != null);
        StandIn.Run(0.4f);
        Assert.True(lid == null);
    }

    [Fact]
    public void Banner_impacts_restart_its_melody_except_just_after_a_grab_and_breaking_plays_it_from_a_left_speaker()
    {
        var banner = Spawn("Valuables/Valuable We Sell Ads at a Premium");
        var detector = banner.GetComponent<PhysGrabObjectImpactDetector>();
        var speaker = banner.transform.Find("Banner impact melody").GetComponent<AudioSource>();
        Assert.Equal(CollisionDetectionMode.ContinuousSpeculative, banner.GetComponent<Rigidbody>().collisionDetectionMode);
        // Impacts and breaking are triggered by calling the detector directly, with no physics
        // collision.
        detector.Impact();
        Assert.True(speaker.isPlaying);
        Assert.Same(Plugin.BannerMelody, speaker.clip);
        StandIn.Run(0.5f);
        Grab(banner);
        var position = speaker.timeSamples;
        detector.Impact();
        // An impact straight after a grab leaves the melody playing where it was; 0.2 s later, an
        // impact restarts it from sample 0.
        Assert.True(position > 0 && speaker.timeSamples == position);
        StandIn.Run(0.2f);
        detector.Impact();
        Assert.Equal(0, speaker.timeSamples);

        detector.Break();
        Assert.True(speaker.isPlaying);
        // Breaking moves the speaker to the scene root, so the melody outlives the banner, which
        // is gone within 0.5 s.
        Assert.Null(speaker.transform.parent);
        StandIn.Run(0.5f);
        Assert.True(banner == null);
        position = speaker.timeSamples;
        detector.Impact();
        // Once the banner is gone, impacts no longer restart the melody.
        Assert.True(position > 0 && speaker.timeSamples == position);
        StandIn.Run(2.4f);
        // The detached speaker is removed between 2.9 and 3.1 s after the break.
        Assert.True(speaker != null);
        StandIn.Run(0.2f);
        Assert.True(speaker == null);
    }

    [Fact]
    public void Standee_is_light_turns_only_about_the_vertical_and_is_levelled_unless_kinematic()
    {
        var standee = Spawn("Valuables/Valuable Serkanchik the Bobblehead");
        var body = standee.GetComponent<Rigidbody>();
        Assert.True(body.mass <= 1.8f);
        Assert.Equal(RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ, body.constraints);
        var tilted = Quaternion.Euler(20f, 35f, -10f);
        standee.transform.rotation = tilted;
        StandIn.Step();
        // One physics frame levels a tilted, non-kinematic standee and keeps its 35° heading.
        Assert.True(Quaternion.Angle(standee.transform.rotation, Quaternion.Euler(0f, tilted.eulerAngles.y, 0f)) < 0.01f);
        body.isKinematic = true;
        standee.transform.rotation = tilted;
        StandIn.Step();
        Assert.True(Quaternion.Angle(standee.transform.rotation, tilted) < 0.01f);
        // The rear brace is a closed wedge whose every face winds outward, so none of it is culled from outside.
        var brace = standee.GetComponentsInChildren<MeshFilter>(true).First(part => part.gameObject.name == "Fold-out support").sharedMesh;
        var (v, t) = (brace.vertices, brace.triangles);
        var centre = v.Aggregate(Vector3.zero, (sum, p) => sum + p) / v.Length;
        for (int i = 0; i < t.Length; i += 3)
            Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), v[t[i]] - centre) > 0f, $"face {i / 3}");
    }

    [Fact]
    public void Tea_pours_past_a_threshold_that_drops_with_the_fill_and_a_pour_that_stalls_just_below_it_is_charged_once()
    {
        var cup = Spawn(Tea);
        var tea = cup.GetComponent<SpillableTea>();
        var valuable = cup.GetComponent<ValuableObject>();
        var price = Value(valuable);
        Tilt(cup, 40f, 0.5f);
        // At 40° a full cup of 8 does not pour, and the price is unchanged.
        Assert.Equal((8, price), (Remaining(tea), Value(valuable)));
        Tilt(cup, 46f, 1f);
        price = Mathf.Round(price * 0.93f);
        // At 46° the cup pours one portion and is charged 7%; for example, 1000 becomes 930.
        Assert.Equal((7, price), (Remaining(tea), Value(valuable)));
        Tilt(cup, 90f, 2f);
        price = Mathf.Round(price * 0.93f);
        // At 90° the cup pours down to 2, which is a second charge: 930 becomes 865.
        Assert.Equal((2, price), (Remaining(tea), Value(valuable)));
        Tilt(cup, 100f, 1f);
        // Tilting further to 100° pours one more portion without a new charge.
        Assert.Equal((1, price), (Remaining(tea), Value(valuable)));
    }

    [Fact]
    public void Cup_phrases_never_repeat_the_previous_one_and_reach_every_phrase()
    {
        var phrases = Spawn(Tea).GetComponent<HeldTeaPhrases>();
        var choose = AccessTools.Method(typeof(HeldTeaPhrases), "ChoosePhrase");
        // ChoosePhrase is private and returns a phrase index; 200 picks are enough to check that
        // no pick repeats the one before it and that every index appears.
        var picks = Enumerable.Range(0, 200).Select(_ => (int)choose.Invoke(phrases, null)!).ToArray();
        Assert.All(picks.Zip(picks.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        Assert.Equal(Enumerable.Range(0, Phrases().Length), picks.Distinct().OrderBy(pick => pick));
    }

    [Fact]
    public void Tea_phrase_and_voice_readers_reject_bad_data()
    {
        // Load alone is enough here, because only the readers are exercised and no frame has to
        // run.
        Harness.Load();
        var count = Phrases().Length;
        var harmony = new Harmony("InPlayTests.TeaResources");
        // The patch targets the runtime type of the plugin's assembly, so every resource read by
        // name passes through FeedResource first.
        harmony.Patch(AccessTools.Method(typeof(Plugin).Assembly.GetType(), "GetManifestResourceStream", [typeof(string)]),
            prefix: new HarmonyMethod(typeof(InPlayTests), nameof(FeedResource)));
        var initialize = AccessTools.Method(typeof(HeldTeaPhrases), "Initialize");
        string Rejects(byte[]? data, Action read)
        {
            resource = data;
            var error = Record.Exception(read);
            // Calls made through reflection wrap the error in TargetInvocationException, so the
            // inner exception is unwrapped before the type is checked.
            return Assert.IsType<InvalidDataException>(error is TargetInvocationException { InnerException: { } inner } ? inner : error).Message;
        }
        byte[] Clip(int rate, int samples, int bytes) =>
            [.. BitConverter.GetBytes(1), .. BitConverter.GetBytes(rate), .. BitConverter.GetBytes(samples), .. new byte[bytes]];
        try
        {
            // The whitespace-only second line is reported with its 1-based number.
            Assert.Equal("Empty tea phrase 2", Rejects(Encoding.UTF8.GetBytes("Чай\n \nЧай"), () => initialize.Invoke(null, null)));
            Assert.Equal("Expected at least two tea phrases.", Rejects(Encoding.UTF8.GetBytes("Чай\n"), () => initialize.Invoke(null, null)));
            // Null data lets the real resources through, so only the count that is one too many
            // causes the rejection.
            Assert.Equal("Tea voice clips do not match the phrase list.", Rejects(null, () => SoloTeaVoice.LoadClips(count + 1)));
            Assert.Equal("Invalid sample data for tea phrase 1", Rejects(Clip(0, 2, 4), () => SoloTeaVoice.LoadClips(1)));
            // A zero rate, and 3 samples against 4 data bytes, are both rejected.
            Assert.Equal("Invalid sample data for tea phrase 1", Rejects(Clip(16000, 3, 4), () => SoloTeaVoice.LoadClips(1)));
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
            resource = null;
            // Reloading with the real phrase count restores the real clips for any test that runs
            // later.
            SoloTeaVoice.LoadClips(count);
        }
    }

    private static bool FeedResource(string name, ref Stream __result)
    {
        // Returning true runs the real method; returning false skips it and hands back the fed
        // bytes, which only happens while resource is set and only for the tea resources.
        if (resource is null || !name.StartsWith("ValsaFen.tea-phrases.")) return true;
        __result = new MemoryStream(resource);
        return false;
    }
}
