namespace AlleRen.Model
{
	public class WebServiceHttpClient
	{
		/// <summary>
		/// Volatile, so threads calling GetClient see the replacement made by ConfigChanged.
		/// </summary>
		private volatile HttpClient _currentClient = CreateClient();
		public HttpClient GetClient()
		{
			return _currentClient;
		}

		/// <summary>
		/// Call this when the settings for ProxyConfiguration were changed.
		/// It makes new requests with the new proxy possible
		/// and disposes the old HttpClient after a certain timeout.
		/// </summary>
		public void ConfigChanged()
		{
			HttpClient oldClient = _currentClient;
			_currentClient = CreateClient();
			// The old client is disposed one minute later so requests already using it can finish.
			// Callers must not hold it longer than that.
			_ = Task.Run(async () =>
			{
				try
				{
					await Task.Delay(TimeSpan.FromMinutes(1));
					oldClient.Dispose();
				}
				catch
				{
				}
			});
		}

		public static HttpClient CreateClient()
		{
			// Pooled connections are closed after two minutes, so new connections pick up DNS
			// changes.
			SocketsHttpHandler handler = new()
			{
				PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1.1),
				PooledConnectionLifetime = TimeSpan.FromMinutes(2),
				Proxy = ProxyConfiguration.WebProxyInstance
			};
			// Without a configured proxy, requests go out directly.
			handler.UseProxy = handler.Proxy != null;
			return new HttpClient(handler);
		}
	}
}
