// Stand-in for Unity 4's UnityEngine.WWW and WWWForm (engine not available here): real HTTP through
// System.Net.Http, run on a task so `yield return www` waits without blocking the frame loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine {
	public class WWWForm {
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
	}

	public class WWW : IDisposable, IYieldWait {
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		readonly CancellationTokenSource cancel = new CancellationTokenSource();
		volatile bool done;
		byte[] _bytes;
		string _error;
		public readonly string url;

		public WWW(string url) : this(url, null) { }

		// with a form: POST its fields url-encoded, else GET
		public WWW(string url, WWWForm form) {
			this.url = url;
			Task.Run(() => Fetch(form));
		}

		async Task Fetch(WWWForm form) {
			try {
				HttpResponseMessage res = form == null
					? await client.GetAsync(url, cancel.Token)
					: await client.PostAsync(url, new FormUrlEncodedContent(form.fields), cancel.Token);
				_bytes = await res.Content.ReadAsByteArrayAsync();
				if (!res.IsSuccessStatusCode) _error = (int)res.StatusCode + " " + res.ReasonPhrase;
			} catch (Exception e) {
				_error = e is TaskCanceledException && !cancel.IsCancellationRequested ? "Request timeout" : e.Message;
			}
			done = true;
		}

		public bool isDone { get { return done; } }
		public float progress { get { return done ? 1f : 0f; } }
		// null on success; HTTP errors and connection failures give a message
		public string error { get { return done ? _error : null; } }
		public byte[] bytes { get { return done && _bytes != null ? _bytes : new byte[0]; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		bool IYieldWait.keepWaiting { get { return !done; } }

		public void Dispose() { if (!done) cancel.Cancel(); }
	}
}
