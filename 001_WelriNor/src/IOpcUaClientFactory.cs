namespace WelriNor;

/// <summary>
/// Clients are cached per endpoint and credential key, so callers passing equal inputs get the same
/// instance.
/// </summary>
public interface IOpcUaClientFactory
{
	/// <summary>
	/// Create or reuse an <see cref="IOpcUaClient"/>
	/// </summary>
	/// <param name="host">OPC UA endpoint URI (e.g. opc.tcp://host:port)</param>
	/// <param name="credentials">Credentials used to connect.</param>
	/// <returns>Configured <see cref="IOpcUaClient"/> for read and event subscription operations</returns>
	IOpcUaClient GetCreateClient(Uri host, IOpcUaClientSecureCredentials credentials);


	/// <summary>
	/// Clears all open clients created by the factory.
	/// </summary>
	void ClearClients();
}
