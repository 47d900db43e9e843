using UnityEngine;

public class WebSocialConfig : MonoBehaviour 
{
    private static WebSocialConfig _instance;
    public static WebSocialConfig instance 
    { 
        get
        {
            // If _instance hasn't been set yet, we grab it from the scene!
            // This will only happen the first time this reference is used.
            if(!_instance)
                _instance = GameObject.FindObjectOfType(typeof(WebSocialConfig)) as WebSocialConfig;
            return _instance;
        }
    }
    
    public string server;
    public int buildNumber = 1;
    public bool manualUpdate = true;

    public void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }
}
