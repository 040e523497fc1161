/*
 * Makes a lid come off an object the first time a player grabs it, and keeps that in step across
 * Photon clients. Attach patches PhysGrabObject once per process with Harmony postfixes and adds
 * this component to a prefab, storing the lid transform and collider bounds. On the host, a grab
 * reaches Open, which sends a buffered RPC to the other clients and then drops the lid locally.
 * Receivers drop the lid with physics only if the message is fresh; otherwise they just delete it.
 * The opened flag makes each drop happen once per instance, and OnDestroy on the master clears the
 * buffered RPC.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValsaFen
{
    internal sealed class DoshirakLid : MonoBehaviour
    {
        /// <summary>
        /// A detached lid is destroyed this many seconds after it starts to fall.
        /// </summary>
        private const float DropLifetimeSeconds = 30f;
        /// <summary>
        /// An RPC older than this, measured by PhotonNetwork.Time minus SentServerTime, makes Drop
        /// remove the lid without animating it. A buffered replay reaching a player who joins later
        /// is one such case.
        /// </summary>
        private const float RecentDropSeconds = 1f;
        /// <summary>
        /// Serialized so that instances cloned from the prefab keep the values Attach wrote.
        /// </summary>
        [SerializeField] private Transform lid;
        /// <summary>
        /// Taken from the bounds passed to Attach and applied to the BoxCollider that Drop adds to
        /// the lid.
        /// </summary>
        [SerializeField] private Vector3 colliderCenter;
        [SerializeField] private Vector3 colliderSize;
        private PhotonView view;
        /// <summary>
        /// Set by Drop, so Open, the RPC handler and OnDestroy all see whether the lid is already
        /// gone.
        /// </summary>
        private bool opened;
        /// <summary>
        /// Static, so the Harmony patches are installed only once however many prefabs call Attach.
        /// </summary>
        private static bool installed;

        internal static void Attach(GameObject prefab, Transform lid, Bounds bounds)
        {
            if (!installed)
            {
                var harmony = new Harmony("ValsaFen.DoshirakLid");
                var after = new HarmonyMethod(typeof(DoshirakLid), nameof(AfterGrab));
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted)), postfix: after);
                // Both hooks share one postfix; repeated grabs are harmless because Open returns
                // once opened is set.
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "GrabPlayerAddRPC"), postfix: after);
                installed = true;
            }
            var behaviour = prefab.AddComponent<DoshirakLid>();
            behaviour.lid = lid;
            behaviour.colliderCenter = bounds.center;
            behaviour.colliderSize = bounds.size;
        }

        private void Awake()
        {
            view = GetComponent<PhotonView>();
            // Rebuilds the view's list of components so that the PunRPC method on this
            // runtime-added component can be found.
            if (view != null) view.RefreshRpcMonoBehaviourCache();
        }

        private static void AfterGrab(PhysGrabObject __instance)
        {
            // Harmony passes the patched object as __instance. Only the master or a singleplayer
            // game acts, and only while at least one player is grabbing.
            if (SemiFunc.IsMasterClientOrSingleplayer() && __instance.playerGrabbing.Count > 0
                && __instance.TryGetComponent<DoshirakLid>(out var doshirakLid)) doshirakLid.Open();
        }

        private void Open()
        {
            if (opened) return;
            var position = lid.position;
            var rotation = lid.rotation;
            // A ViewID of 0 means no network id has been assigned yet; the RPC is skipped, but the
            // local drop still happens.
            if (PhotonNetwork.InRoom && view != null && view.ViewID != 0)
                view.RPC(nameof(ValsaFenDoshirakOpenRPC), RpcTarget.OthersBuffered, position, rotation);
            Drop(position, rotation, true);
        }

        [PunRPC]
        private void ValsaFenDoshirakOpenRPC(Vector3 position, Quaternion rotation, PhotonMessageInfo info)
        {
            // Example: a message sent 0.4 s ago animates the drop, while a buffered one replayed 5
            // s later only destroys the lid.
            if (!opened && SemiFunc.MasterOnlyRPC(info))
                Drop(position, rotation, PhotonNetwork.Time - info.SentServerTime <= RecentDropSeconds);
        }

        private void Drop(Vector3 position, Quaternion rotation, bool animate)
        {
            opened = true;
            if (!animate)
            {
                Destroy(lid.gameObject);
                return;
            }
            // Detaching keeps the world pose, which is then replaced by the pose sent from the
            // host.
            lid.SetParent(null, true);
            lid.SetPositionAndRotation(position, rotation);
            var collider = lid.gameObject.AddComponent<BoxCollider>();
            collider.center = colliderCenter;
            collider.size = colliderSize;
            collider.contactOffset = 0.001f;
            // The lid is no longer a child here, so this finds only the object's own colliders;
            // the lid is made to ignore the solid ones so it does not collide with the object it
            // came off.
            foreach (var other in GetComponentsInChildren<Collider>())
                if (!other.isTrigger) Physics.IgnoreCollision(collider, other);
            var body = lid.gameObject.AddComponent<Rigidbody>();
            body.mass = 0.025f;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Pushes the lid about 0.65 along its own right axis with a small upward lift, and
            // spins it at 4 rad/s about its forward axis.
            body.linearVelocity = lid.right * 0.65f + Vector3.up * 0.09f;
            body.angularVelocity = lid.forward * 4f;
            Destroy(lid.gameObject, DropLifetimeSeconds);
        }

        private void OnDestroy()
        {
            // Only the master removes the buffered RPC, so a player joining after the object is
            // destroyed is not sent it.
            if (opened && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && view != null && view.ViewID != 0)
                PhotonNetwork.RemoveBufferedRPCs(view.ViewID, nameof(ValsaFenDoshirakOpenRPC));
        }
    }
}
