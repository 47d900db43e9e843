/*
 * Takes screenshots on the Screenshot button or the Print key and saves them as PNG files in a
 * folder under the user's Documents. Holding Control asks for a larger capture scaled toward 1080
 * lines, and Alt hides health bars and the GUI for the shot. Each element it hides is noted in a
 * flag and shown again at the start of the next Update, so the hiding lasts through the frame
 * being captured.
 */
using UnityEngine;
using System.IO;

public class ScreenShots : MonoBehaviour {
	
	private bool hideHealthBars = false;
	private bool hideGUI = false;
	private bool hidingCursor = false;
	private string dirName = "McDROID Screenshots";

	// Use this for initialization
	void Start () {
	}
	
	private string GetFilePath(string prefix) {
		string desired_path = Application.dataPath;
		desired_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments); // returns My Documents
		
		// If the folder cannot be created, the file goes straight into Documents.
		if (!Directory.Exists(desired_path + "/" + dirName)) 
		{
			DirectoryInfo newdir = Directory.CreateDirectory(desired_path + "/" + dirName);
			if(newdir.Exists) {
				desired_path = desired_path + "/" + dirName;
			}
		} 
		else 
		{
			desired_path = desired_path + "/" + dirName;
		}
		

		string time = System.DateTime.Now.ToLongTimeString();
		string date = System.DateTime.Now.ToShortDateString();
		// Slashes and colons are replaced because they cannot appear in a file name; a name reads
		// as prefix on date at time.png.
		date = date.Replace("/", "-");
		time = time.Replace("/", ".");
		time = time.Replace(":", ".");
		desired_path = desired_path + "/" + prefix + " on " +  date + " at " + time + ".png";
		
		return desired_path;
	}

	
	// Update is called once per frame
	void Update () {
		if(hideGUI) {
			GameGUIManager.instance.hideGUI = false;
			hideGUI = false;
		}
		
		
		if(hideHealthBars) {
			GameGUIManager.instance.ShowHealthBars();
			hideHealthBars = false;
		}
		
		if(hidingCursor) {
			hidingCursor = false;
			CustomCursor.instance.ShowCursor();
		}
		
		bool highResolution = false;
		bool screenshotPressed = Input.GetButtonDown("Screenshot");
		if(screenshotPressed) {
			if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
				highResolution = true;
			}
		}
		
		
		if(screenshotPressed || Input.GetKeyDown(KeyCode.Print)) {	
			CustomCursor.instance.HideCursor();	
			hidingCursor = true;
			
			if(highResolution) {
				
				// Supersize factor: at 720 lines, 1080/720 = 1.5 rounds up to 2; at 1080 lines or
				// more it rounds to 1.
				float scale = 1080f/Screen.height;
				
				
				
				
				hideHealthBars = true;
				GameGUIManager.instance.HideHealthBars();
				if(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) {
					// The flag is set only when this code did the hiding, so a GUI already hidden
					// elsewhere stays hidden afterwards.
					if(!GameGUIManager.instance.hideGUI) {
						hideGUI = true;
						GameGUIManager.instance.hideGUI = true;
					}
					Application.CaptureScreenshot(GetFilePath("Screenshot HRG L" + Application.loadedLevel), (Mathf.CeilToInt(scale)));
				} else {
					Application.CaptureScreenshot(GetFilePath("Screenshot HR L" + Application.loadedLevel), (Mathf.CeilToInt(scale)));
				}
			} else {
			
				if(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) {
					hideHealthBars = true;
					GameGUIManager.instance.HideHealthBars();
					if(!GameGUIManager.instance.hideGUI) {
						hideGUI = true;
						GameGUIManager.instance.hideGUI = true;
					}
				}
						
				Application.CaptureScreenshot(GetFilePath("Screenshot L" + Application.loadedLevel));
			}
		}
		
	}
}
