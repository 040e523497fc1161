// Stand-in for the game's own start-up: the one call that boots the stand-in game for the example and the tests.
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StandInGame
{
    // The vanilla valuables the plugin builds on: path, volume, model size (m), mass, value range, durability, fragility.
    private static readonly (string Path, ValuableVolume.Type Volume, Vector3 Size, float Mass, float Min, float Max, float Durability, float Fragility)[] Templates =
    {
        ("Valuables/01 Tiny/Valuable Arctic Coffee Cup", ValuableVolume.Type.Tiny, new Vector3(0.12f, 0.11f, 0.09f), 0.3f, 150f, 400f, 30f, 100f),
        ("Valuables/02 Small/Valuable Museum Car", ValuableVolume.Type.Small, new Vector3(0.32f, 0.14f, 0.16f), 1f, 1000f, 2000f, 50f, 80f),
        ("Valuables/02 Small/Valuable Desert Gold Bar", ValuableVolume.Type.Small, new Vector3(0.25f, 0.08f, 0.12f), 1.5f, 1500f, 3000f, 120f, 20f),
        ("Valuables/03 Medium/Valuable Desert Fluffy Buddy", ValuableVolume.Type.Medium, new Vector3(0.45f, 0.6f, 0.35f), 1.5f, 2000f, 4000f, 100f, 10f),
        ("Valuables/03 Medium/Valuable Museum Cubic Sculpture", ValuableVolume.Type.Medium, new Vector3(0.45f, 0.5f, 0.45f), 2.5f, 3000f, 5000f, 60f, 100f),
        ("Valuables/04 Big/Valuable Manor Television", ValuableVolume.Type.Big, new Vector3(0.9f, 0.7f, 0.6f), 3f, 4000f, 8000f, 80f, 60f),
    };

    private static readonly Dictionary<string, LevelValuables> presets = new();

    internal static LevelValuables Preset(string name)
    {
        if (!presets.TryGetValue(name, out var preset))
        {
            presets[name] = preset = ScriptableObject.CreateInstance<LevelValuables>();
            preset.name = name;
        }
        return preset;
    }

    public static void Start()
    {
        StandIn.Reset();
        presets.Clear();
        Valuables.registered.Clear();
        PhysGrabber.instance = null;
        PlayerController.instance = null;
        EnemyDirector.instance = null;
        ChatManager.instance = null;
        RunManager.instance = null;
        RoundDirector.instance = null;
        LevelGenerator.Instance = null;

        var templates = new GameObject("Vanilla valuables");
        templates.SetActive(false);
        Object.DontDestroyOnLoad(templates);
        foreach (var template in Templates)
            Resources.Put(template.Path, BuildTemplate(templates.transform, template));
        // The one level a run starts on draws from the generic preset and from its own preset of the vanilla valuables.
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = "Level - Stand-in";
        level.ValuablePresets.Add(ValuablePresets.GenericValuablePreset);
        var vanilla = Preset("Valuables - Stand-in");
        level.ValuablePresets.Add(vanilla);
        foreach (var template in Templates)
            vanilla.For(template.Volume).Add(new PrefabRef(template.Path));

        // The game's managers and the local player outlive scene loads; the menu scene opens at once.
        var game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        game.AddComponent<EnemyDirector>();
        game.AddComponent<ChatManager>();
        game.AddComponent<RunManager>().levelFirst = level;
        BuildPlayer();
        StandIn.Scenes["Menu"] = () => new GameObject("Menu Page Main").AddComponent<MenuPageMain>();
        StandIn.Scenes["Main"] = () => new GameObject("Level Generator", typeof(RoundDirector), typeof(ValuableDirector), typeof(LevelGenerator));
        UnityEngine.SceneManagement.SceneManager.Load("Menu", new AsyncOperation());
    }

    private static GameObject BuildTemplate(Transform parent,
        (string Path, ValuableVolume.Type Volume, Vector3 Size, float Mass, float Min, float Max, float Durability, float Fragility) spec)
    {
        var root = new GameObject(spec.Path.Substring(spec.Path.LastIndexOf('/') + 1));
        root.transform.SetParent(parent, false);
        var center = new Vector3(0f, spec.Size.y / 2f, 0f);
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        model.name = "Model";
        model.transform.SetParent(root.transform, false);
        model.transform.localPosition = center;
        model.transform.localScale = spec.Size;
        model.AddComponent<PhysGrabObjectCollider>();
        foreach (var marker in new[] { "Center of Mass", "Force Grab Point" })
        {
            var point = new GameObject(marker);
            point.transform.SetParent(root.transform, false);
            point.transform.localPosition = center;
        }
        root.AddComponent<Rigidbody>().mass = spec.Mass;
        root.AddComponent<PhotonView>();
        var durability = ScriptableObject.CreateInstance<Durability>();
        durability.name = root.name + " durability";
        durability.durability = spec.Durability;
        durability.fragility = spec.Fragility;
        var valuable = root.AddComponent<ValuableObject>();
        valuable.volumeType = spec.Volume;
        valuable.durabilityPreset = durability;
        valuable.valueMin = spec.Min;
        valuable.valueMax = spec.Max;
        root.AddComponent<PhysGrabObject>();
        var room = root.AddComponent<RoomVolumeCheck>();
        room.CheckPosition = center;
        room.currentSize = spec.Size;
        root.AddComponent<PhysGrabObjectImpactDetector>();
        return root;
    }

    // The local player: avatar, controller, grabber and a main camera at eye height.
    private static void BuildPlayer()
    {
        var player = new GameObject("Player");
        player.SetActive(false);
        Object.DontDestroyOnLoad(player);
        var body = player.AddComponent<Rigidbody>();
        var avatar = player.AddComponent<PlayerAvatar>();
        var grabber = player.AddComponent<PhysGrabber>();
        grabber.isLocal = true;
        grabber.playerAvatar = avatar;
        var eye = new GameObject("Local Camera") { tag = "MainCamera" };
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eye.AddComponent<Camera>();
        avatar.localCamera = eye.AddComponent<PlayerLocalCamera>();
        var controller = player.AddComponent<PlayerController>();
        controller.playerAvatarScript = avatar;
        controller.cameraAim = eye.AddComponent<CameraAim>();
        controller.rb = body;
        player.SetActive(true);
    }

    // What BepInEx does with a plugin: a manager GameObject that survives scene loads gets the plugin component.
    public static T LoadPlugin<T>() where T : BaseUnityPlugin
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<T>();
    }

    public static GameObject Spawn(PrefabRef valuable, Vector3 position) => Spawn(valuable.ResourcePath, position);

    // The game spawns a valuable: an active copy of its prefab, so Awake and Start run.
    public static GameObject Spawn(string resourcePath, Vector3 position)
    {
        var prefab = Resources.Load<GameObject>(resourcePath);
        if (prefab == null) throw new ArgumentException("Nothing to spawn at " + resourcePath);
        var spawned = Object.Instantiate(prefab);
        spawned.transform.position = position;
        return spawned;
    }

    public static EnemyParent AddEnemy(Vector3 position)
    {
        var root = new GameObject("Enemy - Stand-in");
        root.SetActive(false);
        root.transform.position = position;
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Stand-in";
        var body = new GameObject("Enemy");
        body.transform.SetParent(root.transform, false);
        var enemy = body.AddComponent<Enemy>();
        var center = new GameObject("Center");
        center.transform.SetParent(body.transform, false);
        center.transform.localPosition = new Vector3(0f, 1f, 0f);
        enemy.CenterTransform = center.transform;
        body.AddComponent<EnemyStateInvestigate>();
        body.AddComponent<EnemyNavMeshAgent>();
        body.AddComponent<EnemyVision>();
        root.SetActive(true);
        EnemyDirector.instance.enemiesSpawned.Add(parent);
        return parent;
    }

    // Stand-in: takes a vanilla template away, so a test can check the plugin's error paths.
    public static void RemoveTemplate(string path)
    {
        var template = Resources.Load<GameObject>(path);
        Resources.Put(path, null);
        if (template != null) Object.DestroyImmediate(template);
    }
}
