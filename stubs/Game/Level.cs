// Stand-in for R.E.P.O.'s run and level: menus, run manager, level generation, level points, extraction and the round's haul.
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class ExtractionPoint : MonoBehaviour
{
    public Transform platform;

    public void ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck() { }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new();
    public int extractionPointsCompleted;
    public int haulGoal;
    private ExtractionPoint extractionPointCurrent;
    private int currentHaul;

    private void Awake() => instance = this;
}

public class MenuPageMain : MonoBehaviour
{
    public void ButtonEventSinglePlayer() { }
}

public class MenuPageSaves : MonoBehaviour
{
    public void OnNewGame() { }
}
