// Stand-ins for the bought camera image effects (DepthOfFieldScatter, SSAOEffect, WallVisionOutlineEffect).
// They only render, so here they are components that keep their settings.
using UnityEngine;

public class DepthOfFieldScatter : MonoBehaviour
{
	public Transform focalTransform;
}

public class SSAOEffect : MonoBehaviour
{
}

public class WallVisionOutlineEffect : MonoBehaviour
{
}
