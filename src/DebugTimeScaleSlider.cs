/*
 * Stores one screen rectangle: 100 wide, 20 high, at (0, 100).
 */
using UnityEngine;

public class DebugTimeScaleSlider : MonoBehaviour
{
    public Rect sliderRect = new Rect(0f, 100f, 100f, 20f);
}
