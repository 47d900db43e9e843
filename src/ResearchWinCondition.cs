/*
 * Checks about once per checkInterval whether every assigned research item is done, then reports
 * the win to the level and destroys its own object.
 */
using UnityEngine;

public class ResearchWinCondition : MonoBehaviour {

	public ResearchItem[] research;
	private float checkTime;
	private float checkInterval = 1f;
	
	// Update is called once per frame
	public void Update () {
		if(research.Length >0 && NetworkManager.time- checkTime > checkInterval  ){
			checkTime = NetworkManager.time;
			bool allDone = true;
			for(int i = 0; i< research.Length;i++){
				// Empty slots are skipped, so they count as done.
				if(research[i] && !research[i].researchDone){
					allDone = false;	
				}
			}
			if(allDone){
				Level.instance.WinConditionAchieved();
				Destroy(gameObject);
				enabled = false;
			}
		}
		
	}
}
