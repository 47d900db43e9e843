/*
 * When it starts, makes this transform the restart point of every player already listed.
 */
using UnityEngine;

public class RestartPoint:MonoBehaviour {

	void Start () {
		
		for(int i = 0; i< Player.players.Count; i++) {
			if(Player.players[i]) {
				Player.players[i].restartTransform = transform;
			}
		}

	}
}
