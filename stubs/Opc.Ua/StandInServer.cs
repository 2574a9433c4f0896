// Stand-in for the OPC UA servers the converter connects to: an in-process address space per endpoint URL, read from the
// JSON file named by the environment variable OPCUA_STANDIN_SERVERS (format: see opcua-standin.example.json and README).
// The file is re-read whenever it changes. Node values and appended events take effect live; any other change to an
// endpoint's entry restarts that server (open sessions are lost); an endpoint removed from the file is down.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opc.Ua.Client;

namespace Opc.Ua.StandIn
{
	internal static class StandInServers
	{
		public const string EnvironmentVariable = "OPCUA_STANDIN_SERVERS";

		private static readonly object Sync = new();
		private static readonly Dictionary<string, StandInServer> Servers = new();
		private static string _path;
		private static string _text;

		private static string Normalize(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp")
				return null;
			return (uri.Scheme + "://" + uri.Authority + uri.AbsolutePath.TrimEnd('/')).ToLowerInvariant();
		}

		/// <summary>Returns the running server at url; throws as an unreachable server would when the file lists none.</summary>
		public static StandInServer Connect(string url)
		{
			var key = Normalize(url)
				?? throw new ServiceResultException(StatusCodes.BadTcpEndpointUrlInvalid, "Invalid endpoint URL <" + url + ">");
			Refresh();
			lock (Sync)
			{
				if (Servers.TryGetValue(key, out var server) && server.Running)
					return server;
			}

			throw new ServiceResultException(StatusCodes.BadNotConnected, "Could not connect to <" + url + ">");
		}

		public static void Refresh()
		{
			var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
			string text = null;
			try
			{
				if (!string.IsNullOrEmpty(path))
					text = File.ReadAllText(path);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
			}

			lock (Sync)
			{
				if (path == _path && text == _text)
					return;

				JObject root = null;
				if (text != null)
				{
					try
					{
						using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
						root = JObject.Load(reader);
					}
					catch (JsonException)
					{
						// A half-written file: keep the servers as they run until the file is complete.
						return;
					}
				}

				_path = path;
				_text = text;
				var listed = new HashSet<string>();
				foreach (var property in root?.Properties() ?? [])
				{
					var key = Normalize(property.Name);
					if (key == null || property.Value is not JObject entry)
						continue;
					listed.Add(key);
					if (Servers.TryGetValue(key, out var server))
						server.Update(entry);
					else
						Servers[key] = new StandInServer(property.Name, entry);
				}

				foreach (var key in Servers.Keys.Except(listed).ToList())
				{
					Servers[key].Stop();
					Servers.Remove(key);
				}
			}
		}
	}

	/// <summary>Body of an ExtensionObject given in the file as {"Body": {"String": …}}.</summary>
	internal sealed class StandInStringStructure
	{
		public string String { get; init; }
	}

	internal sealed class StandInServer
	{
		private readonly object _sync = new();
		private readonly Dictionary<uint, Subscription> _subscriptions = new();
		private uint _lastSubscriptionId;
		private JObject _entry;
		private Dictionary<NodeId, object> _nodes;
		private List<IReadOnlyDictionary<string, object>> _events;
		private Dictionary<string, string> _users;

		public StandInServer(string url, JObject entry)
		{
			Url = url;
			Load(entry);
		}

		public string Url { get; }
		/// <summary>Counts restarts; a session belongs to the instance it was opened on.</summary>
		public int Instance { get; private set; } = 1;
		public bool Running { get; private set; } = true;

