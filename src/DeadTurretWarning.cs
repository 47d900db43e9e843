/*
 * Draws a blinking, half-transparent icon above this object, at two units above its position. When
 * that point falls outside the screen, the icon is pulled back onto the screen edge. It uses the
 * assigned turret texture, or the shared damage indicator when none is set.
 */
using UnityEngine;

public class DeadTurretWarning : MonoBehaviour {
	
	public Texture2D turretTexture;
	
	void OnGUI () {
		Vector3 p = Tools.WorldToGUIPos(transform.position + Vector3.up * 2.0f);

		float s = 64.0f * XGUI.gscale;
		float h = 64.0f * XGUI.gscale;

		p.x -= Screen.width / 2;
		p.y -= Screen.height / 2;

		bool visible = true;
		if (Mathf.Abs(p.x) > Screen.width / 2 - s / 2.0f) {
			// Scales the whole centre-relative offset so the icon stays on the same line from the
			// screen centre. Example: width 800 and s 64 give a limit of 368, so p.x 736 halves p.
			p = (Screen.width / 2 - s / 2.0f) * p / Mathf.Abs (p.x);
		}
		if (Mathf.Abs(p.y) > Screen.height / 2 - h / 2.0f) {
			p = (Screen.height / 2 - h / 2.0f) * p / Mathf.Abs (p.y);
		}
		// The sine is positive for the first half of each network-time second, which hides the
		// icon then and gives one blink per second.
		if (Mathf.Sin(NetworkManager.time * Mathf.PI * 2.0f) > 0.0f) {
			visible = false;
		}
		if (visible) {
			GUI.color = new Color (0.0f, 0.0f, 0.0f, 0.5f);
			Rect r = new Rect (p.x + Screen.width / 2 - s / 2.0f, p.y + Screen.height / 2 - h / 2.0f, s, h);
			Texture tex = turretTexture;
			if (!tex) {
				tex = ObjectManager.instance.damageIndicator;
			} else {
				// Keeps the texture's aspect ratio at the scaled width; the fallback indicator
				// keeps the square size.
				r.height = tex.height * r.width / tex.width;
			}
			GUI.DrawTexture (r, tex); 
		}
	}
}
