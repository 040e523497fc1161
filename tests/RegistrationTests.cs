using System;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using ValsaFen;
using Xunit;
using Object = UnityEngine.Object;

public class RegistrationTests
{
    /// <summary>
    /// Used by both the size check and the rejection test, so both refer to the same prefab name.
    /// </summary>
    private const string CdPlayer = "Valuable CD Player «Pingy Wingy»";

    /// <summary>
    /// Reads the size class straight from the registered prefab under Valuables/, so Harness.Load
    /// must have registered that name first.
    /// </summary>
    private static ValuableVolume.Type SizeOf(string name) =>
        Resources.Load<GameObject>("Valuables/" + name)!.GetComponent<ValuableObject>()!.volumeType;

    /// <summary>
    /// Searches all live objects by name; the failure tests use it to see whether the plugin tore
    /// down its prefab storage.
    /// </summary>
    private static bool StorageExists => GameObject.Live.Any(go => go.name == "ValsaFen prefab storage");

    [Fact]
    public void Awake_registers_all_31_valuables_under_the_generic_preset_with_their_sizes()
    {
        Harness.Load();
        var generic = ValuablePresets.GenericValuablePreset;
        Assert.Equal(31, Valuables.RegisteredValuables.Count);
        Assert.DoesNotContain("registration failed", Harness.Log);
        // Expects one Registered log line per valuable, so a valuable that is logged twice or
        // skipped changes the count.
        Assert.Equal(31, Harness.Log.Split('\n').Count(line => line.StartsWith("[Info   :ValsaFen] Registered Valuables/")));
        Assert.Equal(ValuableVolume.Type.Medium, SizeOf(CdPlayer));
        Assert.Equal(ValuableVolume.Type.Big, SizeOf("Valuable Sparkly Edward"));
        Assert.Equal(ValuableVolume.Type.Big, SizeOf("Valuable Tears of Obesity by Salem (STW)"));
        Assert.Equal(ValuableVolume.Type.Small, SizeOf("Valuable Vanilly 2.0.0.7."));
        // The generic preset's four size lists together hold the same 31 entries as REPOLib's
        // registered list.
        Assert.Equal(31, generic.tiny.Count + generic.small.Count + generic.medium.Count + generic.big.Count);
    }

    [Fact]
    public void Awake_throws_before_building_without_the_museum_car()
    {
        // Without this template the plugin fails before any storage is built, so no storage object
        // and no registration are expected.
        Harness.Load(() => StandInGame.RemoveTemplate("Valuables/02 Small/Valuable Museum Car"));
        Assert.Contains("InvalidOperationException: Required vanilla valuable prefab was not found", Harness.Log);
        Assert.False(StorageExists);
        Assert.Empty(Valuables.RegisteredValuables);
    }

    [Fact]
    public void A_rejected_cd_player_makes_Awake_throw_and_removes_the_storage()
    {
        Harness.Load(() =>
        {
            // Registering the CD player's name under the generic preset first makes REPOLib refuse
            // the plugin's own copy.
            var taken = new GameObject(CdPlayer);
            taken.AddComponent<ValuableObject>();
            Valuables.RegisterValuable(taken, ["Valuables - Generic"]);
        });
        Assert.Contains("REPOLib rejected " + CdPlayer, Harness.Log);
        StandIn.Step();
        Assert.False(StorageExists);
        // Only the object registered in the setup action remains.
        Assert.Single(Valuables.RegisteredValuables);
    }

    [Fact]
    public void Without_the_gold_bar_its_valuables_fail_and_the_others_register()
    {
        Harness.Load(() => StandInGame.RemoveTemplate("Valuables/02 Small/Valuable Desert Gold Bar"));
        // Four valuables depend on the gold bar, so 31 minus 4 gives the 27 asserted below, and an
        // unrelated valuable such as Vanilly still loads.
        foreach (var name in new[] { "Titanic’s Little Heart", "Heart of Kandrakar", "Doshirak", "Moon Palace Music Box" })
            Assert.Contains($"Valuable {name} registration failed: System.InvalidOperationException: Required Small Desert Gold Bar", Harness.Log);
        Assert.Equal(27, Valuables.RegisteredValuables.Count);
        Assert.NotNull(Resources.Load<GameObject>("Valuables/Valuable Vanilly 2.0.0.7."));
    }

    /// <summary>
    /// Instantiates a copy, so each test shapes its own object and the loaded template stays as it
    /// was.
    /// </summary>
    private static GameObject Template(string path = "Valuables/03 Medium/Valuable Desert Fluffy Buddy") =>
        Object.Instantiate(Resources.Load<GameObject>(path)!);

