/*
 * Holds the local player's profile and session flags as plain get/set properties that implement
 * Unity's ILocalUser interface. Authenticate hands this same object and the callback to the
 * WebSocial singleton, while LoadFriends sends no request and reports failure at once.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class WebSocialLocalUser : ILocalUser
{
    private bool _offlineMode;
    /// <summary>
    /// Null until assigned, since LoadFriends never fills it.
    /// </summary>
    private IUserProfile[] _friends;
    private bool _authenticated;
    private bool _underage;
    private string _userName;
    private string _id;
    private bool _isFriend;
    private UserState _state;
    private Texture2D _image;
    
    public bool offlineMode
    {
        get { return _offlineMode; }
        set { _offlineMode = value; }
    }
    
    public bool authenticated
    {
        get { return _authenticated; }
        set { _authenticated = value; }
    }

    public bool underage
    {
        get { return _underage; }
        set { _underage = value; }
    }
    
    public IUserProfile[] friends
    {
        get { return _friends; }
        set { _friends = value; }
    }

    public string userName
    {
        get { return _userName; }
        set { _userName = value; }
    }

    public string id
    {
        get { return _id; }
        set { _id = value; }
    }

    public bool isFriend
    {
        get { return _isFriend; }
        set { _isFriend = value; }
    }

    public UserState state
    {
        get { return _state; }
        set { _state = value; }
    }

    public Texture2D image
    {
        get { return _image; }
        set { _image = value; }
    }

    public void Authenticate (System.Action<bool> callback) 
    {
        // Passes this instance itself, so the WebSocial singleton receives the same object the
        // caller holds.
        WebSocial.instance.Authenticate(this, callback);
    }
    
    public void LoadFriends (System.Action<bool> callback)
    {
        // Invokes the callback synchronously with false, before LoadFriends returns.
        callback(false);
    }
}
