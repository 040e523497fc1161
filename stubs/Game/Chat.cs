// Stand-in for R.E.P.O.'s possessed chat and the love potion that speaks through it while held.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class ChatManager : MonoBehaviour
{
    public enum PossessChatID { LovePotion }

    public static ChatManager instance;
    private readonly List<(string Text, string Locale)> said = new();
    public IReadOnlyList<(string Text, string Locale)> Said => said; // stand-in: every possessed line

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PossessChat(PossessChatID id, string message, float typingSpeed, Color color, float delay = 0f,
        bool taxmanChat = false, int taxmanEmoji = 0, UnityEvent afterMessage = null, string locale = "en-US")
    {
        said.Add((message, locale));
        Console.Out.WriteLine($"[Chat   :{locale}] {message}");
    }
}

public class ValuableLovePotion : MonoBehaviour
{
    private const float SpeakInterval = 4f;
    private static readonly string[] Sentences = { "You are wonderful.", "I adore you.", "My heart races for you." };
    public Renderer LovePotionRenderer;
    private ParticleSystem particles;
    private PhysGrabObject physGrabObject;
    private float speakTimer = SpeakInterval;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => physGrabObject = GetComponent<PhysGrabObject>();

    private void Update() => StateIdle();

    // While the local player holds it, the potion makes them say something sweet every few seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateIdle()
    {
        if (!physGrabObject.grabbedLocal) { speakTimer = SpeakInterval; return; }
        speakTimer -= Time.deltaTime;
        if (speakTimer > 0f) return;
        speakTimer = SpeakInterval;
        ChatManager.instance.PossessChat(ChatManager.PossessChatID.LovePotion, GenerateLocalizedAffectionateSentence(),
            1f, new Color(1f, 0.4f, 0.7f), 0f, false, 0, null, "en-US");
        if (particles != null) particles.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GenerateAffectionateSentence() => Sentences[UnityEngine.Random.Range(0, Sentences.Length)];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GenerateLocalizedAffectionateSentence() => GenerateAffectionateSentence();
}
