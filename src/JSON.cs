using UnityEngine;
using System.Collections.Generic;
using System.Text.Json;

//the web service's JSON in the shapes WebSocial reads: objects as IDictionary<string,object>, arrays as List<object>, scalars as strings
public class JSON
{
	public static IDictionary<string, object> ParseJSON(string json)
	{
		//nothing (e.g. no answer from the server) is an empty object
		if (string.IsNullOrWhiteSpace(json))
			return new Dictionary<string, object>();

		try
		{
			using (JsonDocument doc = JsonDocument.Parse(json))
			{
				IDictionary<string, object> result = Convert(doc.RootElement) as IDictionary<string, object>;
				if (result != null)
					return result;
				Debug.LogError("JSON: not an object: " + json);
			}
		}
		catch (JsonException e)
		{
			Debug.LogError("JSON: " + e.Message);
		}
		return new Dictionary<string, object>();
	}

	static object Convert(JsonElement e)
	{
		switch (e.ValueKind)
		{
			case JsonValueKind.Object:
				Dictionary<string, object> d = new Dictionary<string, object>();
				foreach (JsonProperty p in e.EnumerateObject())
					d[p.Name] = Convert(p.Value);
				return d;
			case JsonValueKind.Array:
				List<object> l = new List<object>();
				foreach (JsonElement i in e.EnumerateArray())
					l.Add(Convert(i));
				return l;
			case JsonValueKind.String:
				return e.GetString();
			case JsonValueKind.Null:
			case JsonValueKind.Undefined:
				return null;
			default:
				//numbers and booleans as their text
				return e.GetRawText();
		}
	}

	//dictionaries, lists, strings and numbers to JSON text
	public static string Encode(object value)
	{
		return JsonSerializer.Serialize(value);
	}
}
