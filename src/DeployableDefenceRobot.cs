using UnityEngine;

//a defence robot set down by a player: it stays tethered to that player and fights for them; if the player drops out and
//comes back, the new robot of that player takes the tether
public class DeployableDefenceRobot : MonoBehaviour
{
	Player owner;
	string ownerName = string.Empty;

	void OnDeployBy(Player p)
	{
		ownerName = p.playerName;
		Tether(p);
	}

	public void CheckRetether(Player player)
	{
		if ((!owner || !owner.gameObject.activeInHierarchy) && ownerName != string.Empty && ownerName == player.playerName)
			Tether(player);
	}

	void Tether(Player p)
	{
		owner = p;
		AI ai = GetComponent<AI>();
		if (ai)
		{
			ai.tethered = true;
			ai.tether = p.transform;
			ai.Follow(p);
		}
	}

	void OnRecycling()
	{
		AI ai = GetComponent<AI>();
		if (ai && owner)
			ai.Unfollow();
		owner = null;
		ownerName = string.Empty;
	}
}
