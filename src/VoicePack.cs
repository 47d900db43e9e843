using System;
using UnityEngine;

//what a turret or robot says, shared by the prefabs that use the same voice
public class VoicePack : MonoBehaviour
{
	public AudioClip[] alertSounds = new AudioClip[0];
	public AudioClip[] repairSounds = new AudioClip[0];
	public AudioClip[] pickupSounds = new AudioClip[0];
	public AudioClip[] placementSounds = new AudioClip[0];
	public AudioClip[] boostSounds = new AudioClip[0];

	//complaints at health thresholds; at most one every minimumComplainDelay seconds each
	public DamageComplaint[] damageComplaints = new DamageComplaint[0];
	public float minimumComplainDelay = 10;

	//sorted lowest threshold first, so the most urgent complaint that applies is said
	[Serializable]
	public class DamageComplaint : IComparable<DamageComplaint>
	{
		public float healthPercentage;
		public AudioClip[] sounds = new AudioClip[0];
		internal float lastTriggered;

		public int CompareTo(DamageComplaint other)
		{
			if (other == null)
			{
				return 1;
			}
			return healthPercentage.CompareTo(other.healthPercentage);
		}
	}
}
