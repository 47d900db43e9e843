// Stand-in for McDROID's web service (accounts, saved progress, leaderboards), which can't be had here.
// A small HTTP server on 127.0.0.1 that serves what the game's WebSocial calls, keeping users, tokens,
// saves and scores in memory. It answers as WebSocial reads: JSON, numbers as strings, "success" present
// on success, "errorNice" on failure.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

public class WebService
{
	class User
	{
		public string id, name, email, password, colour = "", decal = "";
		public int forest, desert, volcano;
		public List<string> research = new List<string>();
		public Dictionary<string, int> consumables = new Dictionary<string, int>();
		public Dictionary<string, int> scores = new Dictionary<string, int>();
		public HashSet<string> completed = new HashSet<string>();
		public Dictionary<string, string> persistence = new Dictionary<string, string>();
	}

	readonly List<User> users = new List<User>();
	readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
	// board -> user id -> best score
	readonly Dictionary<string, Dictionary<string, long>> boards = new Dictionary<string, Dictionary<string, long>>();
	readonly HttpListener listener = new HttpListener();
	public readonly string version;
	public readonly int port;

	public WebService(int port, string version = "1")
	{
		this.port = port;
		this.version = version;
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
	}

	public string address { get { return "http://127.0.0.1:" + port; } }

	public void Start()
	{
		listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Close();
	}

