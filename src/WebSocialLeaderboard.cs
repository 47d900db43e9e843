/*
 * Holds one leaderboard's settings and results as plain get/set properties that implement Unity's
 * ILeaderboard interface. Score loading is not done here: LoadScores hands this same object and
 * the caller's callback to the WebSocial singleton.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class WebSocialLeaderboard : ILeaderboard
{
    private bool _loading;
    private string _id;
    private UserScope _userScope;
    private Range _range;
    private TimeScope _timeScope;
    private IScore _localUserScore;
    private uint _maxRange;
    /// <summary>
    /// Stays null until something assigns it, so readers must handle null before any load has
    /// finished.
    /// </summary>
    private IScore[] _scores;
    private string _title;
    
    public bool loading
    {
        get { return _loading; }
        set { _loading = value; }
    }
    
    public string id
    {
        get { return _id; }
        set { _id = value; }
    }
    
    public UserScope userScope
    {
        get { return _userScope; }
        set { _userScope = value; }
    }

    public Range range
    {
        get { return _range; }
        set { _range = value; }
    }

    public TimeScope timeScope
    {
        get { return _timeScope; }
        set { _timeScope = value; }
    }

    public IScore localUserScore
    {
        get { return _localUserScore; }
        set { _localUserScore = value; }
    }

    public uint maxRange
    {
        get { return _maxRange; }
        set { _maxRange = value; }
    }

    public IScore[] scores
    {
        get { return _scores; }
        set { _scores = value; }
    }

    public string title
    {
        get { return _title; }
        set { _title = value; }
    }

    public void SetUserFilter(string[] filter)
    {
    }

    public void LoadScores (System.Action<bool> callback)
    {
        // Passes this instance and the callback on unchanged; nothing here waits for or checks the
        // result.
        WebSocial.instance.LoadScores(this, callback);
    }
}
