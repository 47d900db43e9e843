/*
 * Debug entry scene that connects with a fixed test user name and hides the game GUI. It shows a
 * centred status label. Once connected and outside a room, it waits one real-time second, then
 * joins the first listed room or creates a new one. When this client is master and a second player
 * is present, it starts the first co-op campaign level both remotely and locally. The `creating`
 * and `loading` flags stop those one-time actions from repeating on later frames.
 */
using UnityEngine;

public class DebugNetworkIntro : MonoBehaviour {

    bool roomList;
    float roomUpdateTime;
    bool loading;
    bool creating;

	void OnGUI () {
        GUI.skin = ObjectManager.instance.skin;        
        string status = "CONNECTING";
        if (NetworkManager.connected)
        {
            // The master waits for a second player; any other connected state is shown as loading.
            if (NetworkManager.isMaster && PhotonNetwork.playerList.Length < 2)
            {
                status = "WAITING FOR PLAYERS";
            }
            else
            {
                status = "LOADING...";
            }
        }
        GUI.Label(new Rect(Screen.width / 2 - 200, Screen.height / 2 - 15, 400, 30), status);
	}

    void Start()
    {
        NetworkManager.joining = false;
        ((WebSocialLocalUser)WebSocial.instance.localUser).userName = "TEST DUDE";
        NetworkManager.instance.Connect();
        GameGUIManager.instance.hideGUI = true;
    }

    void Update()
    {
        if (NetworkManager.connected)
        {
            
            if (PhotonNetwork.room == null && !creating)
            {
                if (!NetworkManager.joining)
                {
                    // The first pass only records a start time, so the room list is requested
                    // after a one-second wait.
                    if (!roomList)
                    {
                        roomList = true;
                        roomUpdateTime = Time.realtimeSinceStartup;
                    }
                    else if (Time.realtimeSinceStartup - roomUpdateTime > 1.0f)
                    {
                        NetworkManager.instance.UpdateRooms();
                        Debug.Log("ROOMS: " + NetworkManager.instance.availableRooms.Count);
                        if (NetworkManager.instance.availableRooms.Count > 0)
                        {
                            NetworkManager.instance.JoinRoom(NetworkManager.instance.availableRooms[0].name);
                        }
                        else
                        {
                            NetworkManager.instance.CreateGame(string.Empty);
                            // Marks creation as started so no more room queries or CreateGame
                            // calls are made while the new room is pending.
                            creating = true;
                        }
                    }
                }
                else
                {
                    Debug.Log("JOINING ALREADY");
                }
            }
            else if (!loading)
            {
                if (NetworkManager.isMaster && PhotonNetwork.room.playerCount > 1)
                {
                    // Make sure we load Level 1.
                    NetworkManager.instance.LoadRemoteCampaignLevel(CampaignMap.instance.coopLevels[0].name, false);
                    LevelManager.instance.LoadLevel(CampaignMap.instance.coopLevels[0].name , true);
                    // Set after both load calls, so the level load is issued only once.
                    loading = true;
                }
            }
            else
            {
                Debug.Log("GOT A ROOM");
            }
        }
    }
}
