/*
 * A plot that takes a seed from a player and grows a plant from the first prefab in plantable. A
 * click on the plot calls StartPlant. On a client this sends a request to the master. On the
 * master or offline it calls DoPlant, which hands a seed pickup over and sets waitForSeed. On the
 * master, Update then calls Plant once that pickup is gone, and the plant is mirrored to other
 * peers by a buffered RPC. The plant setter parents and positions the new plant, and Update closes
 * the plot when the plant object disappears. The plot also passes damage on to its plant and shows
 * effects for positive or negative bliss.
 */
using System.Collections.Generic;
using UnityEngine;

public class Field : Damageable {
  public static List<Field> allFields = new List<Field>();
  public Transform outplugTransform;
  AnimationQueue animQueue;
  [SerializeField]
  private Plant _plant;
  [SerializeField]
  public Transform plantTransform;
  public GameObject plantEffect;
  bool open = false;
  public bool canPlantTurret = false;
  public GameObject[] plantable;
  bool interactable = false;
  GlowHighlight glowHighlight;
  public ParticleSystem badBlissSystem;
  public ParticleSystem goodBlissSystem;
  float lastBlissDamageCheck = 0;
  internal PhotonView photonView;
  bool badBliss = false;

  public GameObject goodBlissGeom;
  public GameObject badBlissGeom;

  public int x;
  public int y;
  public int boost = 0;

  /// <summary>
  /// The setter links the plant back to this plot, parents it under outplugTransform if that is
  /// set, or else under the plot itself, and plays the open animation and spawn effect. Assigning
  /// null only clears plantTransform.
  /// </summary>
  public Plant plant {
    get { return _plant; }
    set {
      _plant = value;
      if (_plant != null) {
        _plant.field = this;
        GameEventManager.instance.OnPlant(this, _plant);

        Lumos.Event("plant " + _plant.plantName, NetworkManager.time);

        plantTransform = _plant.transform;
        if (outplugTransform != null) {
          plantTransform.parent = outplugTransform;
        } else {
          plantTransform.parent = transform;
        }
        if (_plant.baseTransform != null) {
          // The world-space offset from the plant's base to its pivot becomes its local position,
          // so the base lands on the parent's origin instead of the pivot.
          plantTransform.localPosition = plantTransform.position - _plant.baseTransform.position;
        }else{
          plantTransform.localPosition = Vector3.zero;
        }
        plantTransform.localRotation = Quaternion.identity;
        // The open check keeps a plant that arrives while the plot is already open from replaying
        // "open".
        if (animQueue != null && !open) {
          animQueue.Play("open");
        }
        if (plantEffect) {
          if (outplugTransform != null) {
            RecycleManager.instance.InstantiateGameObject(plantEffect, outplugTransform.position, outplugTransform.rotation);
          } else {
            RecycleManager.instance.InstantiateGameObject(plantEffect, transform.position, transform.rotation);
          }
        }
        open = true;
      } else {
        plantTransform = null;
      }
    }
  }

  public override void Damage(Transform attacker, float amount, Vector3 location, DamageType type, Collider colliderHit) {
    // Half the hit is passed to the plant, capped at 1: an amount of 4 gives 1, and 0.6 gives 0.3.
    // The plot itself takes no damage.
    if (plantTransform && _plant && amount > 0) {
      var dTarg = plantTransform.GetComponent<Damageable>();
      if (dTarg) {
        dTarg.Damage(attacker, Mathf.Min(1, amount / 2), location, type, colliderHit);
      }
    }
  }

  void Plant(Plant _plant) {
    plant = _plant;
  }
  void Update() {
    // plantTransform tests as null once the plant object is destroyed, which is how a lost plant
    // closes the plot.
    if (open && plantTransform == null) {
      if (animQueue != null) {
        animQueue.Play("close");
      }
      plant = null;
      plantTransform = null;
      open = false;
    }
    interactable = Interaction.instance.CanInteract(transform);

    // Only the master turns a delivered seed into a plant. Other peers get it through RPCPlant.
    if (waitForSeed && NetworkManager.isMaster) {
      if (!plantingSeed || !plantingSeed.gameObject.activeInHierarchy) {
        plantingSeed = null;
        waitForSeed = false;
        Plant();
      }
    }

    float bliss = BlissManager.instance.GetBoost(transform.position);
    // UpdateLook runs only when the sign of the bliss boost changes, not every frame.
    if (badBliss && bliss >= 0) {
      badBliss = false;
      UpdateLook();
    } else if (!badBliss && bliss < 0) {
      badBliss = true;  
      UpdateLook();
    }

    if (plantable.Length > 0) {
      // The glow is removed while the plot is occupied, while it waits for a seed, or while the
      // local player holds fewer than one seed.
      if ((plantTransform != null || waitForSeed || (Player.me && Player.me.seeds && Player.me.seeds.seedStored < 1))) {
        if (glowHighlight) {
          glowHighlight.RemoveGlow();
        }
      } else {
        if (!glowHighlight) {
          glowHighlight = gameObject.AddComponent<GlowHighlight>();
          glowHighlight.fieldGlow = true;
          glowHighlight.allowRemoveGlow = true;
        }

        bool mouseOver = (Interaction.instance.mouseOverTarget == rigidbody);
        glowHighlight.SetGlow(interactable, mouseOver);
        
        if (mouseOver) {
          CustomCursor.instance.Interact(interactable);
        }
        if (interactable) {
          Interaction.instance.AddInteractable(this);
        }
      }
    }

    // The emission toggles are throttled to badBlissDamageFrequency and skipped during the first
    // 0.1 seconds of network time.
    if (NetworkManager.time > 0.1f && NetworkManager.time - lastBlissDamageCheck > ObjectManager.instance.badBlissDamageFrequency) {
      lastBlissDamageCheck = NetworkManager.time;
      if (boostAmount < 0) {
        if (badBlissSystem) {
          if (!badBlissSystem.enableEmission) {
            badBlissSystem.enableEmission = true;
          }
        }
      } else {
        if (badBlissSystem) {
          if (badBlissSystem.enableEmission) {
            badBlissSystem.enableEmission = false;
          }
        }
      }
      if (boostAmount > 0) {
        if (goodBlissSystem) {
          if (!goodBlissSystem.enableEmission) {
            goodBlissSystem.enableEmission = true;
          }
        }
      } else {
        if (goodBlissSystem) {
          if (goodBlissSystem.enableEmission) {
            goodBlissSystem.enableEmission = false;
          }
        }
      }
    }
  }

