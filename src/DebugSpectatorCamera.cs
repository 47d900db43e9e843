/*
 * Only declares tuning fields and camera state. Start and LateUpdate have empty bodies, so the
 * component moves no camera and reads no input.
 */
using UnityEngine;

public class DebugSpectatorCamera : MonoBehaviour
{    
    public float panSpeed = 90.0f;
    public float tiltSpeed = 90.0f;
    public float verticalSpeed = 5.0f;
    public float horizontalSpeed = 5.0f;
    public float focusSpeed = 90.0f;
    public float timeScaleSpeed = 5.0f;
    public float smoothing = 5.0f;
    public float angleSmoothing = 5.0f;
    public float lockCapsuleCastRadius = 0.1f;

    public Vector3 follow;
    public bool following;
    MouseOrbitAndZoomCamera zoom;

    Camera cam;
    DepthOfFieldScatter dofScatter;
    Transform focus;
    bool freeCamera;

    bool lockTarget;
    Transform lockTransform;
    int followTargetNum;
    
    Transform oldFocus;
    Vector3 lastLockPosition;

    /// <summary>
    /// The Range attribute limits the Inspector slider to 0 through 0.999, keeping the dampening
    /// below 1.
    /// </summary>
    [Range(0, 0.999f)]
    public float mouseDampening;

    [Range(0, 0.999f)]
    public float movementDampening;

    float rot;
    float rot2;
    float ymove;
    float xmove;
    float zmove;

    float lastRealtime;

    public LayerMask lockMask;

    Vector3 targetPosition;

    bool useDof;

    Vector3 euler;

    void Start()
    {
	}

	void LateUpdate () {
	}
}
