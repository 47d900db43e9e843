/*
 * Scene-wide holder of shared textures, curves, sounds, prefabs, layer masks and tuning values,
 * reached through the static instance property. Awake registers the component as the instance, and
 * the property falls back to a scene search when the field is empty or destroyed. Each frame it
 * also derives aiSpeedMultiplier from the size of AI.pathPending.
 */
using UnityEngine;

public class ObjectManager : MonoBehaviour
{
	public static ObjectManager _instance;
	public Texture2D healthBar;
	public Texture2D upgrading;
	public Texture2D growBar;
	public Texture2D deadPlayerArrow;
	public Texture2D turretSpeaking;
	public AnimationCurve speechIndicatorAlphaCurve;
	public AnimationCurve speechIndicatorMovementCurve;
	public AnimationCurve pickupFailCurveX;
	public AnimationCurve pickupFailCurveY;
	public AnimationCurve pickupFailCurveZ;
	public AnimationCurve turretUpgradeAvailableAlphaCurve;
	public Texture2D damageIndicator;
	public AudioClip waveWarningSound;
	public UpgradeScaffold upgradeScaffold;
	public GUISkin skin;
	public GUISkin skinSmall;
	public GameObject splatterEffects;
	public Object seedObject;
	public Object seedGFXObject;
	public LayerMask inexactTargettingMask;
	public LayerMask seeThroughMask;
	public LayerMask friendlyLOSIgnore;
	public LayerMask enemyLOSIgnore;
	public LayerMask blockDeployMask;
	public AudioClip grabSeed;
	public AudioClip healFromSeed;
	public AudioClip dropSeed;
	public AudioClip sellFruitSound;
	public TurretControlHighlight turretControlHighlight;
	public AudioClip turretConnectSound;
	public AudioClip turretDisconnectSound;
	public PickupResearchBlueprint researchBlueprintPickupPrefab;
	public Pickup resourcePickup;

	public AnimationCurve itemGlowActivePulseCurve;
	public AnimationCurve itemGlowInactivePulseCurve;
	public DamageFloatText damageFloatText;
	public Rect blissBoostRect;
	public Texture2D blissBoosted;
	public AnimationCurve healthBarScaleCurveX;
	public AnimationCurve healthBarScaleCurveY;
	public GameObject klaxon;

	public Color interactableOutlineColour = Color.black;
	public Color attackableOutlineColour = Color.red;
	public float outlineWidth = 0.1f;
	
	public float badBlissDamageFrequency = 3f;
	public float badBlissDamage = 5;
	public float badBlissEffectFrequency = 2;
	
	/// <summary>
	/// Derived each frame in Update: with 150 pending paths (150-100)/100 = 0.5 gives 1.5, 50
	/// pending clamps to 1, and 250 clamps to 2.
	/// </summary>
	internal float aiSpeedMultiplier = 1;
	
	public Color blissBoostedColour = Color.cyan;
	
	public static ObjectManager instance
	{
		get
		{
			// Unity's null check also treats a destroyed instance as missing, so a replacement
			// manager is found again.
			if (!_instance)
				_instance = FindObjectOfType(typeof (ObjectManager)) as ObjectManager;
			return _instance;
		}
	}
	
	// Update is called once per frame
	public void Update ()
	{
		// leave minimum of 100, then every extra 100 adds + 1 to the multiplier, capping at Min 100 Max 200
		aiSpeedMultiplier = 1f+Mathf.Clamp01((AI.pathPending.Count-100)/100f);
	}
	/// <summary>
	/// Claims the static slot on load so the instance property needs no scene search.
	/// </summary>
	public void Awake()
	{
		_instance = this;
	}
}
