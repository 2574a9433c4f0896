namespace WelriNor;

/// <summary>
/// A null token means the caller supplied no cancellation. Event field names follow
/// OpcUaEventFieldDecoder.ParseFieldName, and OpcUaEventFields holds the standard condition names.
/// Instances can be shared through the factory cache, so one caller's use is not isolated from
/// another's.
/// </summary>
public interface IOpcUaClient
{
	/// <summary>
	/// Read the current value of an OPC UA node.
	/// </summary>
	/// <param name="nodeId">OPC UA node identifier (for example "ns=2;s=TankLevel" or "i=2258")</param>
	/// <param name="cancellationToken">Token used to cancel the read operation.</param>
	/// <returns>The current node value.</returns>
	Task<string?> ReadValue(string nodeId, CancellationToken? cancellationToken = null);

	/// <summary>
	/// Subscribe to events on the Server object and receive callbacks as events arrive.
	/// </summary>
	/// <param name="selectFields">
	/// Event field names to include in each callback, given as browse paths relative to the event –
	/// e.g. "Severity", "ActiveState.Id", or qualified as "2:MyField" (namespace index before the
	/// first colon). Each value is decoded to its plain string representation (LocalizedText → Text,
	/// ExtensionObject → body string, everything else → ToString).
	/// </param>
	/// <param name="onEvent">Callback invoked for each received event (field name → decoded value).</param>
	/// <param name="cancellationToken">Token used to cancel the subscription.</param>
	/// <returns>Task representing the subscription lifetime.</returns>
	Task SubscribeEvents(
		IReadOnlyCollection<string> selectFields,
		Action<IReadOnlyDictionary<string, string>> onEvent,
		CancellationToken? cancellationToken = null);
}
