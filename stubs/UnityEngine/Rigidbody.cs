// Stand-in for Unity 4's UnityEngine.Rigidbody and ForceMode (engine not available here).
// Moved by Physics.Simulate: velocity, gravity, drag; pushed out of solid colliders there. Inertia is taken as the mass (no tensor).
namespace UnityEngine
{
	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

	/// <summary>
	/// Unity's AddRelativeForce, MovePosition and AddExplosionForce are absent here.
	/// </summary>
	public class Rigidbody : Component
	{
		Vector3 _velocity, _angularVelocity;
		bool _isKinematic, sleeping;
		internal Vector3 force, torque;	// accumulated (per second) until the next step
		internal bool touched;			// had a solid contact in the last step
		public float mass = 1f;
		public float drag;
		public float angularDrag = 0.05f;
		public bool useGravity = true;
		public bool detectCollisions = true;
		/// <summary>
		/// Stays at the local origin unless set, while Unity computes it from the colliders.
		/// </summary>
		public Vector3 centerOfMass;

		public Vector3 velocity { get { return _velocity; } set { _velocity = value; WakeUp(); } }
		public Vector3 angularVelocity { get { return _angularVelocity; } set { _angularVelocity = value; WakeUp(); } }
		public bool isKinematic { get { return _isKinematic; } set { _isKinematic = value; WakeUp(); } }
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

		public void Sleep() { sleeping = true; _velocity = _angularVelocity = Vector3.zero; }
		public void WakeUp() { sleeping = false; }
		public bool IsSleeping() { return sleeping; }

		public void AddForce(Vector3 f) { AddForce(f, ForceMode.Force); }
		public void AddForce(Vector3 f, ForceMode mode) {
			if (_isKinematic) return;
			WakeUp();
			switch (mode) {
				case ForceMode.Force: force += f / mass; break;
				case ForceMode.Acceleration: force += f; break;
				case ForceMode.Impulse: _velocity += f / mass; break;
				default: _velocity += f; break;
			}
		}
		public void AddTorque(Vector3 t) { AddTorque(t, ForceMode.Force); }
		public void AddTorque(Vector3 t, ForceMode mode) {
			if (_isKinematic) return;
			WakeUp();
			switch (mode) {
				case ForceMode.Force: torque += t / mass; break;
				case ForceMode.Acceleration: torque += t; break;
				case ForceMode.Impulse: _angularVelocity += t / mass; break;
				default: _angularVelocity += t; break;
			}
		}
		public void AddForceAtPosition(Vector3 f, Vector3 p) { AddForceAtPosition(f, p, ForceMode.Force); }
		public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode) {
			AddForce(f, mode);
			AddTorque(Vector3.Cross(p - transform.TransformPoint(centerOfMass), f), mode);
		}
		// force fades linearly to 0 at radius; upwardsModifier lowers the explosion point

		// one fixed step of motion (Physics.Simulate)
		internal void Integrate(float dt) {
			if (_isKinematic || sleeping) { force = torque = Vector3.zero; return; }
			_velocity += (force + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
			_angularVelocity += torque * dt;
			force = torque = Vector3.zero;
			_velocity *= Mathf.Clamp01(1 - drag * dt);
			_angularVelocity *= Mathf.Clamp01(1 - angularDrag * dt);
			transform.position += _velocity * dt;
			float w = _angularVelocity.magnitude;
			if (w > 1e-6f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, _angularVelocity / w) * transform.rotation;
		}

		// after the step: a body that rests on something and has (nearly) stopped sleeps; one that lost its support wakes
		internal void CheckSleep() {
			if (sleeping && !touched) WakeUp();
			else if (!_isKinematic && touched && _velocity.sqrMagnitude < 0.0196f && _angularVelocity.sqrMagnitude < 0.0196f) Sleep();
			touched = false;
		}
	}
}
