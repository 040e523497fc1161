// Stand-in for R.E.P.O.'s SemiFunc helpers that the plugin calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // Offline every RPC is the local player's own, so it counts as the master's.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer();

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EnemyInvestigate(Vector3 position, float range, bool quiet)
    {
        if (EnemyDirector.instance == null) return;
        foreach (var parent in EnemyDirector.instance.enemiesSpawned)
        {
            var enemy = parent != null ? parent.GetComponentInChildren<Enemy>() : null;
            if (enemy != null) enemy.Hear(position, range);
        }
    }
}
