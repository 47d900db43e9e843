/*
 * Moves the local robot once a frame and only animates other players' copies, as decided by Mine.
 * Update turns key or stick input, or the click target, into a wanted horizontal velocity. It
 * eases currentVelocity toward that at acceleration, adds gravity and passes the sum to the
 * CharacterController. StopMoving, Immobilise, Die and Revive only set flags and reset values, and
 * the next Update acts on them. currentVelocity and currentMoveSpeed are what SerializeView sends,
 * and Animate reads them on both sides.
 */
using UnityEngine;

//moves the robot: keys (camera relative) or a touch stick, or click-to-move to a point (Player.NavigateTo). It accelerates,
//turns to where it goes (or strafes, facing its command target while targetting), falls, and animates. Other players'
//robots are placed by the network; only their speed comes through SerializeView for the animation
public class ThirdPersonControllerStrafe : MonoBehaviour
{
	public float walkSpeed = 4;
	public float runSpeed = 6;	//clicking to move runs
	public float acceleration = 20;
	public float turnSpeed = 540;
	public float gravity = 20;
	public float stopDistance = 0.3f;
	/// <summary>
	/// within this distance a click move slows down, see the scale at the wanted direction below
	/// </summary>
	public float slowDistance = 1.5f;

	public string idleAnimation = "idle";
	public string walkAnimation = "walk";
	public string dieAnimation = "die";
	public string reviveAnimation = "revive";
	public string targetOnAnimation = "target on";
	public string targetOffAnimation = "target off";

	internal float speedModifier = 1;	//e.g. slowed
	internal Vector3 currentVelocity;
	internal float currentMoveSpeed;

	//click-to-move
	internal bool clickToMove;
	internal bool clickRun;
	internal bool stopping;
	internal bool keyMove;
	internal Vector3 clickTargetPosition;

	bool immobile;
	bool dead;
	bool targetting;
	float fallSpeed;
	int movedFrame = -1;

	CharacterController controller;
	Player player;
	AnimationQueue animQueue;

	void Awake()
	{
		controller = GetComponent<CharacterController>();
		player = GetComponent<Player>();
		animQueue = GetComponent<AnimationQueue>();
	}

	bool Mine()
	{
		// true offline, or when there's no player or view to ask, so such a robot is driven
		// locally
		return !NetworkManager.connected || !player || !player.photonView || player.photonView.isMine;
	}

	//keys, or the touch stick, turned to the camera's view of the ground
	Vector3 KeyInput()
	{
		float h = Input.GetAxisRaw("Horizontal") + XInput.input.x;
		float v = Input.GetAxisRaw("Vertical") + XInput.input.y;
		// dead zone of 0.1 per axis; keys and stick add up, so the sum can pass 1 until it's
		// clamped below
		if (Mathf.Abs(h) < 0.1f && Mathf.Abs(v) < 0.1f)
			return Vector3.zero;
		Vector3 forward = Camera.main ? Camera.main.transform.forward : Vector3.forward;
		forward.y = 0;
		if (forward.sqrMagnitude < 0.001f)
			forward = Vector3.forward;
		forward.Normalize();
		// forward turned 90 degrees clockwise about up: forward (0,0,1) gives right (1,0,0)
		Vector3 right = new Vector3(forward.z, 0, -forward.x);
		return Vector3.ClampMagnitude(h * right + v * forward, 1);
	}

	public void Update()
	{
		if (!Mine())
		{
			Animate();
			return;
		}
		//Player.NavigateTo calls this too: move once a frame
		if (!controller || movedFrame == Time.frameCount)
			return;
		movedFrame = Time.frameCount;

		Vector3 wanted = Vector3.zero;
		float speed = walkSpeed;
		// frozen stops horizontal movement at once, but the robot still falls
		bool frozen = dead || immobile || (Level.instance && Level.instance.Ended());
		if (!frozen)
		{
			Vector3 keys = KeyInput();
			if (keys != Vector3.zero)
			{
				keyMove = true;
				clickToMove = false;
				stopping = false;
				wanted = keys;
			}
			else
			{
				keyMove = false;
				if (clickToMove)
				{
					Vector3 to = clickTargetPosition - transform.position;
					to.y = 0;
					float dist = to.magnitude;
					if (dist <= stopDistance)
					{
						clickToMove = false;
						stopping = true;
						if (player && player.highlight)
							player.highlight.Hide();
					}
					else
					{
						speed = clickRun ? runSpeed : walkSpeed;
						// unit direction scaled down near the target: with slowDistance 1.5, dist
						// 0.6 gives 0.4+0.2 = 0.6 of speed; from 1.2 out it's full speed
						wanted = to / dist * Mathf.Clamp01(dist / slowDistance + 0.2f);
					}
				}
			}
		}

		Vector3 target = wanted * speed * speedModifier;
		Vector3 flat = new Vector3(currentVelocity.x, 0, currentVelocity.z);
		// velocity changes by at most acceleration per second: at 20, a stop from 6 takes 0.3 s
		flat = frozen ? Vector3.zero : Vector3.MoveTowards(flat, target, acceleration * Time.deltaTime);
		// stopping lasts until the robot has actually come to rest (under 0.01 speed)
		if (stopping && flat.sqrMagnitude < 0.0001f)
			stopping = false;

		// a small downward push while grounded keeps the controller on the ground; in the air the
		// fall speeds up by gravity each second
		fallSpeed = controller.isGrounded ? -1 : fallSpeed - gravity * Time.deltaTime;
		controller.Move((flat + Vector3.up * fallSpeed) * Time.deltaTime);
		currentVelocity = flat;
		currentMoveSpeed = flat.magnitude;

		//face where it goes, or strafe facing the command target while targetting
		Vector3 face = flat;
		if (targetting && player && player.commandTarget)
			face = player.commandTarget.transform.position - transform.position;
		face.y = 0;
		// a dead robot doesn't turn, and a near zero direction is skipped so LookRotation isn't
		// given nothing
		if (!dead && face.sqrMagnitude > 0.01f)
			transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), turnSpeed * Time.deltaTime);

		Animate();
	}

	void Animate()
	{
		if (!animQueue || dead)
			return;
		if (currentMoveSpeed > 0.1f)
			animQueue.Play(walkAnimation, Mathf.Round(10 * currentMoveSpeed / walkSpeed) / 10);
		else
			animQueue.Play(idleAnimation);
	}

	public void StopMoving()
	{
		clickToMove = false;
		keyMove = false;
		stopping = true;
	}

	public void ResetMovement()
	{
		clickToMove = false;
		keyMove = false;
		stopping = false;
		currentVelocity = Vector3.zero;
		currentMoveSpeed = 0;
		fallSpeed = 0;
	}

	public void Immobilise()
	{
		immobile = true;
		clickToMove = false;
	}

	public void Mobilise()
	{
		immobile = false;
	}

	public void Die()
	{
		dead = true;
		ResetMovement();
		if (animQueue)
			animQueue.Play(dieAnimation);
	}

	public void Revive()
	{
		dead = false;
		ResetMovement();
		if (animQueue)
			animQueue.Play(reviveAnimation);
	}

	public void AnimateTargetting(bool on)
	{
		targetting = on;
		if (animQueue)
			animQueue.Play(on ? targetOnAnimation : targetOffAnimation);
	}

	public void SerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
		if (stream.isWriting)
		{
			stream.SendNext(currentVelocity);
			stream.SendNext(currentMoveSpeed);
		}
		else
		{
			// read back in the order they were written
			currentVelocity = (Vector3)stream.ReceiveNext();
			currentMoveSpeed = (float)stream.ReceiveNext();
		}
	}
}
