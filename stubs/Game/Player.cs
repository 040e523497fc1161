// Stand-in for R.E.P.O.'s local player: avatar, controller, camera and aim.
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PlayerLocalCamera localCamera;

    public void Spawn(Vector3 position, Quaternion rotation, bool teleport = false) =>
        transform.SetPositionAndRotation(position, rotation);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public CameraAim cameraAim;
    public Rigidbody rb;

    private void Awake() => instance = this;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class CameraAim : MonoBehaviour
{
    public float AimX { get; private set; } // stand-in: the accumulated horizontal aim

    public void AdditiveAimX(float amount) => AimX += amount;
}