  void Awake() {
    useGUILayout = false;
    animQueue = GetComponent<AnimationQueue>();
    photonView = GetComponent<PhotonView>();

    // Random.Range on ints excludes its upper bound, so the suffix is 1 to 999. Two plots can
    // still get the same suffix.
    name += "-" + Random.Range(1, 1000).ToString();

    if (badBlissSystem) {
      badBlissSystem.enableEmission = false;
      // Stopping emission alone would leave existing particles visible, so they are cleared as
      // well.
      badBlissSystem.SetParticles(new ParticleSystem.Particle[0], 0);
    }
    if (goodBlissSystem) {
      goodBlissSystem.enableEmission = false;
      goodBlissSystem.SetParticles(new ParticleSystem.Particle[0], 0);
    }
  }

  void Start() {
    badBliss = false;
    UpdateLook();
  }

  void UpdateLook() {
    goodBlissGeom.SetActive(!badBliss);
    badBlissGeom.SetActive(badBliss);
  }

  public void XOnMouseUp() {
    if (interactable &&
        (plantTransform == null) &&
        !waitForSeed &&
        Player.me.seeds.seedStored > 0) {
      StartPlant(0);
      // The lock is set after a click starts planting.
      Interaction.instance.interactLock = true;
    }
  }

  public void Boost() {
    boost++;
  }

  public void UnBoost() {
    boost--;
  }

  public void StartPlant(int index) {
    // A non-master client only asks the master to plant. It marks itself as waiting and plays the
    // seed hand-off locally.
    if (NetworkManager.connected && !NetworkManager.isMaster) {
      PhotonViewID playerID = Player.me.photonView.viewID;
      photonView.RPC("RPCStartPlant", PhotonTargets.MasterClient, playerID);
      waitForSeed = true;
      Player.me.seeds.ClientGiveSeedTo(transform);
    } else {
      DoPlant(Player.me);
    }
  }

  [RPC]
  public void RPCStartPlant(PhotonViewID playerID) {
    PhotonView playerView = PhotonView.Find(playerID.ID);
    if (playerView && plantTransform == null && !waitForSeed) {	//a second request for this field plants nothing
      DoPlant(playerView.GetComponent<Player>());
    }
  }

  void DoPlant(Player player) {
    // Update watches the stored pickup on the master and plants once it is cleared or inactive.
    waitForSeed = true;
    plantingSeed = player.seeds.GiveSeedTo(transform);
  }

  private PickupGFX plantingSeed;
  private bool waitForSeed;

  public void Plant() {
    var newob1 = RecycleManager.instance.InstantiateGameObject(plantable[0].gameObject);
    var newP = newob1.GetComponent<Plant>();
    plant = newP;

    if (NetworkManager.connected) {
      // OthersBuffered also reaches peers who join later. Sending the plant's view ID gives every
      // copy the same network identity.
      photonView.RPC("RPCPlant", PhotonTargets.OthersBuffered, newP.photonView.viewID);
    }
  }

  [RPC]
  public void RPCPlant(PhotonViewID viewID) {
    var newob1 = RecycleManager.instance.InstantiateGameObject(plantable[0].gameObject, Vector3.zero, Quaternion.identity, viewID);
    var newP = newob1.GetComponent<Plant>();
    plant = newP;
    // This clears the wait that StartPlant set on the client that asked to plant.
    waitForSeed = false;
  }

  private GameObject planting;

  /// <summary>
  /// allFields holds only enabled plots, since each one removes itself in OnDisable.
  /// </summary>
  public void OnEnable() {
    allFields.Add(this);
  }
  public void OnDisable() {
    allFields.Remove(this);
  }
}
