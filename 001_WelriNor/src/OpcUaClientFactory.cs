/*
 * Caches one OpcUaClient per endpoint and credential key, returning the cached instance on repeat
 * requests and disposing every cached client on clear, with both operations serialized under one
 * lock.
 */
using Microsoft.Extensions.Logging;

namespace WelriNor;

public class OpcUaClientFactory(ILoggerFactory loggerFactory) : IOpcUaClientFactory
{
	private readonly object _syncRoot = new();
	private readonly Dictionary<string, OpcUaClient> _clients = [];

	public IOpcUaClient GetCreateClient(Uri host, IOpcUaClientSecureCredentials credentials)
	{
		lock (_syncRoot)
		{
			// A null host or credentials adds nothing to the key.
			var key = host?.ToString() + (credentials?.Key ?? string.Empty);
			if (_clients.TryGetValue(key, out var client))
			{
				return client;
			}

			client = new OpcUaClient(loggerFactory, host!, credentials);
			_clients[key] = client;
			return client;
		}
	}

	public void ClearClients()
	{
		lock (_syncRoot)
		{
			foreach (var client in _clients.Values)
			{
				try
				{
					// Disposal errors are swallowed so the remaining clients still get disposed
					// and the cache is still emptied.
					client?.DisposeAsync().GetAwaiter().GetResult();
				}
				catch
				{
				}
			}

			_clients.Clear();
		}
	}
}
