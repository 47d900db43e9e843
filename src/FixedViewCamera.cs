/*
 * Every frame after other updates, pins the camera at a fixed world point aimed at target.
 */
using UnityEngine;

public class FixedViewCamera : MonoBehaviour {
  public Transform target;
  public Vector3 offset;
  void LateUpdate() {
    transform.position = offset;
    transform.LookAt(target);
  }
}
