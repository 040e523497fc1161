// Stand-in for R.E.P.O.'s valuables: the valuable component, its presets, volumes and the director that spawns them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public Durability durabilityPreset;
    internal float valueMin, valueMax;
    private float dollarValueCurrent;
    private bool dollarValueSet;
    internal float DollarValue => dollarValueCurrent; // stand-in: what the round's haul counts

    private void Start()
    {
        if (dollarValueSet) return;
        dollarValueCurrent = Mathf.Round(Random.Range(valueMin, valueMax));
        dollarValueSet = true;
    }
}

public class Durability : ScriptableObject
{
    public float durability;
    public float fragility;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

// A registered valuable: the Resources path its prefab is loaded from.
public class PrefabRef
{
    internal PrefabRef(string path) => ResourcePath = path;
    public string ResourcePath { get; }
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new(), small = new(), medium = new(), big = new(),
        wide = new(), tall = new(), veryTall = new();

    internal List<PrefabRef> For(ValuableVolume.Type type) => type switch
    {
        ValuableVolume.Type.Tiny => tiny,
        ValuableVolume.Type.Small => small,
        ValuableVolume.Type.Medium => medium,
        ValuableVolume.Type.Big => big,
        ValuableVolume.Type.Wide => wide,
        ValuableVolume.Type.Tall => tall,
        _ => veryTall
    };
}

public class ValuableDirector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ValuableObject SpawnValuable(PrefabRef valuable, ValuableVolume volume, string path)
    {
        var spawned = StandInGame.Spawn(valuable, volume.transform.position);
        spawned.transform.rotation = volume.transform.rotation;
        return spawned.GetComponent<ValuableObject>();
    }
}
