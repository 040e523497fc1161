// Stand-in for R.E.P.O.'s grabbing: grabbable objects, their colliders, impacts, room check and the player's grabber.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbedLocal;
    public Vector3 midPoint;
    public Vector3 midPointOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (player.isLocal) grabbedLocal = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrabPlayerAddRPC(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
    }

    internal void GrabBy(PhysGrabber player)
    {
        GrabPlayerAddRPC(player);
        GrabStarted(player);
    }

    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public UnityEvent onAllImpacts = new();
    public UnityEvent onDestroy = new();

    // Stand-in: the valuable hits something.
    public void Impact() => onAllImpacts?.Invoke();

    // Stand-in: the valuable breaks and is destroyed.
    public void Break()
    {
        onDestroy?.Invoke();
        Destroy(gameObject);
    }
}

public class RoomVolumeCheck : MonoBehaviour
{
    public Vector3 CheckPosition;
    public Vector3 currentSize;
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool isLocal;
    public PlayerAvatar playerAvatar;
    public bool inputHeld = true; // stand-in: the grab button
    private PhysGrabObject grabbed;
    private float overrideTimer;

    private void Awake()
    {
        if (isLocal) instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GrabInputActiveGet() => inputHeld;

    public void OverrideGrab(PhysGrabObject target, float time, bool release)
    {
        if (grabbed != target) ReleaseObject();
        grabbed = target;
        overrideTimer = time;
        target.GrabBy(this);
    }

    public void ReleaseObject()
    {
        if (grabbed != null)
        {
            grabbed.playerGrabbing.Remove(this);
            if (isLocal) grabbed.grabbedLocal = false;
        }
        grabbed = null;
    }

    private void Update()
    {
        if (grabbed == null) { grabbed = null; return; }
        overrideTimer -= Time.deltaTime;
        if (overrideTimer <= 0f && !GrabInputActiveGet()) ReleaseObject();
    }
}