	void Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext ctx;
			try { ctx = listener.GetContext(); } catch { return; }
			string body;
			try { body = Handle(ctx.Request.Url.AbsolutePath, Fields(ctx.Request)); }
			catch (Exception e) { body = Fail("bad request", "The server could not read the request: " + e.Message); }
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			ctx.Response.ContentType = "application/json";
			// a client that went away doesn't stop the service
			try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); } catch (Exception) { }
		}
	}

	// query string and url-encoded form fields together
	static Dictionary<string, string> Fields(HttpListenerRequest request)
	{
		var fields = new Dictionary<string, string>();
		string form = request.HasEntityBody ? new System.IO.StreamReader(request.InputStream).ReadToEnd() : "";
		foreach (string part in (request.Url.Query.TrimStart('?') + "&" + form).Split('&'))
		{
			if (part.Length == 0) continue;
			int eq = part.IndexOf('=');
			string key = WebUtility.UrlDecode(eq < 0 ? part : part.Substring(0, eq));
			fields[key] = eq < 0 ? "" : WebUtility.UrlDecode(part.Substring(eq + 1));
		}
		return fields;
	}

	public string Handle(string path, Dictionary<string, string> f)
	{
		lock (users)
		{
			switch (path)
			{
				case "/version": return Json(new Dictionary<string, object> { { "version", version } });
				case "/user/register": return Register(f);
				case "/user/login": return Login(f);
				case "/user/renew_token": return Renew(f);
				case "/user/save": return Save(f);
				case "/scores/save": return SaveScore(f);
				case "/scores/load": return LoadScores(f);
			}
			return Fail("not found", "Unknown request " + path);
		}
	}

	static string Get(Dictionary<string, string> f, string key)
	{
		string v;
		return f.TryGetValue(key, out v) ? v : "";
	}

	static int Int(Dictionary<string, string> f, string key)
	{
		int v;
		return int.TryParse(Get(f, key), out v) ? v : 0;
	}

	string Register(Dictionary<string, string> f)
	{
		string email = Get(f, "email").Trim(), name = Get(f, "name").Trim(), password = Get(f, "password");
		if (email.Length == 0 || !email.Contains("@")) return Fail("bad email", "Please enter a valid email address.");
		if (name.Length == 0) return Fail("no name", "Please enter a name.");
		if (password.Length == 0) return Fail("no password", "Please enter a password.");
		if (users.Any(u => u.email.Equals(email, StringComparison.OrdinalIgnoreCase)))
			return Fail("email taken", "That email address is already registered.");
		User user = new User { id = (users.Count + 1).ToString(), name = name, email = email, password = password,
			colour = Get(f, "colour"), decal = Get(f, "decal"), forest = Int(f, "forestResource"),
			desert = Int(f, "desertResource"), volcano = Int(f, "volcanoResource") };
		users.Add(user);
		return LoggedIn(user);
	}

	string Login(Dictionary<string, string> f)
	{
		User user = users.FirstOrDefault(u => u.email.Equals(Get(f, "email").Trim(), StringComparison.OrdinalIgnoreCase));
		if (user == null || user.password != Get(f, "password")) return Fail("bad login", "Wrong email or password.");
		return LoggedIn(user);
	}

	// a token is good once: renewing gives a new one
	string Renew(Dictionary<string, string> f)
	{
		User user;
		if (!tokens.TryGetValue(Get(f, "token"), out user)) return Fail("bad token", "Your login has expired, please log in again.");
		tokens.Remove(Get(f, "token"));
		return LoggedIn(user);
	}

	string Save(Dictionary<string, string> f)
	{
		User user;
		if (!tokens.TryGetValue(Get(f, "token"), out user)) return Fail("bad token", "Your login has expired, please log in again.");
		user.forest = Int(f, "forestResource");
		user.desert = Int(f, "desertResource");
		user.volcano = Int(f, "volcanoResource");
		if (Get(f, "colour") != "") user.colour = Get(f, "colour");
		if (Get(f, "decal") != "") user.decal = Get(f, "decal");
		foreach (string r in Lines(f, "researchChange"))
			if (!user.research.Contains(r)) user.research.Add(r);
		// name:change:date:explanation
		foreach (string c in Lines(f, "consumableChange"))
		{
			string[] p = c.Split(':');
			int count;
			user.consumables.TryGetValue(p[0], out count);
			user.consumables[p[0]] = count + int.Parse(p[1]);
		}
		// level:time:score, the best one stays
		foreach (string s in Lines(f, "scoreChange"))
		{
			string[] p = s.Split(':');
			int best;
			user.scores.TryGetValue(p[0], out best);
			user.scores[p[0]] = Math.Max(best, int.Parse(p[2]));
		}
		foreach (string l in Lines(f, "levelChange"))
			user.completed.Add(l.Replace(" ", ""));
		if (Get(f, "persistenceChange").Trim() != "")
			foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(Get(f, "persistenceChange")))
				user.persistence[pair.Key] = pair.Value;
		return Json(new Dictionary<string, object> { { "success", "true" } });
	}

	static IEnumerable<string> Lines(Dictionary<string, string> f, string key)
	{
		return Get(f, key).Split('\n').Where(l => l.Trim() != "");
	}

	string SaveScore(Dictionary<string, string> f)
	{
		string id = Get(f, "userID");
		if (!users.Any(u => u.id == id)) return Fail("no user", "Unknown player.");
		Dictionary<string, long> board;
		if (!boards.TryGetValue(Get(f, "board"), out board)) boards[Get(f, "board")] = board = new Dictionary<string, long>();
		long amount = long.Parse(Get(f, "amount")), best;
		if (!board.TryGetValue(id, out best) || amount > best) board[id] = amount;
		return Json(new Dictionary<string, object> { { "success", "true" } });
	}

	string LoadScores(Dictionary<string, string> f)
	{
		string name = Get(f, "board");
		Dictionary<string, long> board;
		if (!boards.TryGetValue(name, out board)) board = new Dictionary<string, long>();
		var ranked = board.OrderByDescending(p => p.Value).Select((p, i) => new Dictionary<string, object> {
			{ "rank", (i + 1).ToString() }, { "formattedValue", p.Value.ToString() }, { "leaderboardID", name },
			{ "userID", p.Key }, { "value", p.Value.ToString() } }).ToList();
		var response = new Dictionary<string, object> { { "success", "true" }, { "scores", ranked } };
		var mine = ranked.FirstOrDefault(s => (string)s["userID"] == Get(f, "userID"));
		if (mine != null) response["userScore"] = mine;
		return Json(response);
	}

	string LoggedIn(User user)
	{
		string token = Guid.NewGuid().ToString("N");
		tokens[token] = user;
		var data = new Dictionary<string, object> {
			{ "id", user.id }, { "name", user.name }, { "colour", user.colour }, { "decal", user.decal }, { "version", version },
			{ "forestResource", user.forest.ToString() }, { "desertResource", user.desert.ToString() },
			{ "volcanoResource", user.volcano.ToString() }, { "research", user.research },
			{ "consumables", user.consumables.ToDictionary(p => p.Key, p => p.Value.ToString()) },
			{ "scores", user.scores.ToDictionary(p => p.Key, p => p.Value.ToString()) },
			{ "completed", user.completed.ToDictionary(l => l, l => "1") },
			{ "persistence", user.persistence } };
		return Json(new Dictionary<string, object> { { "success", "true" }, { "token", token }, { "user", data } });
	}

	static string Fail(string error, string nice)
	{
		return Json(new Dictionary<string, object> { { "error", error }, { "errorNice", nice } });
	}

	static string Json(object o)
	{
		return JsonSerializer.Serialize(o);
	}

	// dotnet run --project stubs/WebService -- [port [version]]   (port or the setting MCDROID_WEBSERVICE_PORT, default 8090; version default 1)
	public static void Main(string[] args)
	{
		string setting = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MCDROID_WEBSERVICE_PORT");
		WebService service = new WebService(string.IsNullOrEmpty(setting) ? 8090 : int.Parse(setting), args.Length > 1 ? args[1] : "1");
		service.Start();
		Console.WriteLine("McDROID web service stand-in on " + service.address);
		Thread.Sleep(Timeout.Infinite);
	}
}
