/*
 * Draws a horizontally centered title image and, once NetworkManager's timer passes three seconds,
 * a Play Again button that asks LevelManager to restart the game.
 */
using UnityEngine;


public class CreditScene : MonoBehaviour {
	public GUISkin skin;
	public Texture title;

	void Awake() {
		// Turns off the automatic layout pass, which this OnGUI does not need because it places
		// everything with fixed Rects.
		useGUILayout = false;
	}

	void OnGUI() {
		Rect titleRect = new Rect(Screen.width/2-title.width/2, 10, title.width, title.height);
		GUI.DrawTexture(titleRect, title);
		GUI.skin = skin;
		GUI.color = Color.white;
		if (NetworkManager.timeSinceLevelLoad > 3.0f) {
			if (GUI.Button(new Rect(Screen.width/2-50, Screen.height/2+40, 100, 40), "Play Again")) {
				LevelManager.instance.RestartGame();
			}
		}
	}
}
