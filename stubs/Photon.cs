// Stand-in for Photon PUN, always offline: never in a room, so RPCs to other players reach nobody.
using System;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom => false;
        public static bool IsMasterClient => false;
        public static double Time => UnityEngine.Time.timeAsDouble;
        public static void RemoveBufferedRPCs(int viewID, string methodName, int[] targetActors = null) { }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        // Offline: the plugin only sends to Others/OthersBuffered, and there are no others.
        public void RPC(string methodName, RpcTarget target, params object[] parameters) { }
        public void RefreshRpcMonoBehaviourCache() { }
    }

    public readonly struct PhotonMessageInfo
    {
        public double SentServerTime { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }
}
