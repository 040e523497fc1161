/*
 * Builds custom valuables at plugin startup and registers them with REPOLib. Each one starts as a
 * clone of a vanilla valuable prefab placed under one inactive storage object that persists across
 * scenes. The clone's renderers are replaced with a built visual, then resized, given a volume
 * tier and registered. Every builder creates a ValuableHitboxes before the visual and calls Finish
 * only after all resizing is done. If the player CD fails, the whole storage is destroyed and
 * Awake rethrows; every other item logs its failure and is skipped. Audio clips load afterwards
 * through coroutines into static properties that stay null until loading succeeds.
 */
using System;
using System.IO;
using System.Collections;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace ValsaFen;

/// <summary>
/// Requires REPOLib at minimum version 4.5.1; the plugin's own version is the Version constant.
/// </summary>
[BepInPlugin("ValsaFen.Valuables", "ValsaFen", Version)]
[BepInDependency("REPOLib", "4.5.1")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Version = "0.31.7";
    /// <summary>
    /// The spawn tiers the enlarged items are promoted to. PlayerSpawnSize is also RegisterPlush's
    /// default tier, and EdwardSpawnSize is reused for the Salem plush.
    /// </summary>
    internal const ValuableVolume.Type PlayerSpawnSize = ValuableVolume.Type.Medium;
    internal const ValuableVolume.Type EdwardSpawnSize = ValuableVolume.Type.Big;
    /// <summary>
    /// These factors multiply the whole prefab root's scale in EnlargeValuable and also scale the
    /// logged envelope sizes.
    /// </summary>
    private const float PlayerScaleFactor = 2.25f;
    private const float EdwardScaleFactor = 2f;
    /// <summary>
    /// Resources paths of the vanilla templates. Each loader checks that its template still carries
    /// the volume tier it expects before cloning it.
    /// </summary>
    private const string TemplatePath = "Valuables/02 Small/Valuable Museum Car";
    private const string DollTemplatePath = "Valuables/03 Medium/Valuable Desert Fluffy Buddy";
    private const string CrystalTemplatePath = "Valuables/03 Medium/Valuable Museum Cubic Sculpture";
    private const string StandeeTemplatePath = "Valuables/04 Big/Valuable Manor Television";
    private const string NecklaceTemplatePath = "Valuables/02 Small/Valuable Desert Gold Bar";
    private const string TeaTemplatePath = "Valuables/01 Tiny/Valuable Arctic Coffee Cup";
    internal const string PrefabName = "Valuable CD Player «Pingy Wingy»";
    internal const string EdwardPrefabName = "Valuable Sparkly Edward";
    private const string CrystalPrefabName = "Valuable Simsy Plumbomby";
    private const string StandeePrefabName = "Valuable Serkanchik the Bobblehead";
    private const string BannerPrefabName = "Valuable We Sell Ads at a Premium";
    private const string NecklacePrefabName = "Valuable Titanic’s Little Heart";
    private const string KandrakarPrefabName = "Valuable Heart of Kandrakar";
    private const string MoonPrismPrefabName = "Valuable Lunar Prismana";
    private const string TeaPrefabName = "Valuable Vanilly 2.0.0.7.";
    private const string DoshirakPrefabName = "Valuable Doshirak";
    private const string MoonWaltzPrefabName = "Valuable Moon Palace Music Box";
    private const string MousePrefabName = "Valuable Pink Shorts Mouse";
    private const string SealPrefabName = "Valuable Sealy";
    private const string PenguinPrefabName = "Valuable Pingvi";
    private const string BluePenguinPrefabName = "Valuable Pengy";
    private const string WolfPrefabName = "Valuable IchWillNicht";
    private const string WhalePrefabName = "Valuable Midnight Maw";

    /// <summary>
    /// Each clip stays null until its LoadMelody coroutine succeeds, which happens after Awake
    /// returns, so readers must handle null.
    /// </summary>
    internal static AudioClip? Melody { get; private set; }
    internal static AudioClip? EdwardMelody { get; private set; }
    internal static AudioClip? WolfMelody { get; private set; }
    internal static AudioClip? MoonPrismSong { get; private set; }
    internal static AudioClip? MoonWaltzSong { get; private set; }
    internal static AudioClip? BannerMelody { get; private set; }

    private void Awake()
    {
        // Unlike the other templates, a missing or incomplete player CD template throws out of
        // Awake before any storage is created.
        var template = Resources.Load<GameObject>(TemplatePath);
        if (template is null || !template.TryGetComponent(out ValuableObject _) ||
            !template.TryGetComponent(out PhysGrabObject _) ||
            !template.TryGetComponent(out RoomVolumeCheck _)) throw new InvalidOperationException("Required vanilla valuable prefab was not found: " + TemplatePath);
        // Inactive storage keeps cloning invisible.
        var prefabStorage = new GameObject("ValsaFen prefab storage");
        // The clones below are set active themselves, so they are only inactive through this
        // parent and come out active once spawned elsewhere.
        prefabStorage.SetActive(false);
        // REPOLib keeps references to these prefabs, so the storage must survive scene loads.
        UnityEngine.Object.DontDestroyOnLoad(prefabStorage);

        // Only failures that escape this block, such as the player CD build or its Register call,
        // tear everything down. The per-item methods catch their own exceptions.
        try
        {
            var prefab = UnityEngine.Object.Instantiate(template, prefabStorage.transform, false);
            prefab.name = PrefabName;
            prefab.SetActive(true);
            // Hitboxes are collected while the shell is built and finalized only after
            // EnlargeValuable, so they match the final scale.
            var hitboxes = new ValuableHitboxes(prefab);
            var playerBounds = PlayerShell.Build(prefab, hitboxes);
            EnlargeValuable(prefab, PlayerScaleFactor, PlayerSpawnSize);
            hitboxes.Finish();
            // The envelope is the shell bounds times 2.25; bounds of (0.4, 0.3, 0.2) would log
            // (0.900, 0.675, 0.450).
            Logger.LogInfo($"ValsaFen {PlayerSpawnSize} envelope {playerBounds.size * PlayerScaleFactor:F3} m.");
            // The grip centre is converted to prefab-local space after enlarging, and it relies on
            // the "Player shell" child that PlayerShell.Build is expected to add.
            HeldPlayerSound.Attach(prefab,
                prefab.transform.InverseTransformPoint(PlayerShell.GripCenter(prefab.transform.Find("Player shell"))));
            // Register throws if REPOLib returns null, which here falls into the catch and
            // destroys all storage.
            var playerCdRef = Register(prefab);
            // Returns null on failure instead of throwing, which gates the Edward melody and the
            // probe below.
            var edwardRef = RegisterEdward(prefabStorage.transform);
            // Emerald Crystal is the vanilla Medium sculpture shell around Simsy.
            RegisterCrystal(prefabStorage.transform);
            // Both large displays share the Big television template and differ only in the mount
            // callback.
            RegisterLargeDisplay(prefabStorage.transform, StandeePrefabName, WelvodorStandee.Mount);
            RegisterLargeDisplay(prefabStorage.transform, BannerPrefabName, AdvertisingBanner.Mount);
            RegisterSmallValuable(prefabStorage.transform, NecklacePrefabName,
                OceanHeartNecklace.BuildVisual, 0.32f);
            // The mass centre offset is in the visual's local units and is scaled into prefab
            // space in RegisterSmallValuable.
            RegisterSmallValuable(prefabStorage.transform, KandrakarPrefabName,
                KandrakarHeart.BuildVisual, 1f, new Vector3(0, 0.042f, 0.015f));
            RegisterTeaCup(prefabStorage.transform);
            // With placeOnMarker true, the scale argument is not used.
            RegisterSmallValuable(prefabStorage.transform, DoshirakPrefabName,
                Doshirak.BuildVisual, 1f, default, true);
            RegisterSmallValuable(prefabStorage.transform, MoonWaltzPrefabName,
                MoonWaltzBox.BuildVisual, 1f, default, true);
            RegisterPlush(prefabStorage.transform, SealPrefabName, SealPlush.BuildVisual, 0.55f);
            RegisterPlush(prefabStorage.transform, PenguinPrefabName, PenguinPlush.BuildVisual, 0.62f);
            RegisterPlush(prefabStorage.transform, BluePenguinPrefabName, PenguinPlush.BuildBlueVisual, 0.62f);
            // The attach callback runs after hitboxes are finished and before registration.
            RegisterPlush(prefabStorage.transform, WolfPrefabName, DancingWolf.BuildVisual, 0.58f,
                HeldWolfDance.Attach);
            RegisterPlush(prefabStorage.transform, MoonPrismPrefabName, MoonPrismWand.BuildVisual, 1f,
                HeldMoonPrism.Attach);
            RegisterPlush(prefabStorage.transform, WhalePrefabName, MidnightMaw.BuildVisual, 0.49f);
            // The mouse is placed on the marker, so its 1f scale is ignored. It keeps the default
            // Medium tier.
            RegisterPlush(prefabStorage.transform, MousePrefabName, PinkShortsMouse.BuildVisual, 1f, null,
                PlayerSpawnSize, true);
            // foreach gives each iteration fresh deconstructed variables, and RegisterPlush calls
            // the lambda immediately, so each toy is built with its own gesture and expression.
            foreach (var (gesture, expression, toyPrefab, scale) in FairyFriendsPlush.Toys)
                RegisterPlush(prefabStorage.transform, toyPrefab,
                    (parent, colliders) => FairyFriendsPlush.BuildVisual(parent, colliders, gesture, expression),
                    scale);
            // Salem's tears are the one Fairy Friend lifted into the Big valuable tier.
            RegisterPlush(prefabStorage.transform, "Valuable Tears of Obesity by Salem (STW)",
                FairyFriendsPlush.BuildSalem, 0.66f, default, EdwardSpawnSize);
            // These coroutines run on this plugin behaviour, and their completion order is not
            // fixed. A missing or undecodable file only logs an error.
            StartCoroutine(LoadMelody("valsafen.mp3", "Player", clip => Melody = clip));
            StartCoroutine(LoadMelody("wolf-ich-will-nicht.mp3", "Wolf",
                clip => WolfMelody = clip));
            StartCoroutine(LoadMelody("moon-prism.wav", "Moon Prism Wand",
                clip => MoonPrismSong = clip, AudioType.WAV));
            StartCoroutine(LoadMelody("moon-waltz.wav", "Moon Palace Music Box",
                clip => MoonWaltzSong = clip, AudioType.WAV));
            StartCoroutine(LoadMelody("iq-10000.mp3", "Advertising Banner",
                clip => BannerMelody = clip));
            // The Edward song is only loaded if the Edward prefab registered.
            if (edwardRef is not null)
                StartCoroutine(LoadMelody("blue-foundation-eyes-on-fire.mp3", "Edward",
                    clip => EdwardMelody = clip));
            // The "-pingi-edward-probe" launch argument switches the probe target from the player
            // CD to Edward.
            var probeEdward = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-pingi-edward-probe") >= 0;
            // Without the flag, the player CD is probed. With the flag, Edward is probed only when
            // it exists and is skipped otherwise, so the null-forgiving use is reached only with a
            // non-null reference.
            if (!probeEdward || edwardRef is not null)
                SpawnAndQuotaProbe.StartIfRequested(this, probeEdward ? edwardRef! : playerCdRef,
                    Logger);
        }
        catch
        {
            // Destroying the storage removes every clone parented under it, including ones already
            // built.
            UnityEngine.Object.Destroy(prefabStorage);
            throw;
        }
    }

    /// <summary>
    /// Clones the Medium Fluffy Buddy and swaps in the built visual. It then either fits the visual
    /// to the template by scale or places it on the marker, and sets the requested tier. Any
    /// exception is logged and only this item is dropped.
    /// </summary>
    private void RegisterPlush(Transform storage, string name, Func<Transform, ValuableHitboxes, Transform> build,
        float scale, Action<GameObject, Transform>? attach = null,
        ValuableVolume.Type spawnSize = PlayerSpawnSize, bool placeOnMarker = false)
    {
        GameObject? prefab = null;
        try
        {
            var template = Resources.Load<GameObject>(DollTemplatePath);
            if (template is null || !template.TryGetComponent(out ValuableObject source) ||
                source.volumeType != ValuableVolume.Type.Medium ||
                !template.TryGetComponent(out PhysGrabObject _) ||
                !template.TryGetComponent(out RoomVolumeCheck _)) throw new InvalidOperationException("Required Medium Desert Fluffy Buddy prefab was not found.");
            prefab = UnityEngine.Object.Instantiate(template, storage, false);
            prefab.name = name;
            prefab.SetActive(true);
            // The returned template volume is the size reference that ResizeTemplate fits the new
            // visual against.
            var templateVolume = PlayerShell.ReplaceTemplateRenderers(prefab);
            var hitboxes = new ValuableHitboxes(prefab);
            var visual = build(prefab.transform, hitboxes);
            // PlaceOnMarker ignores the scale argument; both branches return the size that is
            // logged.
            var visualBounds = placeOnMarker
                ? ValuableDisplay.PlaceOnMarker(prefab, visual)
                : ValuableDisplay.ResizeTemplate(prefab, visual, templateVolume, scale);
            var valuable = prefab.GetComponent<ValuableObject>();
            // The tier is overwritten after resizing, so a Medium-sized body can spawn as Big, as
            // the Salem plush does.
            valuable.volumeType = spawnSize;
            hitboxes.Finish();
            if (attach is not null) attach(prefab, visual);
            Register(prefab);
            Logger.LogInfo($"{name}: {spawnSize}, {visualBounds:F3} m.");
        }
        catch (Exception ex)
        {
            // A partially built clone is destroyed so no half-made prefab stays in storage.
            if (prefab is not null) UnityEngine.Object.Destroy(prefab);
            Logger.LogError($"{name} registration failed: {ex}");
        }
    }

    // Autumn Tea Cup is built on the vanilla Tiny Arctic Coffee Cup.
    private void RegisterTeaCup(Transform storage)
    {
        // Like RegisterPlush, but with a fixed visual, scale 0.21 and tea-specific behaviours
        // added after the hitboxes are finished.
        GameObject? prefab = null;
        try
        {
            var template = Resources.Load<GameObject>(TeaTemplatePath);
            if (template is null || !template.TryGetComponent(out ValuableObject source) ||
                source.volumeType != ValuableVolume.Type.Tiny ||
                !template.TryGetComponent(out PhysGrabObject _) ||
                !template.TryGetComponent(out RoomVolumeCheck _)) throw new InvalidOperationException("Required Tiny Arctic Coffee Cup prefab was not found.");
            prefab = UnityEngine.Object.Instantiate(template, storage, false);
            prefab.name = TeaPrefabName;
            prefab.SetActive(true);
            var templateVolume = PlayerShell.ReplaceTemplateRenderers(prefab);
            var hitboxes = new ValuableHitboxes(prefab);
            var visual = AutumnTeaCup.BuildVisual(prefab.transform, hitboxes);
            var visualBounds = ValuableDisplay.ResizeTemplate(prefab, visual, templateVolume, 0.21f);
            hitboxes.Finish();
            var valuable = prefab.GetComponent<ValuableObject>();
            // The Tiny template is promoted to the Small tier after being resized.
            valuable.volumeType = ValuableVolume.Type.Small;
            // The shader of the first mesh renderer in the visual, inactive ones included, is
            // reused by the steam, spill and phrase effects. A visual with no mesh renderer throws
            // here and is caught.
            var shader = visual.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.shader;
            // The steam object is passed to SpillableTea, so the steam must be attached first.
            var steam = TeaSteam.Attach(prefab, visual, shader);
            SpillableTea.Attach(prefab, visual, steam, shader);
            HeldTeaPhrases.Attach(prefab, visual, shader);
            Register(prefab);
            Logger.LogInfo($"Autumn Tea Cup: Small, {visualBounds:F3} m.");
        }
        catch (Exception ex)
        {
            if (prefab is not null) UnityEngine.Object.Destroy(prefab);
            Logger.LogError($"Autumn Tea Cup registration failed: {ex}");
        }
    }

    /// <summary>
    /// Uses the Small Gold Bar template and keeps its Small tier. It can also move the template's
    /// "Center of Mass" child to match the new visual.
    /// </summary>
    private void RegisterSmallValuable(Transform storage, string name,
        Func<Transform, ValuableHitboxes, Transform> build, float scale,
        Vector3? massCenter = default, bool placeOnMarker = false)
    {
        GameObject? prefab = null;
        try
        {
            var template = Resources.Load<GameObject>(NecklaceTemplatePath);
            if (template is null || !template.TryGetComponent(out ValuableObject source) ||
                source.volumeType != ValuableVolume.Type.Small ||
                !template.TryGetComponent(out PhysGrabObject _) ||
                !template.TryGetComponent(out RoomVolumeCheck _)) throw new InvalidOperationException("Required Small Desert Gold Bar prefab was not found.");
            prefab = UnityEngine.Object.Instantiate(template, storage, false);
            prefab.name = name;
            prefab.SetActive(true);
            var templateVolume = PlayerShell.ReplaceTemplateRenderers(prefab);
            var hitboxes = new ValuableHitboxes(prefab);
            var visual = build(prefab.transform, hitboxes);
            var visualBounds = placeOnMarker
                ? ValuableDisplay.PlaceOnMarker(prefab, visual)
                : ValuableDisplay.ResizeTemplate(prefab, visual, templateVolume, scale);
            hitboxes.Finish();
            // Without a "Center of Mass" child or a massCenter value, the template's mass centre
            // is kept. With a visual at local position (0, 0.1, 0) and scale (2, 2, 2),
            // Kandrakar's offset (0, 0.042, 0.015) becomes (0, 0.184, 0.03).
            var massLocation = prefab.transform.Find("Center of Mass");
            if (massLocation is not null && massCenter.HasValue)
                massLocation.localPosition = visual.localPosition + Vector3.Scale(visual.localScale, massCenter.Value);
            Register(prefab);
            Logger.LogInfo($"{name}: Small, {visualBounds:F3} m.");
        }
        catch (Exception ex)
        {
            if (prefab is not null) UnityEngine.Object.Destroy(prefab);
            Logger.LogError($"{name} registration failed: {ex}");
        }
    }

    /// <summary>
    /// Clones the Big television, which must also carry a Rigidbody. The mount callback does all
    /// the building and sizing, and the template's Big tier is kept.
    /// </summary>
    private void RegisterLargeDisplay(Transform storage, string name,
        Action<GameObject, Bounds, ValuableHitboxes> mount)
    {
        GameObject? prefab = null;
        try
        {
            var template = Resources.Load<GameObject>(StandeeTemplatePath);
            if (template is null || !template.TryGetComponent(out ValuableObject source) ||
                source.volumeType != ValuableVolume.Type.Big ||
                !template.TryGetComponent(out PhysGrabObject _) ||
                !template.TryGetComponent(out RoomVolumeCheck _) ||
                !template.TryGetComponent(out Rigidbody _)) throw new InvalidOperationException("Required Big Manor Television prefab was not found.");
            prefab = UnityEngine.Object.Instantiate(template, storage, false);
            prefab.name = name;
            prefab.SetActive(true);
            var templateVolume = PlayerShell.ReplaceTemplateRenderers(prefab);
            var hitboxes = new ValuableHitboxes(prefab);
            mount(prefab, templateVolume, hitboxes);
            hitboxes.Finish();
            Register(prefab);
            // The logged envelope is whatever RoomVolumeCheck currently reports for the finished
            // prefab.
            Logger.LogInfo($"{name}: Big, placement envelope {prefab.GetComponent<RoomVolumeCheck>().currentSize:F3} m.");
        }
        catch (Exception ex)
        {
            if (prefab is not null) UnityEngine.Object.Destroy(prefab);
            Logger.LogError($"{name} registration failed: {ex}");
        }
    }

    /// <summary>
    /// Registers with the generic valuable preset list and turns a null result into an exception.
    /// Each caller's try/catch decides whether that aborts one item or the whole plugin.
    /// </summary>
    private PrefabRef Register(GameObject prefab)
    {
        var valuableRef = Valuables.RegisterValuable(prefab, ["Valuables - Generic"]) ??
            throw new InvalidOperationException("REPOLib rejected " + prefab.name);
        Logger.LogInfo("Registered " + valuableRef.ResourcePath);
        return valuableRef;
    }

    /// <summary>
    /// Fits the Edward visual into the Medium template, then doubles the whole prefab and promotes
    /// it to Big. It returns the REPOLib reference, or null on any failure.
    /// </summary>
    private PrefabRef? RegisterEdward(Transform storage)
    {
        GameObject? prefab = null;
        try
        {
            var template = Resources.Load<GameObject>(DollTemplatePath);
            if (template is null || !template.TryGetComponent(out ValuableObject source) ||
                source.volumeType != ValuableVolume.Type.Medium ||
                !template.TryGetComponent(out PhysGrabObject _) ||
                !template.TryGetComponent(out RoomVolumeCheck _)) throw new InvalidOperationException("Required Medium Desert Fluffy Buddy prefab was not found.");
            prefab = UnityEngine.Object.Instantiate(template, storage, false);
            prefab.name = EdwardPrefabName;
            prefab.SetActive(true);
            var templateVolume = PlayerShell.ReplaceTemplateRenderers(prefab);
            var hitboxes = new ValuableHitboxes(prefab);
            var visual = EdwardPlush.BuildVisual(prefab.transform, hitboxes);
            // The fit happens at template scale, and the prefab's current local scale is passed
            // along so the fit can account for it.
            var visualBounds = ValuableDisplay.FitToTemplate(visual, templateVolume,
                prefab.transform.localScale, 0.50f);
            // Enlarging comes after fitting and before Finish, so the hitboxes are taken at the
            // final doubled size.
            EnlargeValuable(prefab, EdwardScaleFactor, EdwardSpawnSize);
            hitboxes.Finish();
            // The lights use the mesh renderer on the visual root itself, not on its children.
            HeldEdwardLights.Attach(prefab, visual.GetComponent<MeshRenderer>());
            var edwardRef = Register(prefab);
            // The logged size is the fitted bounds times 2; a fit of (0.3, 0.5, 0.25) logs (0.600,
            // 1.000, 0.500).
            var edwardBounds = visualBounds.size * EdwardScaleFactor;
            Logger.LogInfo($"Edward plush {EdwardSpawnSize} envelope {edwardBounds:F3} m.");
            return edwardRef;
        }
        catch (Exception ex)
        {
            if (prefab is not null) UnityEngine.Object.Destroy(prefab);
            Logger.LogError($"Edward plush registration failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the Medium sculpture around a new visual and gives it its own, less fragile and
    /// sturdier durability settings.
    /// </summary>
    private void RegisterCrystal(Transform storage)
    {
        GameObject? prefab = null;
        try
        {
            var template = Resources.Load<GameObject>(CrystalTemplatePath);
            if (template is null || !template.TryGetComponent(out ValuableObject source) ||
                source.volumeType != ValuableVolume.Type.Medium ||
                !template.TryGetComponent(out PhysGrabObject _) ||
                !template.TryGetComponent(out RoomVolumeCheck _)) throw new InvalidOperationException("Required Medium Museum Cubic Sculpture prefab was not found.");
            prefab = UnityEngine.Object.Instantiate(template, storage, false);
            prefab.name = CrystalPrefabName;
            prefab.SetActive(true);
            var templateVolume = PlayerShell.ReplaceTemplateRenderers(prefab);
            var hitboxes = new ValuableHitboxes(prefab);
            var visual = EmeraldCrystal.BuildVisual(prefab.transform, hitboxes);
            var visualBounds = ValuableDisplay.FitToTemplate(visual, templateVolume,
                prefab.transform.localScale, 0.51f);
            hitboxes.Finish();
            var crystal = prefab.GetComponent<ValuableObject>();
            // Instantiating the preset makes a separate copy, so the edits below do not touch the
            // vanilla sculpture's shared asset.
            var durability = UnityEngine.Object.Instantiate(crystal.durabilityPreset);
            durability.name = "Emerald Crystal durability";
            // Fragility is cut by 30 percent, so 100 becomes 70.
            durability.fragility *= 0.7f;
            // Durability moves a quarter of the way toward 100, so 60 becomes 70. A value above
            // 100 would drop instead.
            durability.durability = Mathf.Lerp(durability.durability, 100f, 0.25f);
            crystal.durabilityPreset = durability;
            Register(prefab);
            Logger.LogInfo($"Emerald Crystal Medium envelope {visualBounds.size:F3} m.");
        }
        catch (Exception ex)
        {
            if (prefab is not null) UnityEngine.Object.Destroy(prefab);
            Logger.LogError($"Emerald Crystal registration failed: {ex}");
        }
    }

    /// <summary>
    /// Multiplies the current root scale, so calling it twice compounds the factor. It also sets
    /// the spawn tier.
    /// </summary>
    private static void EnlargeValuable(GameObject prefab, float factor, ValuableVolume.Type spawnSize)
    {
        prefab.transform.localScale *= factor;
        prefab.GetComponent<ValuableObject>().volumeType = spawnSize;
    }

    /// <summary>
    /// Loads an audio file placed next to the plugin DLL and hands the clip to the callback only on
    /// success. Every failure logs and ends without calling it.
    /// </summary>
    private IEnumerator LoadMelody(string file, string item, Action<AudioClip> loaded,
        AudioType audioType = AudioType.MPEG)
    {
        var directory = Path.GetDirectoryName(Info.Location);
        var path = Path.Combine(directory, file);
        if (!File.Exists(path)) { Logger.LogError("Missing " + item + " audio: " + path); yield break; }
        // The absolute file URI escapes spaces in the path. The using statement disposes the
        // request when the coroutine ends, including on an early yield break.
        using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, audioType);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Logger.LogError("Could not load " + item + " audio: " + request.error);
            yield break;
        }
        var clip = DownloadHandlerAudioClip.GetContent(request);
        // Unity's null comparison also catches destroyed clips, and a clip with zero samples
        // counts as a failed decode.
        if (clip == null || clip.samples == 0) { Logger.LogError(item + " audio decoded to an empty clip."); yield break; }
        // The callback sets the matching static property, which otherwise stays null.
        loaded(clip);
        Logger.LogInfo(string.Format("{0} audio loaded: {1:F2}s, {2} channel(s).", item, clip.length, clip.channels));
    }
}
