/*
 * Draws one black-tinted corner texture into all four screen corners, rotating copies 90, 180 and
 * 270 degrees about each rectangle's centre.
 */
using UnityEngine;

public class GUICorners : MonoBehaviour {
  public Texture2D corner;
  public Rect cornerRect;

  void OnGUI() {
    GUI.color = Color.black;
    GUI.depth = -5;
    Rect r = XGUI.GScale(cornerRect);
    Rect q = new Rect(0, 0, 1, 1);
    GUI.DrawTextureWithTexCoords(r, corner, q);
    Matrix4x4 matrixBackup = GUI.matrix;
    r.x = Screen.width - r.width;
    GUIUtility.RotateAroundPivot(90, r.center);
    GUI.DrawTextureWithTexCoords(r, corner, q);

    // Restoring the saved matrix stops the rotations from stacking, while r keeps its last x or y,
    // moving it to the bottom right and then the bottom left.
    GUI.matrix = matrixBackup;
    r.y = Screen.height - r.height;
    GUIUtility.RotateAroundPivot(180, r.center);
    GUI.DrawTextureWithTexCoords(r, corner, q);

    GUI.matrix = matrixBackup;
    r.x = 0;
    GUIUtility.RotateAroundPivot(270, r.center);
    GUI.DrawTextureWithTexCoords(r, corner, q);
  }
}
