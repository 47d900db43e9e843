/*
 * Drives the game's front end end to end through a test harness: a test opens a Run, clicks and
 * fills controls by their drawn labels, steps Engine frames and waits for text, then checks the
 * screen, PlayerPrefs, a local WebService and a scripted PhotonNetwork. Register and Login replay
 * the account dialogs, Won records a level win as a finished level would, OtherMachine restarts
 * from a fresh data folder, and Sent and Remote inspect and inject network RPCs. Most tests end by
 * asserting Engine.exceptions is empty, so an exception thrown during any frame fails them.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class FrontEndTests
{
	[Fact]
	public void TitleMenuOffersStartCoopLoginQuitAndStartOpensCustomisation()
	{
		using (Run run = new Run())
		{
			// Find answers null when a label is absent, as later asserts rely on, so the title
			// menu is waited for before the other three buttons are looked up.
			run.WaitFor("START");
			Assert.NotNull(run.Find("CO-OP"));
			Assert.NotNull(run.Find("LOGIN"));
			Assert.NotNull(run.Find("QUIT"));
			run.Click("START");
			run.WaitFor("CUSTOMISE YOUR McDROID");
			// CANCEL leaves customisation without saving, which puts the title back so Register
			// can start from its LOGIN button.
			run.Click("CANCEL");
			Register(run, "Ada", "ada@example.org");
			// Logging in adds STORY to the title; the frames give the menu time to redraw before
			// it is looked up.
			Engine.Step(60);
			Assert.NotNull(run.Find("STORY"));
			Assert.Empty(Engine.exceptions);
		}
	}

	[Fact]
	public void NewerServerVersionShowsTheUpdateNoticeWhichBlocksCoopAndOffersTheDownload()
	{
		using (Run run = new Run("2"))
		{
			// LATER dismisses the update notice shown at start; CO-OP is then blocked and offers
			// DOWNLOAD instead of the lobby.
			run.Click("LATER");
			run.Click("CO-OP");
			run.Click("DOWNLOAD");
			// Single() also fails if no URL or more than one was opened, so the download must open
			// exactly the service address plus "/download".
			Assert.Equal(run.service.address + "/download", Engine.openedURLs.Single());
			Assert.True(Engine.quitRequested);
		}
	}

	static void Register(Run run, string name, string email, string password = "secret")
	{
		// The first REGISTER switches the login form to the register form; the second one submits
		// it.
		run.Click("LOGIN");
		run.Click("REGISTER");
		run.Fill("NAME", name);
		run.Fill("EMAIL", email);
		run.Fill("PASSWORD", password);
		run.Fill("CONFIRM", password);
		run.Click("REGISTER");
		// The banner is drawn in upper case, so "Ada" is awaited as "LOGGED IN AS ADA".
		run.WaitFor(("Logged in as " + name).ToUpper());
	}

	static void Login(Run run, string email, string password, bool remember = true)
	{
		run.Click("LOGIN");
		// Remember starts on, so one click on its label turns it off. Login doesn't wait for a
		// result: callers wait for the outcome they expect.
		if (!remember) run.Click("REMEMBER ME: YES");
		run.Fill("EMAIL", email);
		run.Fill("PASSWORD", password);
		run.Click("LOGIN");
	}

	[Fact]
	public void RegisteredPlayerStaysLoggedInAcrossRestartsUntilLogOut()
	{
		using (Run run = new Run())
		{
			Register(run, "Ada", "ada@example.org");
			// each start renews the token: the server takes a token once
			run.Restart();
			run.WaitFor("LOGGED IN AS ADA");
			run.Restart();
			run.WaitFor("LOGGED IN AS ADA");
			// Logging out drops the remembered token, so the next restart comes back to LOGIN
			// rather than the account.
			run.Click("LOG OUT");
			run.WaitFor("LOGIN");
			run.Restart();
			run.WaitFor("LOGIN");
			Assert.Null(run.Find("LOGGED IN AS ADA"));
			Assert.Empty(Engine.exceptions);
		}
	}

	[Fact]
	public void AccountErrorsShowAndARememberedTokenFallsBackOfflineOrIsDroppedWhenRejected()
	{
		using (Run run = new Run())
		{
			Register(run, "Ada", "ada@example.org");
			run.Click("LOG OUT");
			Login(run, "ada@example.org", "wrong");
			run.WaitFor("LOGIN FAILED: CHECK YOUR EMAIL AND PASSWORD");
			// EMAIL isn't filled: the form keeps the address from the failed login, which is
			// already taken, so registering fails.
			run.Click("REGISTER");
			run.Fill("NAME", "Eve");
			run.Fill("PASSWORD", "secret");
			run.Fill("CONFIRM", "secret");
			run.Click("REGISTER");
			run.WaitFor("THAT EMAIL ADDRESS IS ALREADY REGISTERED.");
			// Only the password is typed: the email is carried over again, and the right password
			// now logs in.
			run.Click("LOGIN");
			run.Fill("PASSWORD", "secret");
			run.Click("LOGIN");
			run.WaitFor("LOGGED IN AS ADA");

			// the server can't be reached: the last user plays offline
			run.service.Stop();
			run.Restart();
			run.WaitFor("LOGGED IN AS ADA");
			Assert.True(((WebSocialLocalUser)WebSocial.instance.localUser).offlineMode);
			Assert.Empty(Engine.exceptions);

			// a server that doesn't know the token logs the player out
			WebService forgetful = new WebService(run.service.port);
			forgetful.Start();
			run.Restart();
			run.WaitFor("LOGIN");
			forgetful.Stop();
			Assert.Null(run.Find("LOGGED IN AS ADA"));
			Assert.False(PlayerPrefs.HasKey("loginToken"));
		}
	}

	// what a won level records (Level.RPCEndLevel): the win and score in the change log, the level to report from the map
	static void Won(string level, int score)
	{
		WebSocial.instance.LogLevelWin(level, 60, score);
		// lastLevel is a non-public field of the LevelManager singleton, hence reflection; if it
		// is renamed, GetField returns null and SetValue throws.
		typeof(LevelManager).GetField("lastLevel", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(LevelManager.instance, level);
	}

	static void OtherMachine(Run run)
	{
		// A new data folder leaves none of the earlier local state, so the restarted game needs a
		// fresh login. Each call nests one folder deeper.
		Engine.dataFolder = Path.Combine(Engine.dataFolder, "other machine");
		run.Restart();
	}

	[Fact]
	public void ProgressIsSavedToTheServerWhenTheMapOpensAndFollowsTheAccountToAnotherMachine()
	{
		using (Run run = new Run())
		{
			Register(run, "Ada", "ada@example.org");
			Won("Stage00", 500);
			bool saved = false;
			WebSocial.instance.SaveUpdatesToServer((ok, error) => saved = ok);
			Won("Stage00a", 300);	// won while the save is under way: kept for the next
			// The save is asynchronous: frames are stepped until its callback reports success, at
			// most 600 frames.
			for (int i = 0; i < 600 && !saved; i++) Engine.Step();
			// The save succeeded, yet a change is still pending: the Stage00a win came after the
			// save began.
			Assert.True(saved && WebSocial.instance.UnsavedChanges());
			run.Click("STORY");
			run.WaitFor("Tutorial *");
			// Opening the map saves again, which clears the pending win.
			Assert.False(WebSocial.instance.UnsavedChanges());
			OtherMachine(run);
			Login(run, "ada@example.org", "secret", false);	// a login not remembered saves all the same
			Won("Stage00b", 200);
			run.Click("STORY");
			run.WaitFor("First Contact *");
			Assert.False(WebSocial.instance.UnsavedChanges());
			run.Click("Tutorial *");
			// The 500 best score was saved from the first machine and is read back from the
			// account on the second.
			run.WaitFor("COMPLETED - BEST SCORE: 500");
			Assert.Empty(Engine.exceptions);
		}
	}

	// the map's research screen lists what resources buy; research unlocks what requires it
	[Fact]
	public void ResearchOnTheMapSpendsResourcesAndUnlocksTheNext()
	{
		using (Run run = new Run())
		{
			PlayerPrefs.SetInt("level-completed-Stage00", 1);
			// Three resources are added. After one research the screen shows 1 left, so that
			// research cost 2, and the next one's "NEED 3" is out of reach.
			ResearchResourceManager.instance.AddResource(3);
			run.Click("STORY");
			// The first RESEARCH opens the research screen from the map; the second one, on that
			// screen, buys the available research.
			run.Click("RESEARCH");
			run.WaitFor("Laser (2)");
			Assert.NotNull(run.Find("LOCKED"));
			run.Click("RESEARCH");
			run.WaitFor("RESOURCES: 1");
			Assert.NotNull(run.Find("DONE"));
			Assert.NotNull(run.Find("NEED 3"));
			Assert.True(ResearchResourceManager.instance.IsResearched("laser mk1"));
			Assert.Empty(Engine.exceptions);
		}
	}

	[Fact]
	public void TheMapReportsTheBestScoreOfTheLevelPlayedAndRanksItsLeaderboard()
	{
		using (Run run = new Run())
		{
			Register(run, "Bob", "bob@example.org");
			Won("Stage00", 300);
			run.Click("STORY");
			// The leaderboard labels hold two spaces between name and score, and WaitFor must
			// match them exactly.
			run.WaitFor("1. YOU  300");
			run.Click("BACK");
			run.Click("LOG OUT");
			Register(run, "Ada", "ada@example.org");
			Won("Stage00", 500);
			run.Click("STORY");
			run.WaitFor("1. YOU  500");
			// The first account's 300 now ranks second, below the current player's 500.
			Assert.NotNull(run.Find("2. 1  300"));
			Assert.Empty(Engine.exceptions);
		}
	}

	// job 7: the saved colour is on the robot of a single-player level
	[Fact]
	public void SavedColourIsOnTheRobotInALevel()
	{
		// The setup stores the colour by name and gives Player.me a renderer as colourMe; the
		// level must turn the name "red" into Color.red on its material.
		Player p = Scene.Load(() =>
		{
			PlayerPrefs.SetString("player-spidercolour", "red");
			Player.me.colourMe = Scene.Make<SkinnedMeshRenderer>(Scene.New("Body", Vector3.zero, Player.me.transform));
		});
		Assert.Equal(Color.red, p.colourMe.material.color);
	}

	[Fact]
	public void CustomisedColourAndDecalAreKeptAndSavedToTheAccountWhileCancelLeavesThem()
	{
		using (Run run = new Run())
		{
			Register(run, "Ada", "ada@example.org");
			run.Click("CUSTOMISE");
			run.Click("red");
			run.Click("stripes");
			// DONE keeps red with stripes; the later blue choice is discarded by CANCEL, as the
			// assert shows.
			run.Click("DONE");
			run.Click("CUSTOMISE");
			run.Click("blue");
			run.Click("CANCEL");
			Assert.Equal("red", PlayerPrefs.GetString("player-spidercolour"));
			OtherMachine(run);
			Login(run, "ada@example.org", "secret");
			run.WaitFor("LOGGED IN AS ADA");
			// On the fresh data folder the colour and decal can only come from the account,
			// restored at login.
			Assert.Equal("red", PlayerPrefs.GetString("player-spidercolour"));
			Assert.Equal("stripes", PlayerPrefs.GetString("player-spiderdecal"));
			Assert.Empty(Engine.exceptions);
		}
	}

	[Fact]
	public void F12SavesAScreenshotOfTheScreenInTheScreenshotsFolder()
	{
		using (Run run = new Run())
		{
			// the game saves to My Documents (~/Documents here)
			string home = System.Environment.GetEnvironmentVariable("HOME");
			// HOME is pointed at the test's data folder so the screenshot folder is created under
			// it; the finally block restores HOME even when an assert fails.
			System.Environment.SetEnvironmentVariable("HOME", Engine.dataFolder);
			string documents = Directory.CreateDirectory(Path.Combine(Engine.dataFolder, "Documents")).FullName;
			try
			{
				run.WaitFor("START");
				Engine.Key("F12");
				Engine.Step(2);
				string shot = Directory.GetFiles(Path.Combine(documents, "McDROID Screenshots")).Single();
				Assert.StartsWith("Screenshot L0 on ", Path.GetFileName(shot));
				byte[] png = File.ReadAllBytes(shot);
				// A PNG stores the image width big-endian in bytes 16 to 19 of its IHDR header:
				// bytes 0, 0, 4, 0 give 4 << 8 = 1024.
				Assert.Equal(Screen.width, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
				Assert.Empty(Engine.exceptions);
			}
			finally { System.Environment.SetEnvironmentVariable("HOME", home); }
		}
	}

	static PhotonNetwork.SentRPC Sent(string method)
	{
		// Returns the latest RPC sent with this method name, or null if none was sent; callers
		// then read its fields, so a missing RPC fails with an exception.
		return PhotonNetwork.sentRPCs.LastOrDefault(r => r.method == method);
	}

	static void Remote(PhotonPlayer sender, string method, params object[] args)
	{
		// The RPC is delivered as if sent by that player to NetworkManager's PhotonView; two
		// frames let the game act on it.
		PhotonNetwork.ReceiveRPC(sender, NetworkManager.instance.GetComponent<PhotonView>().viewID.ID, method, args);
		Engine.Step(2);
	}

	[Fact]
	public void HostCreatesARoomChatsKicksChoosesTheLevelAndTakesThePlayersAlong()
	{
		using (Run run = new Run())
		{
			Register(run, "Ada", "ada@example.org");
			run.Click("CO-OP");
			run.Click("CREATE GAME");
			run.WaitFor("Ada'S GAME");
			PhotonPlayer bob = PhotonNetwork.AddRemotePlayer("Bob");
			PhotonPlayer eve = PhotonNetwork.AddRemotePlayer("Eve");
			run.WaitFor("Bob");
			Engine.Type("hello");
			Engine.Step(2);
			run.Click("SEND");
			run.WaitFor("Ada: hello");
			Assert.Equal("hello", Sent("RPCChat").args[0]);
			Remote(bob, "RPCChat", "hi");
			run.WaitFor("Bob: hi");

			Engine.Drawn eveRow = run.Find("Eve");
			// Clicks 10 pixels past the right edge of the player's row, where the kick control is
			// expected.
			Engine.Click(eveRow.rect.xMax + 10, eveRow.rect.center.y);
			Engine.Step(2);
			Assert.Same(eve, Sent("RPCKick").targetPlayer);
			// The banned room property holds names between pipe signs, so the kicked name shows up
			// as "|Eve|".
			Assert.Contains("|Eve|", (string)PhotonNetwork.room.customProperties["banned"]);
			PhotonNetwork.RemoveRemotePlayer(eve);	// Eve's client runs RPCKick and leaves
			Engine.Step(2);
			Assert.Null(run.Find("Eve"));

			run.Click("Co-op Siege");
			Assert.Equal("Stage101", Sent("RPCMasterSelectLevel").args[0]);
			Assert.Empty(Engine.exceptions);
			// (the level itself has no content here: its network player can't be made)
			run.Click("START");
			// START tells the other players to load the chosen level, then the host itself loads
			// it within 600 frames.
			Assert.Equal(new object[] { "Stage101", false }, Sent("RPCLoadRemoteCampaignLevel").args);
			for (int i = 0; i < 600 && Application.loadedLevelName != "Stage101"; i++)
				Engine.Step();
			Assert.Equal("Stage101", Application.loadedLevelName);
		}
	}

	// Bob registers and joins a room hosted elsewhere, as it shows in the lobby; its host is Ada
	static PhotonPlayer JoinAdasRoom(Run run)
	{
		Register(run, "Bob", "bob@example.org");
		run.Click("CO-OP");
		run.WaitFor("NO GAMES FOUND");
		// The lobby reads these room properties: Stage10 is listed as "Co-op Outpost", and the row
		// shows one player of the four the room allows.
		Hashtable props = new Hashtable();
		props["selectLevel"] = "Stage10";
		props["inviteOnly"] = "no";
		props["owner"] = "Ada";
		props["progress"] = "";
		props["banned"] = "";
		props["playerNames"] = "|Ada|";
		PhotonPlayer ada = PhotonNetwork.AddRemoteRoom("Ada's room", 4, props);
		run.WaitFor("Ada - Co-op Outpost  1/4");
		run.Click("JOIN");
		run.WaitFor("WAITING FOR HOST");
		return ada;
	}

	[Fact]
	public void PlayerJoinsFromTheRoomListFollowsTheHostsLevelChoiceAndLoadsWhenTheHostStarts()
	{
		using (Run run = new Run())
		{
			PhotonPlayer ada = JoinAdasRoom(run);
			run.WaitFor("LEVEL: Co-op Outpost");
			Remote(ada, "RPCMasterSelectLevel", "Stage101");
			run.WaitFor("LEVEL: Co-op Siege");
			Assert.Empty(Engine.exceptions);
			Remote(ada, "RPCLoadRemoteCampaignLevel", "Stage101", false);
			for (int i = 0; i < 600 && Application.loadedLevelName != "Stage101"; i++)
				Engine.Step();
			Assert.Equal("Stage101", Application.loadedLevelName);
		}
	}

	// job 6: the host leaves the room before a level starts: the player left becomes the master, with no level to recount
	[Fact]
	public void WhenTheHostLeavesTheLobbyRoomTheOtherPlayerTakesOver()
	{
		using (Run run = new Run())
		{
			PhotonPlayer ada = JoinAdasRoom(run);
			// With the host gone, the local player becomes master client and rewrites the room's
			// owner property to its own name.
			PhotonNetwork.RemoveRemotePlayer(ada);
			Engine.Step(2);
			Assert.True(PhotonNetwork.isMasterClient);
			Assert.Equal("Bob", PhotonNetwork.room.customProperties["owner"]);
			Assert.Empty(Engine.exceptions);
		}
	}

	[Fact]
	public void KickedOrCutOffPlayersSeeWhyAndGoBackToTheTitle()
	{
		using (Run run = new Run())
		{
			PhotonPlayer ada = JoinAdasRoom(run);
			// A kick from the host shows who kicked the player; OUCH! returns to the title.
			Remote(ada, "RPCKick");
			run.WaitFor("Ada kicked you from the game");
			run.Click("OUCH!");
			run.Click("CO-OP");
			run.WaitFor("CREATE GAME");
			// A timeout disconnect shows CONNECTION LOST, and dismissing it returns to the title
			// with the network disconnected.
			PhotonNetwork.DropConnection(DisconnectCause.TimeoutDisconnect);
			run.Click("CONNECTION LOST");
			run.WaitFor("CO-OP");
			Assert.False(PhotonNetwork.connected);
			Assert.Empty(Engine.exceptions);
		}
	}

	[Fact]
	public void DebugNetworkIntroHostsWhenNoRoomIsOpenAndStartsTheFirstCoopLevelWhenSomeoneJoins()
	{
		using (Run run = new Run())
		{
			// The registered level builds only the managers and a DebugNetworkIntro, so that
			// component alone decides what happens.
			Engine.RegisterLevel("Debug network intro", () => { Game.Managers(); new GameObject("Debug").AddComponent<DebugNetworkIntro>(); });
			Application.LoadLevel("Debug network intro");
			run.WaitFor("WAITING FOR PLAYERS");
			Assert.Equal("TEST DUDE", PhotonNetwork.room.customProperties["owner"]);
			Assert.Empty(Engine.exceptions);
			// Once a second player joins, the intro loads Stage10 and sends the same load RPC to
			// the others.
			PhotonNetwork.AddRemotePlayer("Bob");
			for (int i = 0; i < 600 && Application.loadedLevelName != "Stage10"; i++)
				Engine.Step();
			Assert.Equal("Stage10", Application.loadedLevelName);
			Assert.Equal(new object[] { "Stage10", false }, Sent("RPCLoadRemoteCampaignLevel").args);
		}
	}
}
