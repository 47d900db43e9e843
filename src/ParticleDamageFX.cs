/*
 * Stores serializable pairs of a particle system and an integer damage particle rate.
 */
using UnityEngine;

[System.Serializable]
public class ParticleDamageSystem {
	public ParticleSystem system;
	public int damageParticleRate = 20;
}

public class ParticleDamageFX : MonoBehaviour {
	public ParticleDamageSystem[] damageParticles;
}
