/*
 * Animates a label or icon flying along a curved path from a world or GUI point to a GUI target,
 * then notifies the owner and destroys itself. One of the two Float overloads sets the start point
 * and start time; Update advances the position from real elapsed time, and OnGUI draws at that
 * position. When the flight ends, research floats report to CampaignMap and all others report to
 * Level.
 */
using UnityEngine;

public class FloatingText : MonoBehaviour {
  public bool resourceFloat;
  public bool scoreFloat;
  public bool goldFloat;
  public bool researchFloat;
  public int val;
  public float moveSpeed = 1.0f;
  public string text = "";
  Vector2 targetPosition;
  Vector2 currentPosition;
  Vector3 sourcePosition;
  Vector2 sourcePosition2;
  public Texture2D icon;
  float startTime;
  bool guiSpace = false;
  Rect position;
  void Update() {
    Vector2 sourceScreenPos;
    if (guiSpace) {
      sourceScreenPos = sourcePosition2;
    } else {
      // A world source is re-projected every frame, so the path start follows camera movement.
      Vector3 v3 = Tools.WorldToGUIPos(sourcePosition);
      sourceScreenPos = new Vector2(v3.x, v3.y);
    }

    Vector2 dir = (targetPosition - sourceScreenPos).normalized;
    // p rises from 0 at launch to 1 halfway and back to 0 on arrival; with moveSpeed 1 that is 0,
    // 1, 0 at 0, 0.5 and 1 seconds.
    float p = Mathf.Sin((Time.realtimeSinceStartup - startTime) * moveSpeed * Mathf.PI);
    // The straight lerp plus p times 100 scaled pixels along (dir.x, -dir.y) makes the bulge,
    // which is zero at both ends so the text still starts and lands exactly.
    currentPosition = Vector2.Lerp(sourceScreenPos, targetPosition, (Time.realtimeSinceStartup - startTime) * moveSpeed) + 100 * XGUI.gscale * new Vector2(p * dir.x, -p * dir.y);
    // Opening the shop cuts the flight short, but the owner is still notified before destruction.
    if ((Time.realtimeSinceStartup - startTime) * moveSpeed > 1 ||
        GameGUIManager.instance.shopping) {
      if (researchFloat) {
        CampaignMap.instance.FloatFinished();
      } else {
        Level.instance.FloatFinished(this);
      }

      Destroy(gameObject);
    }
  }

  void Awake() {
    useGUILayout = false;
  }

  public void Float(Vector3 pos, Vector2 target) {
    guiSpace = false;
    targetPosition = target;
    sourcePosition = pos;
    startTime = Time.realtimeSinceStartup;
  }

  public void Float(Vector2 pos, Vector2 target) {
    guiSpace = true;
    targetPosition = target;
    sourcePosition2 = pos;
    startTime = Time.realtimeSinceStartup;
  }

  void OnGUI() {
    if (GameGUIManager.instance.HideObjectGUI() &&
        !researchFloat) {
      return;
    }
    GUI.skin = ObjectManager.instance.skin;
    if (transform) {
      GUI.color = goldFloat ? Color.yellow : scoreFloat ? Color.green : Color.white;
      float w = 40 * XGUI.gscale, h = 20 * XGUI.gscale;
      if (icon != null) {
        // Height keeps the icon aspect ratio; a 64x32 icon gives a height of 20 times gscale.
        h = w * icon.height / icon.width;
        GUI.Label(new Rect(currentPosition.x - w / 2, currentPosition.y - h / 2, w, h), icon);
      } else {
        GUI.Label(new Rect(currentPosition.x - w / 2, currentPosition.y - h / 2, w, h), text);
      }
    }
  }

}
