// Stand-in for Unity 4's UnityEngine.WWW and WWWForm (engine not available here): real HTTP through
// System.Net.Http, run on a task. Time here is simulated, so a request takes none of it: the first look at
// the answer waits for it, and runs stay repeatable.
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
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		readonly CancellationTokenSource cancel = new CancellationTokenSource();
		volatile bool done;
		readonly Task task;
		byte[] _bytes;
		string _error;
		public readonly string url;

		public WWW(string url) : this(url, null) { }

		// with a form: POST its fields url-encoded, else GET
		public WWW(string url, WWWForm form) {
			this.url = url;
			task = Task.Run(() => Fetch(form));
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

		bool Finish() { if (!done) task.Wait(); return done; }

		public bool isDone { get { return Finish(); } }
		public float progress { get { return Finish() ? 1f : 0f; } }
		// null on success; HTTP errors and connection failures give a message
		public string error { get { return Finish() ? _error : null; } }
		public byte[] bytes { get { return Finish() && _bytes != null ? _bytes : new byte[0]; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		bool IYieldWait.keepWaiting { get { return !Finish(); } }

		public void Dispose() { if (!done) cancel.Cancel(); }
	}
}
