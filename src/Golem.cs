/*
 * Scene-wide golem whose Stats are cached in Awake; instance searches the scene again whenever the
 * cached reference is missing.
 */
using UnityEngine;

public class Golem : MonoBehaviour
{

    public static Golem _instance;
    public static Golem instance
    {
        get
        {
            if (!_instance) _instance = FindObjectOfType(typeof(Golem)) as Golem;
            return _instance;
        }
    }



    internal
        Stats stats;


    void Awake()
    {
        stats = GetComponent<Stats>();
        useGUILayout = false;
    }



}
