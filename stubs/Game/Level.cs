// Stand-in for R.E.P.O.'s run and level: menus, run manager, level generation, level points, extraction and the round's haul.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    internal Level levelFirst; // stand-in: the level a new run starts on

    private void Awake() => instance = this;
}

// Generates the level when "Main" opens: floor, level points, filled valuable volumes, extraction point, an enemy, the player in the truck.
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private static readonly ValuableVolume.Type[] VolumeTypes =
        { ValuableVolume.Type.Tiny, ValuableVolume.Type.Small, ValuableVolume.Type.Medium, ValuableVolume.Type.Big };
    private static readonly Vector3[] PointPositions = { new(0f, 0f, 0f), new(0f, 0f, 16f), new(-9f, 0f, 32f), new(9f, 0f, 32f) };

    private void Awake() => Instance = this;

    private IEnumerator Start()
    {
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Floor";
        floor.transform.position = new Vector3(0f, -0.5f, 22f);
        floor.transform.localScale = new Vector3(30f, 1f, 54f);
        foreach (var position in PointPositions)
        {
            var point = new GameObject("Level Point").AddComponent<LevelPoint>();
            point.transform.position = position;
            point.Truck = position == Vector3.zero;
        }

        // Sixteen volumes along both walls, the four sizes in turn, each filled from the level's presets.
        var presets = RunManager.instance.levelCurrent.ValuablePresets;
        for (int i = 0; i < 16; i++)
        {
            var volume = new GameObject("Valuable Volume").AddComponent<ValuableVolume>();
            volume.VolumeType = VolumeTypes[i % 4];
            volume.transform.position = new Vector3(i % 2 == 0 ? -6f : 6f, 0f, 10f + 2.5f * i);
            var choices = presets.SelectMany(preset => preset.For(volume.VolumeType)).ToList();
            if (choices.Count == 0) continue;
            var choice = choices[Random.Range(0, choices.Count)];
            GetComponent<ValuableDirector>().SpawnValuable(choice, volume, choice.ResourcePath);
        }

        var extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        extraction.transform.position = new Vector3(8f, 0f, 4f);
        var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
        platform.name = "Platform";
        platform.transform.SetParent(extraction.transform, false);
        platform.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        platform.transform.localScale = new Vector3(3f, 0.1f, 3f);
        extraction.platform = platform.transform;

        StandInGame.AddEnemy(new Vector3(0f, 0f, 44f));
        PlayerController.instance.playerAvatarScript.Spawn(PointPositions[0], Quaternion.identity);

        // The valuables take their values in their Start; the goal is a third of the level's worth.
        yield return null;
        RoundDirector.instance.haulGoal = (int)(FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Sum(v => (int)v.DollarValue) / 3f);
        Generated = true;
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class ExtractionPoint : MonoBehaviour
{
    public Transform platform;
    internal bool completed;

    public void ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck()
    {
        if (!completed && RoundDirector.instance.extractionPointCurrent == null)
            RoundDirector.instance.extractionPointCurrent = this;
    }

    // A valuable rests on the platform when it is over it and less than a metre above it.
    internal bool InReach(Vector3 position)
    {
        var box = platform.GetComponent<Collider>().bounds;
        return position.x >= box.min.x && position.x <= box.max.x && position.z >= box.min.z && position.z <= box.max.z
            && position.y >= box.min.y && position.y <= box.max.y + 1f;
    }
}

// The current extraction point's haul: what rests on its platform. Once it has met the goal for ExtractTime the haul is taken.
public class RoundDirector : MonoBehaviour
{
    private const float ExtractTime = 2f;
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new();
    public int extractionPointsCompleted;
    public int haulGoal;
    internal ExtractionPoint extractionPointCurrent;
    private int currentHaul;
    private float extracting;

    private void Awake() => instance = this;

    private void Update()
    {
        if (extractionPointCurrent == null) return;
        dollarHaulList.Clear();
        currentHaul = 0;
        foreach (var valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if (extractionPointCurrent.InReach(valuable.transform.position))
            {
                dollarHaulList.Add(valuable.gameObject);
                currentHaul += (int)valuable.DollarValue;
            }
        extracting = currentHaul >= haulGoal ? extracting + Time.deltaTime : 0f;
        if (extracting < ExtractTime) return;
        foreach (var hauled in dollarHaulList) Destroy(hauled);
        dollarHaulList.Clear();
        currentHaul = 0;
        extracting = 0f;
        extractionPointCurrent.completed = true;
        extractionPointCurrent = null;
        extractionPointsCompleted++;
    }
}

public class MenuPageMain : MonoBehaviour
{
    public void ButtonEventSinglePlayer() => new GameObject("Menu Page Saves").AddComponent<MenuPageSaves>();
}

public class MenuPageSaves : MonoBehaviour
{
    public void OnNewGame()
    {
        RunManager.instance.levelCurrent = RunManager.instance.levelFirst;
        SceneManager.LoadSceneAsync("Main");
    }
}