		private void Load(JObject entry)
		{
			_entry = entry;
			_nodes = new Dictionary<NodeId, object>();
			foreach (var node in (entry["nodes"] as JObject)?.Properties() ?? [])
			{
				try
				{
					_nodes[NodeId.Parse(node.Name)] = ToValue(node.Value);
				}
				catch (ServiceResultException)
				{
					// A key that is no node id names no node.
				}
			}

			_events = ((entry["events"] as JArray) ?? [])
				.OfType<JObject>()
				.Select(e => (IReadOnlyDictionary<string, object>)e.Properties().ToDictionary(p => p.Name, p => ToValue(p.Value)))
				.ToList();
			_users = (entry["users"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value);
		}

		/// <summary>
		/// JSON value → OPC UA value: {"Text": …} LocalizedText, {"Body": …} ExtensionObject, {"ByteString": "hex"} byte[],
		/// numbers, strings and booleans as they are.
		/// </summary>
		private static object ToValue(JToken token)
		{
			switch (token)
			{
				case JObject o when o["Text"] != null:
					return new LocalizedText((string)o["Locale"], (string)o["Text"]);
				case JObject o when o["Body"] is JObject body && body["String"] != null:
					return new ExtensionObject(new StandInStringStructure { String = (string)body["String"] });
				case JObject o when o["Body"] != null:
					return new ExtensionObject(ToValue(o["Body"]));
				case JObject o when o["ByteString"] != null:
					return Convert.FromHexString((string)o["ByteString"]);
				case JValue { Type: JTokenType.Integer } v:
					return (long)v is >= int.MinValue and <= int.MaxValue ? (int)(long)v : (long)v;
				case JValue v:
					return v.Value;
				default:
					return token.ToString(Formatting.None);
			}
		}

		public void Update(JObject entry)
		{
			lock (_sync)
			{
				if (JToken.DeepEquals(_entry, entry))
					return;
				var restart = !JToken.DeepEquals(WithoutLiveParts(_entry), WithoutLiveParts(entry))
					|| !IsAppended(_entry["events"] as JArray ?? [], entry["events"] as JArray ?? []);
				Load(entry);
				if (restart)
				{
					Instance++;
					_subscriptions.Clear();
				}
			}
		}

		private static JObject WithoutLiveParts(JObject entry)
		{
			var copy = (JObject)entry.DeepClone();
			copy.Remove("nodes");
			copy.Remove("events");
			return copy;
		}

		private static bool IsAppended(JArray before, JArray now) =>
			before.Count <= now.Count && before.Select((e, i) => JToken.DeepEquals(e, now[i])).All(same => same);

		public void Stop()
		{
			lock (_sync)
			{
				Running = false;
				_subscriptions.Clear();
			}
		}

		/// <summary>Checks the identity; with a "users" list only those users with their password get in.</summary>
		public int Activate(string user, byte[] password)
		{
			lock (_sync)
			{
				if (!Running)
					throw new ServiceResultException(StatusCodes.BadNotConnected);
				if (_users != null)
				{
					if (user == null)
						throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "Anonymous access denied");
					if (!_users.TryGetValue(user, out var expected) || expected != Encoding.UTF8.GetString(password))
						throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "User <" + user + "> denied");
				}

				return Instance;
			}
		}

		public DataValue Read(NodeId nodeId)
		{
			lock (_sync)
			{
				return _nodes.TryGetValue(nodeId, out var value)
					? new DataValue(new Variant(value), StatusCodes.Good, DateTime.UtcNow)
					: new DataValue(new Variant(null), StatusCodes.BadNodeIdUnknown, DateTime.UtcNow);
			}
		}

		public IReadOnlyList<IReadOnlyDictionary<string, object>> Events
		{
			get
			{
				lock (_sync)
					return _events;
			}
		}

		public int EventCount => Events.Count;

		public uint CreateSubscription(Subscription subscription)
		{
			lock (_sync)
			{
				var id = ++_lastSubscriptionId;
				_subscriptions[id] = subscription;
				return id;
			}
		}

		public void DeleteSubscription(uint id)
		{
			lock (_sync)
			{
				if (!_subscriptions.Remove(id))
					throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid);
			}
		}

		public bool ConditionRefresh(uint id)
		{
			Subscription subscription;
			lock (_sync)
			{
				if (!_subscriptions.TryGetValue(id, out subscription))
					return false;
			}

			subscription.Refresh();
			return true;
		}
	}
}
