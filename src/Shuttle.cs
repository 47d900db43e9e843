using UnityEngine;
using System.Collections.Generic;

//the players' shuttle: where fruit is sold, where the robots come from, and the voice of the level
public class Shuttle : MonoBehaviour {
	public static Shuttle instance;

	//the robot sitting in the shuttle, and its geometry (coloured like the player's robot)
	public Transform dummySpider;
	public Renderer dummySpiderGeo;

	//where fruit is beamed up and sold
	public PickupCollectionPoint fruitCollectionPoint;

	//the shop module on the roof, shown while the shop is open
	public GameObject shopModule;

	//the shuttle's voice
	public AudioSource voice;
	Queue<AudioClip> sayQueue = new Queue<AudioClip>();

	//while the shuttle is landing or taking off, fields don't grow
	internal bool moving = false;

	Stats stats;

	void Awake()
	{
		instance = this;
		stats = GetComponent<Stats>();
		if (!voice)
		{
			voice = GetComponent<AudioSource>();
		}
	}

	//says a line; lines said while another plays wait their turn
	public void SaySomething(AudioClip clip)
	{
		if (!clip)
		{
			return;
		}
		if (!voice)
		{
			AudioSource.PlayClipAtPoint(clip, transform.position);
			return;
		}
		sayQueue.Enqueue(clip);
		if (!voice.isPlaying)
		{
			SayNext();
		}
	}

	void SayNext()
	{
		if (sayQueue.Count > 0)
		{
			voice.clip = sayQueue.Dequeue();
			voice.Play();
		}
	}

	//shows or hides the shop module to match the shop
	public void UpdateShopModule()
	{
		if (shopModule && Shop.instance)
		{
			shopModule.SetActive(Shop.instance.shopOpen);
		}
		GameEventManager.instance.OnShuttleChange(this);
	}

	void Update()
	{
		if (voice && !voice.isPlaying)
		{
			SayNext();
		}

		//mutants chewed through the shuttle: the level is lost
		if (stats && stats.dead && Level.instance && !Level.instance.Ended())
		{
			Level.instance.TriggerGameOver(Level.LossReason.SHUTTLE_DESTROYED);
		}
	}
}
