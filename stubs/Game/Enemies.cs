// Stand-in for R.E.P.O.'s enemies: the director's list, the enemy, its investigate state, navigation and vision.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyState { None, Spawn, Roaming, Investigate, Despawn }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();

    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public float DespawnedTimer;
    private bool Spawned;

    private void Awake() => Spawn();

    private void Spawn()
    {
        Spawned = true;
        DespawnedTimer = 0f;
        var enemy = GetComponentInChildren<Enemy>(true);
        enemy.gameObject.SetActive(true);
        enemy.CurrentState = EnemyState.Roaming;
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public Transform CenterTransform;
    public float FreezeTimer;
    private EnemyStateInvestigate StateInvestigate;

    private void Awake() => StateInvestigate = GetComponent<EnemyStateInvestigate>();

    public void Freeze(float time) => FreezeTimer = time;

    public void EnemyTeleported(Vector3 position) => transform.position = position;

    // The enemy hears a noise when it lies within its investigate range.
    internal void Hear(Vector3 position, float range)
    {
        if (StateInvestigate != null && Vector3.Distance(transform.position, position) <= range * StateInvestigate.rangeMultiplier)
            StateInvestigate.Investigate(position);
    }

    private void Update()
    {
        if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public UnityEvent onInvestigateTriggered = new();
    private Vector3 onInvestigateTriggeredPosition;

    internal void Investigate(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        GetComponent<Enemy>().CurrentState = EnemyState.Investigate;
        GetComponent<EnemyNavMeshAgent>().destination = position;
        onInvestigateTriggered.Invoke();
    }
}

// Walks the enemy straight toward its destination over the flat floor; no walking while stopped or frozen.
public class EnemyNavMeshAgent : MonoBehaviour
{
    private const float Speed = 2f;
    private float StopTimer;
    internal Vector3? destination;

    public void Stop(float time) => StopTimer = time;

    private void Update()
    {
        if (StopTimer > 0f) { StopTimer -= Time.deltaTime; return; }
        if (destination is not Vector3 target || GetComponent<Enemy>().FreezeTimer > 0f) return;
        var offset = target - transform.position;
        offset.y = 0f;
        var step = Speed * Time.deltaTime;
        if (offset.magnitude <= step) { transform.position = transform.position + offset; destination = null; }
        else transform.position = transform.position + offset.normalized * step;
    }
}

public class EnemyVision : MonoBehaviour
{
    // The stand-in's enemies do not look, so there is nothing to disable.
    public void DisableVision(float time) { }
}
