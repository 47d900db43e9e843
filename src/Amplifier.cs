/*
 * Draws a jittering beam from this object's weapon barrel, or its own position, to a target and
 * gathers a network of nearby amplifiers feeding into it. GetAmplifier marks the instance as busy,
 * stores the target and collects every reachable amplifier on the same layer, each aimed back at
 * this barrel. StartEffect switches drawing on in LateUpdate, and EndEffect switches it off and
 * passes the call down the gathered list. The beam widens with the number of amplifiers gathered
 * below this one.
 */
using System.Collections.Generic;
using UnityEngine;

public class Amplifier : MonoBehaviour
{
	private LightningAttack weapon;
	public LineRenderer amplifyLine;
	public AnimationQueue animQueue;
	public int amplifyDamage = 5;
	public float amplifyRange = 8f;
	/// <summary>
	/// Set by GetAmplifier and cleared only by EndEffect; while set, GetAmplifier returns an empty
	/// list, so recursive gathering cannot loop back.
	/// </summary>
	private bool amplifying;
	private bool amplifyEffect;
	/// <summary>
	/// Counts down each frame; it starts at 0, so the first active frame reshapes the bolt.
	/// </summary>
	private float nextCalc;
	private int intermediatePoints = 7;
	public float sparkWobble = 0.3f;
	public float baseWidth = 0.2f;
	private float lightningRollSpeed = 5f;
	private float calculationDelay = 1f;
	private float scaleModifier = 1f;
	private Vector3[] positions;
	private Vector3[] velocities;
	private Transform amplifyTarget;
	private Vector3 amplifyPoint;
	private int amplifyCount;
	private List<Amplifier> amping;

	private void Awake()
	{
		animQueue = GetComponent<AnimationQueue>();
		weapon = GetComponent<LightningAttack>();
		amplifyLine.enabled = false;
		amplifyEffect = false;
	}

	private void LateUpdate()
	{
		if (amplifyEffect) {
			// Setup
			if (positions == null) {
				positions = new Vector3[intermediatePoints + 2];
				velocities = new Vector3[positions.Length];
			}
			// Recalculate the bolt shape once per calculation delay
			bool calcd = false;
			nextCalc -= Time.deltaTime;
			if (nextCalc <= 0) {
				nextCalc = calculationDelay;
				calcd = true;
			}
			Vector3 barrelPos = weapon && weapon.endOfBarrel ? weapon.endOfBarrel.position : transform.position;
			// Previous barrel position minus the current one; subtracting it below moves the
			// drifting points along with the barrel.
			Vector3 dif = positions[0] - barrelPos;
			// Two amplifiers feeding in, baseWidth 0.2 and scale 1 give a width of 3 × 0.2 = 0.6.
			amplifyLine.SetWidth((amplifyCount + 1) * baseWidth * scaleModifier, (amplifyCount + 1) * baseWidth * scaleModifier);
			amplifyLine.SetVertexCount(intermediatePoints + 2);
			amplifyLine.SetPosition(0, barrelPos);

			positions[0] = barrelPos;
			if (amplifyTarget && amplifyTarget.gameObject.activeInHierarchy) {
				amplifyPoint = amplifyTarget.transform.position;
			}
			else {
				Debug.Log(name + " chain broken, ending effect");
				EndEffect();
				return;
			}
			amplifyLine.SetPosition(intermediatePoints + 1, amplifyPoint);

			Vector3 barrelEnd = barrelPos;
			Vector3 targetEnd = amplifyPoint;
			Vector3 diff = (targetEnd - barrelPos) / intermediatePoints;
			Vector3 randomPerp = Quaternion.Euler(new Vector3(0, 90, 0)) * diff.normalized;
			Vector3 randomPerp2 = Quaternion.Euler(new Vector3(0, 0, 90)) * diff.normalized;
			Vector3 rot = (randomPerp * (0.5f - UnityEngine.Random.value) + randomPerp2 * (0.5f - UnityEngine.Random.value)) * lightningRollSpeed;
			for (int i = 0; i < intermediatePoints; i++) {
				if (calcd) {
					// With a target 7 units away each step is 1 unit, so this is 1 × 0.3 × 7 × 1 =
					// 2.1 and each sideways component lands within ±1.05.
					float random = diff.magnitude * sparkWobble * intermediatePoints * scaleModifier;
					randomPerp = Quaternion.Euler(new Vector3(0, 90, 0)) * diff.normalized;
					randomPerp2 = Quaternion.Euler(new Vector3(0, 0, 90)) * diff.normalized;
					Vector3 r = random * (0.5f - UnityEngine.Random.value) * randomPerp + random * (0.5f - UnityEngine.Random.value) * randomPerp2;				
					barrelEnd += diff + r;
					positions[i + 1] = barrelEnd;

					velocities[i + 1] = rot + (randomPerp * (0.5f - UnityEngine.Random.value) + randomPerp2 * (0.5f - UnityEngine.Random.value));
					amplifyLine.SetPosition(i + 1, barrelEnd);
					// Recomputed from the new point, so later points steer back toward the target
					// after earlier offsets.
					diff = (targetEnd - barrelEnd) / intermediatePoints;
				} else {
					positions[i + 1] += (velocities[i + 1] * Time.deltaTime) - dif;
					amplifyLine.SetPosition(i + 1, positions[i + 1]);
				}
			}
			amplifyLine.enabled = true;
		}
	}

	public void EndEffect()
	{
		if (amplifying) {
			amplifyLine.enabled = false;
			amplifying = false;
			amplifyEffect = false;
			// Passes the end down the gathered chain; destroyed entries are skipped.
			foreach (Amplifier amp in amping) {
				if (amp) {
					amp.EndEffect();
				}
			}
		}
	}

	public void StartEffect(float mod)
	{
		amplifyEffect = true;
		scaleModifier = mod;
	}

	public List<Amplifier> GetAmplifier(Transform target)
	{
		List<Amplifier> list = new List<Amplifier>();
		if (!amplifying) {
			amplifying = true;
			amplifyTarget = target;
			list.Add(this);
			amping = GetAmplifiers();
			list.AddRange(amping);
		}
		return list;
	}

	private List<Amplifier> GetAmplifiers()
	{
		Transform t = transform;
		if (weapon) {
			t = weapon.endOfBarrel;
		}
		List<Amplifier> list = new List<Amplifier>();
		if (weapon && weapon.canBeAmplified) {
			// This object's own collider, if found, adds nothing because amplifying is already
			// set.
			Collider[] colliders = Physics.OverlapSphere(transform.position, weapon.attackRange, 1 << gameObject.layer);
			HashSet<Amplifier> set = new HashSet<Amplifier>();
			for (int i = 0; i < colliders.Length; i++) {
				Collider collider = colliders[i];
				if (collider.attachedRigidbody) {
					Amplifier amplifier = collider.attachedRigidbody.GetComponent<Amplifier>();
					if (amplifier) {
						// Each neighbour aims its beam at this barrel and gathers its own
						// neighbours; the set removes duplicates from several colliders or
						// overlapping chains.
						List<Amplifier> chain = amplifier.GetAmplifier(t);
						for (int j = 0; j < chain.Count; j++) {
							set.Add(chain[j]);
						}
					}
				}
			}
			list = new List<Amplifier>(set);
		}
		// Zero when there is no weapon or it cannot be amplified.
		amplifyCount = list.Count;
		return list;
	}
}
