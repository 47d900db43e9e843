/*
 * Immediate-mode login form, toggled by a top-left CANCEL/LOGIN button. All sizes scale by
 * XGUI.gscale. While authenticationProcessed is true, the email and password fields are editable.
 * Clicking LOGIN, or enterPressed being set, clears it, so the fields become read-only labels and
 * "LOADING..." replaces the button. The focus flag makes the email field take keyboard focus once.
 */
using UnityEngine;

public class TestInputGUI : MonoBehaviour {

	bool loginError;
	bool enterPressed;
	bool focus;
	
	string loginEmail = string.Empty;
	string loginPassword = string.Empty;
	
	bool loginScreen = true;
	bool authenticationProcessed = true;
	
	void OnGUI() {

		if (loginScreen)
			LoginScreen();
		else {
			if (GUI.Button(new Rect(0, 0, 128 * XGUI.gscale, 64 * XGUI.gscale), "LOGIN"))
				loginScreen = true;		}
		
	}
	
	void LoginScreen() {
		GUI.skin = ObjectManager.instance.skin;
		if (GUI.Button(new Rect(0, 0, 128 * XGUI.gscale, 64 * XGUI.gscale), "CANCEL"))
			loginScreen = false;
		// r is the label column; r2 sits directly to its right and is twice as wide, and both step
		// down 48 scaled units per row.
		Rect r = new Rect(100  * XGUI.gscale, 100  * XGUI.gscale, 128  * XGUI.gscale, 32  * XGUI.gscale);
		if (loginError) {
			GUI.color = Color.red;
			// The failure message sits 48 scaled units above the Email row.
			GUI.Label(new Rect(r.x, r.y - 48 * XGUI.gscale, 256 * XGUI.gscale, 32 * XGUI.gscale), "LOGIN FAILED");
		}
		
		Rect r2 = r;
		r2.x += r.width;
		r2.width *= 2;
		
		GUI.color = Color.black;
		GUI.Label(r, "Email");
		if (authenticationProcessed) {
			GUI.color = Color.white;
			// The control name lets GUI.FocusControl below target this field.
			GUI.SetNextControlName("LoginEmail");
			loginEmail = GUI.TextField(r2, loginEmail);
		}
		else {
			GUI.Label(r2, loginEmail);
		}
		r.y += 48  * XGUI.gscale;
		r2.y += 48  * XGUI.gscale;
		GUI.color = Color.black;
		GUI.Label(r, "Password");
		if (authenticationProcessed) {
			GUI.color = Color.white;
			// "*"[0] yields the char '*' used to mask input.
			loginPassword = GUI.PasswordField(r2, loginPassword, "*"[0]);
		}
		else {
			// A fixed eight stars keep the password length hidden while it is locked.
			GUI.Label(r2, "********");
		}

		r2.y += 48 * XGUI.gscale;
		if (!authenticationProcessed) {
			GUI.color = Color.black;
			GUI.Label(r2, "LOADING...");
		} else {
			GUI.color = Color.white;
			if (XGUI.Button(r2, "LOGIN") || enterPressed) {
				authenticationProcessed = false;
				loginError = false;
			}
		}
		
		// The flag is cleared after use, so focus is forced only once.
		if (focus) {
			focus = false;
			GUI.FocusControl("LoginEmail");
		}
	}
}
