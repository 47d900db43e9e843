/*
 * Recycles its object through RecycleManager once timeToLive has passed on NetworkManager.time,
 * restarts the countdown when the object is revived, and can draw an icon with a countdown bar
 * above it.
 */
using UnityEngine;

public class AutoDestroy : MonoBehaviour {
	
	public bool showTimer;
	public float timeToLive = 3;
	public Texture2D icon;

	float startTime;
	
	/// <summary>
	/// Cleared once recycled so Update doesn't recycle twice; set again on revive.
	/// </summary>
	bool destroying;
	// Use this for initialization
	void Start () {
		startTime = NetworkManager.time;
		destroying = true;
	}
	
	// Update is called once per frame
	void Update () {
		if(destroying && NetworkManager.time - startTime > timeToLive)
		{
			DestroyMe();		
		}
	}
	
	void DestroyMe()
	{
		destroying = false;
		RecycleManager.instance.Recycle(this.gameObject);
	}
	
	void OnReviveRecycled()
	{
		startTime = NetworkManager.time;
		destroying = true;
	}
	
	void OnGUI()
	{
		if(showTimer && destroying)
		{
			if(Interaction.instance.GUIFade(this.transform) > 0)
			{
				// Fraction of life left: 1 at start, 0 at expiry; 1.5 s into 3 s gives 0.5.
				float percent = 1 - ((NetworkManager.time - startTime) / this.timeToLive);

				Rect rect = Tools.WorldToGUIRect(this.transform.position + new Vector3(0,1,0), (int)(XGUI.gscale * 64), (int)(8 * XGUI.gscale), AnchorPosition.Above);

				Rect iconRect = new Rect(rect.center.x - (16 * XGUI.gscale), rect.yMin - 32 * XGUI.gscale, 32 * XGUI.gscale, 32 * XGUI.gscale);
				
				GUI.color = Color.white;
				
				GUI.DrawTexture(iconRect, this.icon);
				
				rect.width = XGUI.gscale * 64 * percent;
				
				if(percent < 0.25f)
					GUI.color = Color.red;
				else
				{
					if(percent < 0.5f)
						GUI.color = Color.yellow;
					else
						GUI.color = Color.green;
				}
				GUI.DrawTexture(rect, ObjectManager.instance.growBar);
				GUI.color = new Color(0,0,0,1);
				// The black remainder is drawn right of the coloured part so the whole 64-unit bar
				// stays filled.
				rect.width = XGUI.gscale * 64 * (1-percent);
				rect.x += percent * XGUI.gscale * 64;
				GUI.DrawTexture(rect, ObjectManager.instance.growBar);
			}
		}
	}
}
