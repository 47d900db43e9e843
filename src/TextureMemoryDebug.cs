/*
 * An empty component class; attaching it adds no behaviour.
 */
using UnityEngine;

public class TextureMemoryDebug : MonoBehaviour
{
}
