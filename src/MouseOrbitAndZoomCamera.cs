using UnityEngine;

//the main camera: follows its target (the robot, or a place in the title scene), orbits it while the orbit mouse button is
//held and zooms with the wheel
public class MouseOrbitAndZoomCamera : MonoBehaviour
{
	//this is a singleton
	public static MouseOrbitAndZoomCamera instance;

	public Transform target;

	public float distance = 12;
	public float minDistance = 5;
	public float maxDistance = 25;
	public float zoomSpeed = 20;
	public int orbitButton = 1;
	public float xSpeed = 250;
	public float ySpeed = 120;
	public float yMinLimit = 20;
	public float yMaxLimit = 80;
	public float followSpeed = 5;	//how fast it catches up with a moving (or a new) target

	float x;
	float y;
	Vector3 focus;
	Transform lastTarget;

	void Awake()
	{
		instance = this;
		Vector3 angles = transform.eulerAngles;
		x = angles.y;
		y = angles.x;
	}

	void LateUpdate()
	{
		if (!target)
			return;
		if (!lastTarget)
			focus = target.position;
		lastTarget = target;

		if (Input.GetMouseButton(orbitButton))
		{
			x += Input.GetAxis("Mouse X") * xSpeed * 0.02f;
			y -= Input.GetAxis("Mouse Y") * ySpeed * 0.02f;
		}
		y = Mathf.Clamp(y, yMinLimit, yMaxLimit);
		distance = Mathf.Clamp(distance - Input.GetAxis("Mouse ScrollWheel") * zoomSpeed, minDistance, maxDistance);

		focus = Vector3.Lerp(focus, target.position, Mathf.Clamp01(followSpeed * Time.deltaTime));
		Quaternion rotation = Quaternion.Euler(y, x, 0);
		transform.rotation = rotation;
		transform.position = focus + rotation * new Vector3(0, 0, -distance);
	}
}
