using UnityEngine;

//the listener every level has: knows whether the level's start script has finished
public class GlobalGameEventListener : GameEventListener {
	public static GlobalGameEventListener instance;

	//true once the start script has played and the robots are out
	internal bool levelStarted = false;

	public override void AwakeListener()
	{
		instance = this;
	}

	public override void OnLevelStartScriptFinished()
	{
		levelStarted = true;

		//network players that joined during the intro were kept hidden: beam them down now
		for (int i = 0; i < Player.players.Count; i++)
		{
			Player p = Player.players[i];
			if (p && !p.gameObject.activeSelf)
			{
				p.gameObject.SetActive(true);
				if (Shop.instance)
				{
					Shop.instance.CollectionBeam(p.transform);
				}
			}
		}
	}
}
