/*
 * Loads phrases from an embedded text file once, then Harmony-patches ValuableLovePotion so that a
 * potion carrying this component uses its own heart particles and takes its sentences from that
 * list. The StateIdle prefix and finalizer publish the running cup in a static field, and the
 * sentence and chat prefixes read that field. In single player, holding the cup makes a
 * SoloTeaVoice on the player speak a phrase after each random countdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
namespace ValsaFen;

internal sealed class HeldTeaPhrases : MonoBehaviour
{
    /// <summary>
    /// Null until Initialize finishes; it is assigned last, so a null value also means the Harmony
    /// patches have not been applied yet.
    /// </summary>
    private static string[] lines;
    /// <summary>
    /// Component of the potion whose StateIdle is currently running, or null outside that call; the
    /// patched sentence and chat methods act only while it is set.
    /// </summary>
    private static HeldTeaPhrases schedulingCup;
    private static readonly AccessTools.FieldRef<ValuableLovePotion, ParticleSystem> PotionParticles =
        AccessTools.FieldRefAccess<ValuableLovePotion, ParticleSystem>("particles");
    [SerializeField] private ParticleSystem hearts;
    private PhysGrabObject grabObject;
    private float cooldown = 3f;
    private int previousPhrase = -1;
    private bool speaking;

    internal static void Attach(GameObject prefab, Transform cup, Shader shader)
    {
        if (lines == null) Initialize();
        HeldTeaPhrases phrases = prefab.AddComponent<HeldTeaPhrases>();
        // Heart mask from the curve (x²+y²−1)³ − x²y³, scaled by 1.28 and shifted down 0.17;
        // inside the heart the expression is negative, so −8 times it clamps to 1. At x=0, y=0:
        // scaledY=−0.17, shape≈−0.971, cube≈−0.916, giving 7.3, clamped to 1.
        Texture2D heart = MagicSprites.Create("Tea potion hearts", (float x, float y) =>
        {
            float scaledX = x * 1.28f;
            float scaledY = y * 1.28f - 0.17f;
            float shape = scaledX * scaledX + scaledY * scaledY - 1f;
            return Mathf.Clamp01(-8f * (shape * shape * shape - scaledX * scaledX * scaledY * scaledY * scaledY));
        });
        phrases.hearts = EdwardSparkles.Create(prefab.transform, shader, "Tea potion hearts",
            new Color(1.45f, 0.2f, 0.55f), heart);
        var emission = phrases.hearts.emission;
        emission.rateOverTime = 16f;
        emission.SetBursts(Array.Empty<ParticleSystem.Burst>());
        var shape = phrases.hearts.shape;
        shape.radius = 0.19f;
        var main = phrases.hearts.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.25f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.055f, 0.11f);
        main.gravityModifier = -0.08f;

        ValuableLovePotion potion = prefab.AddComponent<ValuableLovePotion>();
        potion.LovePotionRenderer = cup.Find("Tea surface").GetComponent<Renderer>();
    }

    private static void Initialize()
    {
        using (Stream stream = typeof(HeldTeaPhrases).Assembly.GetManifestResourceStream(
            "ValsaFen.tea-phrases.txt") ?? throw new InvalidDataException("Missing tea phrases."))
        using (StreamReader reader = new(stream))
        {
            List<string> phrases = new();
            string phrase;
            while ((phrase = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(phrase))
                    throw new InvalidDataException("Empty tea phrase " + (phrases.Count + 1));
                phrases.Add(phrase);
            }
            // Two phrases are needed because ChoosePhrase never repeats the previous one; with a
            // single phrase it would return index 1 and overrun lines.
            if (phrases.Count < 2) throw new InvalidDataException("Expected at least two tea phrases.");
            SoloTeaVoice.LoadClips(phrases.Count);
            Harmony harmony = new("ValsaFen.TeaPotion");
            harmony.Patch(AccessTools.Method(typeof(ValuableLovePotion), nameof(ValuableLovePotion.Start)),
                postfix: Patch(nameof(SelectHearts)));
            // The prefix saves the previous schedulingCup in __state and the finalizer restores it
            // even if StateIdle throws, so the field is set only for the duration of that call.
            harmony.Patch(AccessTools.Method(typeof(ValuableLovePotion), "StateIdle"), prefix: Patch(nameof(EnterPotion)),
                finalizer: Patch(nameof(LeavePotion)));
            harmony.Patch(AccessTools.Method(typeof(ValuableLovePotion), "GenerateAffectionateSentence"),
                prefix: Patch(nameof(ChooseCupPhrase)));
            harmony.Patch(AccessTools.Method(typeof(ValuableLovePotion), "GenerateLocalizedAffectionateSentence"),
                prefix: Patch(nameof(ChooseCupPhrase)));
            harmony.Patch(AccessTools.Method(typeof(ChatManager), nameof(ChatManager.PossessChat)),
                prefix: Patch(nameof(SetCupLocale)));
            lines = phrases.ToArray();
        }
    }

    private static HarmonyMethod Patch(string name) => new(typeof(HeldTeaPhrases), name);

    private static void SelectHearts(ValuableLovePotion __instance)
    {
        HeldTeaPhrases phrases = __instance.GetComponent<HeldTeaPhrases>();
        if (phrases != null) PotionParticles(__instance) = phrases.hearts;
    }

    private static void EnterPotion(ValuableLovePotion __instance, out HeldTeaPhrases __state)
    {
        __state = schedulingCup;
        schedulingCup = __instance.GetComponent<HeldTeaPhrases>();
    }

    private static void LeavePotion(HeldTeaPhrases __state) => schedulingCup = __state;

    /// <summary>
    /// Returning false skips the game's own sentence generation and uses the list phrase; other
    /// potions, with schedulingCup null, run the original.
    /// </summary>
    private static bool ChooseCupPhrase(ref string __result)
    {
        if (schedulingCup == null) return true;
        __result = lines[schedulingCup.ChoosePhrase()];
        return false;
    }

    /// <summary>
    /// __0 and __8 are PossessChat's first and ninth parameters; only love potion chat started from
    /// this cup's StateIdle gets its locale forced to ru-RU.
    /// </summary>
    private static void SetCupLocale(ChatManager.PossessChatID __0, ref string __8)
    {
        if (schedulingCup != null && __0 == ChatManager.PossessChatID.LovePotion) __8 = "ru-RU";
    }

    /// <summary>
    /// Picks uniformly among all phrases except the previous one by drawing from one fewer index
    /// and shifting draws at or above the previous up by one: with 4 phrases and previous 2, draws
    /// 0, 1, 2 become 0, 1, 3.
    /// </summary>
    private int ChoosePhrase()
    {
        int phrase = UnityEngine.Random.Range(0, previousPhrase < 0 ? lines.Length : lines.Length - 1);
        if (previousPhrase >= 0 && phrase >= previousPhrase) phrase++;
        return previousPhrase = phrase;
    }

    private void Awake() => grabObject = GetComponent<PhysGrabObject>();

    private void LateUpdate()
    {
        hearts.transform.position = transform.position + Vector3.up * 0.12f;
        if (SemiFunc.IsMultiplayer()) return;
        PhysGrabber grabber = PhysGrabber.instance;
        PlayerAvatar player = grabber != null ? grabber.playerAvatar : null;
        if (player == null) return;
        SoloTeaVoice speakerComponent = player.GetComponent<SoloTeaVoice>();
        // While the voice is still speaking the countdown is paused; the first frame after speech
        // ends starts a fresh 5 to 15 second wait.
        if (speakerComponent != null && speakerComponent.IsSpeaking) return;
        if (speaking)
        {
            speaking = false;
            cooldown = UnityEngine.Random.Range(5f, 15f);
        }
        // The countdown runs only while held locally and keeps its remaining value when released.
        if (!grabObject.grabbedLocal) return;
        cooldown -= Time.deltaTime;
        if (cooldown > 0f) return;
        if (speakerComponent == null) speakerComponent = player.gameObject.AddComponent<SoloTeaVoice>();
        int phrase = ChoosePhrase();
        speakerComponent.Play(phrase, lines[phrase]);
        speaking = true;
    }
}
