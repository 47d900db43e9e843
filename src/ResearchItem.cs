using UnityEngine;

//a research chest (e.g. a discarded research module): clicked, the robot's research arm works on it for a while; then it
//opens, its research is the player's (logged for the web service) and its blueprint pops out
public class ResearchItem : Item
{
	public Research research;	//what's inside
	public float researchTime = 5;
	public GameObject openEffect;

	internal bool researching;
	internal bool researchDone;
	internal float progress;

	RepairArm arm;
	GlowHighlight glowHighlight;
	AnimationQueue animQueue;
	PhotonView photonView;

	void Awake()
	{
		photonView = GetComponent<PhotonView>();
		animQueue = GetComponent<AnimationQueue>();
		glowHighlight = GetComponent<GlowHighlight>();
		if (!glowHighlight)
			glowHighlight = gameObject.AddComponent<GlowHighlight>();
	}

	void Update()
	{
		if (!Player.me || researchDone)
			return;
		bool inRange = Interaction.instance.CanInteract(transform);
		bool over = rigidbody && Interaction.instance.mouseOverTarget == rigidbody;
		glowHighlight.SetGlow(inRange && !researching, over);
		if (over)
			CustomCursor.instance.Interact(inRange);
		if (inRange && !researching)
			Interaction.instance.AddInteractable(this);

		//the arm comes back out when the robot comes back
		if (researching && !Player.me.dead && (!arm || !arm.gameObject.activeInHierarchy) && inRange)
			arm = Player.me.Researching(this);
	}

	void IncreaseGlow(bool loop)
	{
		glowHighlight.IncreaseGlow();
	}

	void XOnMouseUp()
	{
		if (!enabled || researchDone || researching || !Player.me || !Interaction.instance.CanInteract(transform))
			return;
		Interaction.instance.interactLock = true;
		researching = true;
		if (NetworkManager.connected && photonView)
			photonView.RPC("RPCStartResearch", PhotonTargets.Others);
		arm = Player.me.Researching(this);
	}

	[RPC]
	void RPCStartResearch()
	{
		researching = !researchDone;
	}

	//a research arm worked on it; true when it's open
	public bool ContinueResearch(float amount)
	{
		if (researchDone)
			return true;
		progress += amount;
		if (progress < researchTime)
			return false;
		Open();
		if (NetworkManager.connected && photonView)
			photonView.RPC("RPCOpen", PhotonTargets.Others);
		return true;
	}

	[RPC]
	void RPCOpen()
	{
		Open();
	}

	//every player gets the research inside
	void Open()
	{
		if (researchDone)
			return;
		researchDone = true;
		researching = false;
		glowHighlight.HideGlow();
		if (animQueue)
			animQueue.Play("open");
		if (openEffect)
			RecycleManager.instance.InstantiateGameObject(openEffect, transform.position, transform.rotation);

		if (research != null && research.name != string.Empty)
		{
			if (!ResearchResourceManager.instance.IsResearched(research.name))
			{
				ResearchResourceManager.AddStaticResearch(research.name);
				WebSocial.instance.LogResearch(research.name);
			}
			GameEventManager.instance.OnResearched(research);

			PickupResearchBlueprint prefab = ObjectManager.instance.researchBlueprintPickupPrefab;
			if (prefab)
			{
				GameObject ob = RecycleManager.instance.InstantiateGameObject(prefab.gameObject, transform.position + Vector3.up, Quaternion.identity);
				ob.GetComponent<PickupResearchBlueprint>().research = research;
			}
		}
		GameEventManager.instance.OnChestOpen(this);
	}

	void OnGUI()
	{
		if (researching && progress > 0)
			RepairArm.DrawProgress(transform.position, progress / researchTime);
	}
}