    [Fact]
    public void Hitboxes_take_the_hull_and_finish_the_room_check()
    {
        StandInGame.Start();
        var prefab = Template();
        var hitboxes = new ValuableHitboxes(prefab);
        var model = new GameObject("Model root").transform;
        model.SetParent(prefab.transform, false);
        hitboxes.AttachTo(model);
        // Finish throws while no hull has been given, even though AttachTo has already added a
        // grab collider.
        Assert.Throws<InvalidOperationException>(hitboxes.Finish);
        Assert.NotNull(prefab.GetComponentInChildren<PhysGrabObjectCollider>());

        // A square with a point inside and one on an edge: the prism keeps the four corners only.
        hitboxes.Prism(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1),
            new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, 1f, 0f) }, true);
        var collider = model.GetComponentInChildren<MeshCollider>()!;
        Assert.Equal(8, collider.sharedMesh.vertices.Length);
        Assert.True(collider.convex);
        // The hull spans 0 to 1 on every axis. With a prefab scale of 2, the check centre is 0.5 ×
        // 2 = 1 and the size is 1 × 2 plus 0.008, which gives 2.008. The centre of mass stays at
        // the local centre, 0.5.
        prefab.transform.localScale = Vector3.one * 2f;
        hitboxes.Finish();
        var room = prefab.GetComponent<RoomVolumeCheck>()!;
        Assert.Equal(new Vector3(1f, 1f, 1f), room.CheckPosition);
        Assert.Equal(new Vector3(2.008f, 2.008f, 2.008f), room.currentSize);
        Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), prefab.transform.Find("Center of Mass")!.localPosition);
        // Even counting inactive children, Finish leaves a single grab collider.
        Assert.Single(prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true));
    }

    /// <summary>
    /// Builds a cube whose mesh vertices carry the size, not its transform, so localScale stays 1
    /// and any size the helpers find comes from the mesh bounds.
    /// </summary>
    private static Transform Model(GameObject prefab, Vector3 size)
    {
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
        model.SetParent(prefab.transform, false);
        model.localScale = Vector3.one;
        var mesh = model.GetComponent<MeshFilter>()!.sharedMesh;
        mesh.vertices = mesh.vertices.Select(v => Vector3.Scale(v, size)).ToArray();
        return model;
    }

    [Fact]
    public void Display_fits_resizes_and_places_the_visual()
    {
        StandInGame.Start();
        var prefab = Template();
        var template = new Bounds(new Vector3(0, 1, 0), new Vector3(2, 2, 2));

        // A 0.5 × 1 × 0.25 model in a template 2 units on each side is scaled by 2, which is 2
        // over the model's largest side of 1. That gives 1 × 2 × 0.5, centred at the template's
        // height of 1.
        var fitted = ValuableDisplay.FitToTemplate(Model(prefab, new Vector3(0.5f, 1f, 0.25f)), template, Vector3.one, 3f);
        Assert.Equal(new Vector3(1f, 2f, 0.5f), fitted.size);
        Assert.Equal(1f, fitted.center.y, 4);

        var model = Model(prefab, new Vector3(0.4f, 0.2f, 0.4f));
        // Target bounds of 1 × 0.5 × 1 against a 0.4 × 0.2 × 0.4 model give a ratio of 0.4 on each
        // axis. The prefab is scaled to 0.4 and the model to 1 / 0.4 = 2.5, so the visual keeps
        // its size.
        Assert.Equal(new Vector3(0.4f, 0.2f, 0.4f), ValuableDisplay.ResizeTemplate(prefab, model, new Bounds(Vector3.zero, new Vector3(1f, 0.5f, 1f)), 1f));
        Assert.Equal(new Vector3(0.4f, 0.4f, 0.4f), prefab.transform.localScale);
        Assert.Equal(2.5f, model.localScale.x, 4);

        var placed = Model(prefab, Vector3.one);
        Assert.Equal(Vector3.one, ValuableDisplay.PlaceOnMarker(prefab, placed));
        Assert.Equal(new Vector3(0f, 0.514f, 0.514f), placed.localPosition);

        var empty = new GameObject("Empty").transform;
        // An object with no meshes and a mesh of zero height fail with different messages.
        Assert.Contains("any meshes", Assert.Throws<InvalidOperationException>(() => ValuableDisplay.ResizeTemplate(prefab, empty, template, 1f)).Message);
        Assert.Contains("valid visual bounds", Assert.Throws<InvalidOperationException>(() =>
            ValuableDisplay.ResizeTemplate(prefab, Model(prefab, new Vector3(1f, 0f, 1f)), template, 1f)).Message);
    }
}
