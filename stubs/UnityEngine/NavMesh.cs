// Stand-in for Unity 4's navigation: NavMeshAgent, NavMesh, NavMeshHit, NavMeshPath, NavMeshPathStatus, ObstacleAvoidanceType
// (engine not available here). There is no baked mesh: the walkable surface is the ground plane y = 0 and every path is the straight
// line to the destination. Agents stand on that plane (as Unity keeps them on the mesh) and walk at their speed, turned by angularSpeed.
// They are stepped once per frame with Time.deltaTime from Engine.OnFrame (hooked when the first agent is created), not by
// reflection like MonoBehaviours, so that disabling "all MonoBehaviours" does not stop them, as in Unity.
namespace UnityEngine
{
	public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
	public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

	public struct NavMeshHit
	{
		public Vector3 position, normal;
		public float distance;
		public int mask;
		public bool hit;
	}

	public class NavMeshPath
	{
		public Vector3[] corners = new Vector3[0];
		public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
	}

	public static class NavMesh
	{
		// nearest point of the ground plane, if within maxDistance; else position at infinity as Unity reports a miss
		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int allowedMask) {
			hit = new NavMeshHit();
			float d = Mathf.Abs(sourcePosition.y);
			if (d > maxDistance) { hit.position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity); return false; }
			hit.position = new Vector3(sourcePosition.x, 0, sourcePosition.z);
			hit.normal = Vector3.up; hit.distance = d; hit.mask = 1; hit.hit = true;
			return true;
		}
		// navmesh layers: Unity's three built-in ones, then each new name takes the next free index (no layer table is baked here)
		static readonly System.Collections.Generic.List<string> layers = new System.Collections.Generic.List<string> { "Default", "Not Walkable", "Jump" };
		public static int GetNavMeshLayerFromName(string layerName) {
			if (string.IsNullOrEmpty(layerName)) return -1;
			int i = layers.IndexOf(layerName);
			if (i < 0 && layers.Count < 32) { layers.Add(layerName); i = layers.Count - 1; }
			return i;
		}
		public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int passableMask, NavMeshPath path) {
			path.corners = new Vector3[] { sourcePosition, targetPosition };
			path.status = NavMeshPathStatus.PathComplete;
			return true;
		}
	}

	public class NavMeshAgent : Behaviour
	{
		public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f;
		public bool updatePosition = true, updateRotation = true;
		public int avoidancePriority = 50, walkableMask = -1;
		public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
		Vector3 dest, vel, simPos;
		bool _hasPath, stopped, simValid;

		static bool hooked;
		public NavMeshAgent() {
			if (hooked) return;
			hooked = true;
			Engine.OnFrame += StepAll;
		}
		static void StepAll() {
			float dt = Time.deltaTime;
			if (dt <= 0) return;
			foreach (Object o in FindObjectsOfType(typeof(NavMeshAgent))) {
				NavMeshAgent a = (NavMeshAgent)o;
				if (a.enabled) a.Step(dt);
			}
		}

		Vector3 nextPosition { get { return updatePosition || !simValid ? transform.position : simPos; } }	// the agent's own position when it does not move the transform
		public Vector3 destination { get { return _hasPath ? dest : nextPosition; } set { SetDestination(value); } }
		public bool SetDestination(Vector3 target) { dest = target; _hasPath = true; return true; }
		public bool pathPending { get { return false; } }	// straight paths are ready at once
		public NavMeshPathStatus pathStatus { get { return _hasPath ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid; } }
		public Vector3 pathEndPosition { get { return destination; } }
		public float remainingDistance { get { return _hasPath ? Flat(dest - nextPosition).magnitude : 0; } }
		public NavMeshPath path { get { NavMeshPath p = new NavMeshPath(); if (_hasPath) NavMesh.CalculatePath(nextPosition, dest, walkableMask, p); return p; } }
		public Vector3 velocity { get { return vel; } set { vel = value; } }
		public void ResetPath() { _hasPath = false; }
		// stopUpdates: also halt at once instead of braking
		public void Stop() { Stop(false); }
		public void Stop(bool stopUpdates) { stopped = true; if (stopUpdates) vel = Vector3.zero; }
		public void Resume() { stopped = false; }

		static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

		// one frame: toward the destination at speed, halting at stoppingDistance; stopped or without a path, brake by acceleration; on the ground plane
		void Step(float dt) {
			Vector3 pos = nextPosition;
			if (_hasPath && !stopped) {
				Vector3 to = Flat(dest - pos);
				float left = to.magnitude - stoppingDistance;
				vel = left > 0 ? to.normalized * (Mathf.Min(speed * dt, left) / dt) : Vector3.zero;
				if (left > 0 && updateRotation)
					transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), angularSpeed * dt);
			} else {
				vel = Vector3.MoveTowards(vel, Vector3.zero, acceleration * dt);
			}
			pos += vel * dt;
			pos.y = 0;
			if (updatePosition) transform.position = pos; else { simPos = pos; simValid = true; }
		}
	}
}
