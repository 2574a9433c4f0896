/*
 * Runs OpcUaClient and OpcUaClientFactory against OPC UA servers described by a JSON file; each
 * test writes its own temp file from _servers and puts its path in the OPCUA_STANDIN_SERVERS
 * environment variable. Tests change server behaviour by editing _servers and calling Save, then
 * expect the next read or event to reflect the new file. Test parallelization is turned off for
 * the assembly because the environment variable is process-wide, so concurrent tests would
 * overwrite each other's path. Dispose clears the factory's cached clients and subscriptions
 * before removing the file. Event tests pass a BlockingCollection's Add as the callback and wait
 * on it through WaitFor.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Opc.Ua;
using WelriNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriNor.Tests;

/// <summary>The OPC UA client jobs through OpcUaClient against the stand-in server file named by OPCUA_STANDIN_SERVERS.</summary>
public sealed class OpcUaClientTests : IDisposable
{
	/// <summary>
	/// Plant serves nodes and one event to anonymous clients; Secured has a user table and a single
	/// node for the credential tests. Both constants are also the keys of _servers.
	/// </summary>
	private const string Plant = "opc.tcp://127.0.0.1:4840";
	private const string Secured = "opc.tcp://127.0.0.1:4841";

	/// <summary>
	/// A fresh name per instance, and xUnit builds one instance per test, so no test reads another
	/// test's server set.
	/// </summary>
	private readonly string _file = Path.Combine(Path.GetTempPath(), "opcua-standin-" + Guid.NewGuid().ToString("N") + ".json");
	/// <summary>
	/// Each top-level key is an endpoint; "nodes" maps node id text to a value, "events" lists
	/// field sets and "users" maps user names to passwords. The event mixes a ByteString, a
	/// LocalizedText, a bool and an extension object with a String body, so every decoding path
	/// shows up in one event.
	/// </summary>
	private readonly JObject _servers = JObject.Parse("""
	{
	  "opc.tcp://127.0.0.1:4840": {
	    "nodes": { "ns=2;s=TankLevel": 42.5, "i=2258": "Tank A" },
	    "events": [ {
	      "EventId": { "ByteString": "0A0B" }, "SourceName": "TankA", "Severity": 700,
	      "Message": { "Locale": "en", "Text": "Tank level high" },
	      "ActiveState.Id": true, "2:Batch": { "Body": { "String": "B-17" } }
	    } ]
	  },
	  "opc.tcp://127.0.0.1:4841": { "users": { "operator": "secret" }, "nodes": { "ns=1;i=7": 3 } }
	}
	""");
	private readonly OpcUaClientFactory _factory = new(NullLoggerFactory.Instance);

	public OpcUaClientTests()
	{
		// The file exists before the variable points at it.
		Save();
		Environment.SetEnvironmentVariable("OPCUA_STANDIN_SERVERS", _file);
	}

	public void Dispose()
	{
		// Clients and their subscriptions stop while the file still exists.
		_factory.ClearClients();
		File.Delete(_file);
	}

	private void Save()
	{
		// Writing a .tmp file and moving it over the target with overwrite keeps a reader from
		// seeing a partly written JSON file.
		File.WriteAllText(_file + ".tmp", _servers.ToString());
		File.Move(_file + ".tmp", _file, true);
	}

	private sealed class Credentials(string user, string password) : IOpcUaClientSecureCredentials
	{
		public string Key => user + ":" + password;

		/// <summary>
		/// The password reaches the callback as UTF-8 bytes instead of being exposed as a property.
		/// </summary>
		public void UsingCredentials(Action<(string username, byte[] password)> action) =>
			action((user, Encoding.UTF8.GetBytes(password)));
	}

	private static T WaitFor<T>(BlockingCollection<T> received)
	{
		// Bounded wait, so a lost event fails the test instead of hanging it.
		Assert.True(received.TryTake(out var item, TimeSpan.FromSeconds(10)), "no event arrived");
		return item;
	}

	[Fact]
	public void Factory_CachesOneClientPerHostAndCredentialKey()
	{
		var host = new Uri(Plant);
		var anonymous = _factory.GetCreateClient(host, null);

		// A separate Uri instance with the same text must hit the same cache entry, so the cache
		// compares the address and not the Uri object.
		Assert.Same(anonymous, _factory.GetCreateClient(new Uri(Plant), null));
		Assert.NotSame(anonymous, _factory.GetCreateClient(host, new Credentials("operator", "secret")));
		Assert.NotSame(anonymous, _factory.GetCreateClient(new Uri(Secured), null));
	}

	[Fact]
	public async Task ReadValue_ReturnsTheNodeValue()
	{
		var client = _factory.GetCreateClient(new UriBuilder(Plant).Uri, null);

		// ReadValue returns text; building the expectation with 42.5.ToString() keeps the check
		// valid under the current culture's decimal separator.
		Assert.Equal(42.5.ToString(), await client.ReadValue("ns=2;s=TankLevel"));
		Assert.Equal("Tank A", await client.ReadValue("i=2258"));
	}

	[Theory]
	[InlineData("operator", "secret", "3")]
	[InlineData("operator", "wrong", null)]
	[InlineData(null, null, null)]
	public async Task ReadValue_SignsInWithTheCredentials(string user, string password, string expected)
	{
		// Null user means an anonymous client; both the wrong password and the anonymous case
		// expect null, so a refused sign-in shows up as a null read, not as an exception.
		var credentials = user == null ? null : new Credentials(user, password);
		var client = _factory.GetCreateClient(new Uri(Secured), credentials);

		Assert.Equal(expected, await client.ReadValue("ns=1;i=7"));
	}

	[Theory]
	[InlineData("opc.tcp://127.0.0.1:4999", "ns=2;s=TankLevel")] // no server there
	[InlineData(Plant, "ns=2;s=Unknown")]                         // Bad status
	[InlineData(Plant, "ns=2;x=TankLevel")]                       // not a node id
	public async Task ReadValue_ReturnsNullOnFailure(string host, string nodeId)
	{
		// ReadValue catches each of these failures and returns null.
		var client = _factory.GetCreateClient(new Uri(host), null);

		Assert.Null(await client.ReadValue(nodeId));
	}

	[Fact]
	public async Task ReadValue_ReconnectsAfterAFailedRead()
	{
		var client = _factory.GetCreateClient(new Uri(Plant), null);
		Assert.NotNull(await client.ReadValue("i=2258"));

		// Removing the endpoint from the file makes the next read fail; restoring it must let the
		// same client instance connect again, so one failure does not leave the client broken.
		var plant = _servers[Plant];
		_servers.Remove(Plant);
		Save();
		Assert.Null(await client.ReadValue("i=2258"));

		_servers[Plant] = plant;
		Save();
		Assert.Equal("Tank A", await client.ReadValue("i=2258"));
	}

	[Fact]
	public async Task SubscribeEvents_DeliversDecodedStandardAndRequestedFields()
	{
		var client = _factory.GetCreateClient(new Uri(Plant), null);
		var received = new BlockingCollection<IReadOnlyDictionary<string, string>>();

		// Only a namespaced field and Severity are requested, yet the result also holds standard
		// fields such as EventId, Message and ActiveState.Id.
		await client.SubscribeEvents(["2:Batch", "Severity"], received.Add);
		var fields = WaitFor(received);

		// The ByteString comes back as dash-separated hex.
		Assert.Equal("0A-0B", fields["EventId"]);
		Assert.Equal("Tank level high", fields["Message"]);
		Assert.Equal("True", fields[OpcUaEventFields.ActiveStateId]);
		Assert.Equal("700", fields["Severity"]);
		Assert.Equal("B-17", fields["2:Batch"]);
		// A standard field the event lacks is present as a key with a null value, since indexing
		// does not throw.
		Assert.Null(fields[OpcUaEventFields.AckedStateId]);

		((JArray)_servers[Plant]["events"]).Add(JObject.Parse("""{ "SourceName": "TankB" }"""));
		// The second event saved into the file must reach the existing subscription without
		// subscribing again.
		Save();
		Assert.Equal("TankB", WaitFor(received)["SourceName"]);
	}

	[Fact]
	public async Task SubscribeEvents_ThrowsWhenTheServerIsUnreachable()
	{
		var client = _factory.GetCreateClient(new Uri("opc.tcp://127.0.0.1:4999"), null);

		// Unlike ReadValue, SubscribeEvents throws when it cannot connect, with ConnectFailed as
		// the message.
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubscribeEvents([], _ => { }));
		Assert.Equal("ConnectFailed", error.Message);
	}

	[Fact]
	public async Task SubscribeEvents_RecoversTheSubscriptionAfterAServerRestart()
	{
		var client = _factory.GetCreateClient(new Uri(Plant), null);
		var received = new BlockingCollection<IReadOnlyDictionary<string, string>>();
		await client.SubscribeEvents([], received.Add);
		// Taking the first event here means the next WaitFor only sees what arrives after the
		// restart.
		WaitFor(received);

		// A change outside nodes/events restarts the server; the keep-alive failure makes the client
		// reconnect and re-create the subscription, whose condition refresh sends the events again.
		_servers[Plant]["restart"] = 1;
		Save();

		Assert.Equal("TankA", WaitFor(received)["SourceName"]);
	}

	[Fact]
	public async Task ClearClients_DisposesClientsAndTheirSubscriptions()
	{
		var client = _factory.GetCreateClient(new Uri(Plant), null);
		var received = new BlockingCollection<IReadOnlyDictionary<string, string>>();
		await client.SubscribeEvents([], received.Add);
		WaitFor(received);

		// After ClearClients the old client is disposed: the factory builds a new one, a read on
		// the old client throws an OperationCanceledException or subclass, and the event saved
		// afterwards never reaches the old callback within 2.5 seconds.
		_factory.ClearClients();
		((JArray)_servers[Plant]["events"]).Add(JObject.Parse("""{ "SourceName": "TankB" }"""));
		Save();

		Assert.NotSame(client, _factory.GetCreateClient(new Uri(Plant), null));
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ReadValue("i=2258"));
		Assert.False(received.TryTake(out _, TimeSpan.FromSeconds(2.5)));
	}

	/// <summary>
	/// A prefix before the colon that parses as ushort becomes the namespace index and is cut from
	/// the name, with surrounding spaces trimmed; an empty, non-numeric or out-of-range prefix
	/// (70000 exceeds 65535) leaves namespace 0 and the whole text as the name.
	/// </summary>
	[Theory]
	[InlineData("Severity", 0, "Severity")]
	[InlineData(" 2:MyField ", 2, "MyField")]
	[InlineData("ActiveState.Id", 0, "ActiveState.Id")]
	[InlineData(":x", 0, ":x")]
	[InlineData("ab:x", 0, "ab:x")]
	[InlineData("70000:x", 0, "70000:x")]
	public void ParseFieldName_TakesAUShortPrefixAsNamespace(string field, int ns, string name)
	{
		var parsed = OpcUaEventFieldDecoder.ParseFieldName(field);

		Assert.Equal(ns, parsed.NamespaceIndex);
		Assert.Equal(name, parsed.Name);
	}

	[Fact]
	public void ParseFieldName_BlankGivesNull()
	{
		// Whitespace-only input yields null instead of a parsed name.
		Assert.Null(OpcUaEventFieldDecoder.ParseFieldName("  "));
	}

	/// <summary>
	/// Null stays null; a LocalizedText gives only its text; an ExtensionObject whose body has a
	/// String member gives that string or null, otherwise the body's text; byte arrays become
	/// dash-separated hex, empty for an empty array; a bool uses its ToString.
	/// </summary>
	public static TheoryData<object, string> DecodeCases => new()
	{
		{ null, null },
		{ new LocalizedText("de", "Hoch"), "Hoch" },
		{ new ExtensionObject(new { String = "B-17" }), "B-17" },
		{ new ExtensionObject(new { String = (string)null }), null },
		{ new ExtensionObject(12), "12" },
		{ new byte[] { 0x0A, 0xFF }, "0A-FF" },
		{ new byte[0], "" },
		{ true, "True" }
	};

	[Theory]
	[MemberData(nameof(DecodeCases))]
	public void Decode_GivesThePlainString(object value, string expected)
	{
		Assert.Equal(expected, OpcUaEventFieldDecoder.Decode(value));
	}
}
