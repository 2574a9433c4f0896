// Stand-in for the OPC Foundation UA .NET Standard client library (namespaces Opc.Ua.Client and Opc.Ua.Client.ComplexTypes):
// only the types and members that 001_WelriNor calls, written from those callers. Sessions talk to the in-process stand-in
// server of StandInServer.cs (endpoints listed in the JSON file named by OPCUA_STANDIN_SERVERS).
using Opc.Ua.StandIn;

namespace Opc.Ua.Client
{
	public class KeepAliveEventArgs : EventArgs
	{
		public KeepAliveEventArgs(ServiceResult status)
		{
			Status = status;
			CurrentTime = DateTime.UtcNow;
		}

		public ServiceResult Status { get; }
		public DateTime CurrentTime { get; }
	}

	public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

	public interface ISession : IDisposable
	{
		Subscription DefaultSubscription { get; }
		int PublishRequestCancelDelayOnCloseSession { get; set; }
		bool DeleteSubscriptionsOnClose { get; set; }

		event KeepAliveEventHandler KeepAlive;

		Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default);
		bool AddSubscription(Subscription subscription);
		Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken ct = default);
		Task<IList<object>> CallAsync(NodeId objectId, NodeId methodId, CancellationToken ct = default, params object[] args);
		Task<StatusCode> CloseAsync(CancellationToken ct = default);
	}

	/// <summary>A session with one stand-in server instance; keep-alive is checked every second.</summary>
	internal sealed class StandInSession : ISession
	{
		internal const int KeepAliveIntervalMilliseconds = 1000;

		private readonly StandInServer _server;
		private readonly int _instance;
		private readonly List<Subscription> _subscriptions = new();
		private readonly CancellationTokenSource _stop = new();
		private bool _closed;

		internal StandInSession(StandInServer server, int instance)
		{
			_server = server;
			_instance = instance;
			_ = KeepAliveLoopAsync();
		}

		public Subscription DefaultSubscription { get; } = new();
		public int PublishRequestCancelDelayOnCloseSession { get; set; } = 5000;
		public bool DeleteSubscriptionsOnClose { get; set; } = true;

		public event KeepAliveEventHandler KeepAlive;

		internal StandInServer Server => _server;

		/// <summary>Good while the server instance this session was opened on still runs.</summary>
		internal uint State
		{
			get
			{
				if (_closed)
					return StatusCodes.BadSessionClosed;
				StandInServers.Refresh();
				if (!_server.Running)
					return StatusCodes.BadServerNotConnected;
				return _server.Instance == _instance ? StatusCodes.Good : StatusCodes.BadSessionIdInvalid;
			}
		}

		internal void EnsureAlive()
		{
			var state = State;
			if (StatusCode.IsBad(state))
				throw new ServiceResultException(state);
		}

		private async Task KeepAliveLoopAsync()
		{
			try
			{
				while (true)
				{
					await Task.Delay(KeepAliveIntervalMilliseconds, _stop.Token);
					KeepAlive?.Invoke(this, new KeepAliveEventArgs(new ServiceResult(State)));
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		public Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			EnsureAlive();
			var value = _server.Read(nodeId);
			if (StatusCode.IsBad(value.StatusCode))
				throw new ServiceResultException(value.StatusCode.Code, "Reading <" + nodeId + "> failed: " + value.StatusCode);
			return Task.FromResult(value);
		}

		public bool AddSubscription(Subscription subscription)
		{
			lock (_subscriptions)
			{
				if (subscription.Session != null || _subscriptions.Contains(subscription))
					return false;
				_subscriptions.Add(subscription);
				subscription.Session = this;
				return true;
			}
		}

		public async Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken ct = default)
		{
			lock (_subscriptions)
			{
				if (!_subscriptions.Remove(subscription))
					return false;
			}

			if (subscription.Created)
				await subscription.DeleteAsync(true, ct);
			subscription.Session = null;
			return true;
		}

		public Task<IList<object>> CallAsync(NodeId objectId, NodeId methodId, CancellationToken ct = default, params object[] args)
		{
			ct.ThrowIfCancellationRequested();
			EnsureAlive();
			if (!methodId.Equals(MethodIds.ConditionType_ConditionRefresh) || !objectId.Equals(ObjectTypeIds.ConditionType))
				throw new ServiceResultException(StatusCodes.BadMethodInvalid, "Method <" + methodId + "> not found on <" + objectId + ">");
			if (args.Length != 1 || args[0] is not uint subscriptionId || !_server.ConditionRefresh(subscriptionId))
				throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid);
			return Task.FromResult<IList<object>>(new List<object>());
		}

		public async Task<StatusCode> CloseAsync(CancellationToken ct = default)
		{
			var state = State;
			Subscription[] subscriptions;
			lock (_subscriptions)
			{
				subscriptions = _subscriptions.ToArray();
				_subscriptions.Clear();
			}

			foreach (var subscription in subscriptions)
			{
				if (DeleteSubscriptionsOnClose && subscription.Created)
					await subscription.DeleteAsync(true, ct);
				subscription.Session = null;
			}

			_closed = true;
			_stop.Cancel();
			return state;
		}

		public void Dispose()
		{
			_closed = true;
			_stop.Cancel();
		}
	}

	public class MonitoredItemNotificationEventArgs : EventArgs
	{
		public MonitoredItemNotificationEventArgs(object notificationValue) => NotificationValue = notificationValue;

		public object NotificationValue { get; }
	}

	public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

	public class MonitoredItem
	{
		public MonitoredItem()
		{
		}

		public MonitoredItem(MonitoredItem template, bool copyEventHandlers, bool copyClientHandle)
		{
			if (template == null)
				return;
			DisplayName = template.DisplayName;
			StartNodeId = template.StartNodeId;
			AttributeId = template.AttributeId;
			MonitoringMode = template.MonitoringMode;
			QueueSize = template.QueueSize;
			DiscardOldest = template.DiscardOldest;
			Filter = template.Filter;
			if (copyEventHandlers)
				Notification = template.Notification;
		}

		public string DisplayName { get; set; }
		public NodeId StartNodeId { get; set; }
		public uint AttributeId { get; set; } = Attributes.Value;
		public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Reporting;
		public uint QueueSize { get; set; } = 1;
		public bool DiscardOldest { get; set; } = true;
		public MonitoringFilter Filter { get; set; }
		internal bool Created { get; set; }

		public event MonitoredItemNotificationEventHandler Notification;

		internal void Notify(object value) => Notification?.Invoke(this, new MonitoredItemNotificationEventArgs(value));
	}

	/// <summary>
	/// Once created on the server, publishes every PublishingInterval the server's events not yet sent to the
	/// event items on the Server object. ConditionRefresh sends all of them again.
	/// </summary>
	public class Subscription : IDisposable
	{
		private readonly List<MonitoredItem> _items = new();
		private CancellationTokenSource _publishing;
		private int _nextEvent;

		public Subscription()
		{
		}

		public Subscription(Subscription template, bool copyEventHandlers)
		{
			if (template == null)
				return;
			PublishingInterval = template.PublishingInterval;
			PublishingEnabled = template.PublishingEnabled;
			DisplayName = template.DisplayName;
			Priority = template.Priority;
		}

		public int PublishingInterval { get; set; } = 1000;
		public bool PublishingEnabled { get; set; } = true;
		public string DisplayName { get; set; } = "Subscription";
		public byte Priority { get; set; }
		public MonitoredItem DefaultItem { get; } = new();
		public uint Id { get; private set; }
		public bool Created { get; private set; }
		public ISession Session { get; internal set; }

		public void AddItem(MonitoredItem item)
		{
			lock (_items)
				_items.Add(item);
		}

		private StandInSession AliveSession()
		{
			var session = Session as StandInSession ?? throw new ServiceResultException(StatusCodes.BadSessionIdInvalid, "Subscription has no session");
			session.EnsureAlive();
			return session;
		}

		public Task CreateAsync(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			var session = AliveSession();
			if (!Created)
			{
				_nextEvent = session.Server.EventCount;
				Id = session.Server.CreateSubscription(this);
				Created = true;
				_publishing = new CancellationTokenSource();
				_ = PublishLoopAsync(session, _publishing.Token);
			}

			return ApplyChangesAsync(ct);
		}

		public Task ApplyChangesAsync(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			AliveSession();
			if (!Created)
				throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid, "Subscription not created");
			lock (_items)
			{
				// The Server object is the address space's only event notifier.
				foreach (var item in _items)
					item.Created = item.AttributeId == Attributes.EventNotifier && ObjectIds.Server.Equals(item.StartNodeId);
			}

			return Task.CompletedTask;
		}

		public Task DeleteAsync(bool silent, CancellationToken ct = default)
		{
			if (!Created)
				return Task.CompletedTask;
			StopPublishing();
			Created = false;
			try
			{
				AliveSession().Server.DeleteSubscription(Id);
			}
			catch (ServiceResultException) when (silent)
			{
			}

			return Task.CompletedTask;
		}

		/// <summary>Called by the server for ConditionRefresh: all events are sent again.</summary>
		internal void Refresh() => _nextEvent = 0;

		private async Task PublishLoopAsync(StandInSession session, CancellationToken stop)
		{
			try
			{
				while (true)
				{
					await Task.Delay(Math.Max(PublishingInterval, 10), stop);
					if (!PublishingEnabled || StatusCode.IsBad(session.State))
						continue;
					var events = session.Server.Events;
					for (; _nextEvent < events.Count && !stop.IsCancellationRequested; _nextEvent++)
						Publish(events[_nextEvent]);
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		private void Publish(IReadOnlyDictionary<string, object> serverEvent)
		{
			MonitoredItem[] items;
			lock (_items)
				items = _items.Where(i => i.Created && i.MonitoringMode == MonitoringMode.Reporting).ToArray();

			foreach (var item in items)
			{
				if (item.Filter is not EventFilter filter)
					continue;
				var fields = new EventFieldList();
				foreach (var clause in filter.SelectClauses)
				{
					var key = string.Join(".", (clause.BrowsePath ?? []).Select(name => name.ToString()));
					fields.EventFields.Add(new Variant(serverEvent.GetValueOrDefault(key)));
				}

				item.Notify(fields);
			}
		}

		private void StopPublishing()
		{
			_publishing?.Cancel();
			_publishing = null;
		}

		public void Dispose() => StopPublishing();
	}

	public static class CoreClientUtils
	{
		/// <summary>Asks the stand-in server at discoveryUrl for its endpoint (security mode None only).</summary>
		public static Task<EndpointDescription> SelectEndpointAsync(ApplicationConfiguration configuration, string discoveryUrl,
			bool useSecurity, int operationTimeout, TelemetryContextBase telemetry, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			var server = StandInServers.Connect(discoveryUrl);
			if (useSecurity)
				return Task.FromResult<EndpointDescription>(null);
			return Task.FromResult(new EndpointDescription
			{
				EndpointUrl = server.Url,
				SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None"
			});
		}
	}

	public class DefaultSessionFactory
	{
		public DefaultSessionFactory(TelemetryContextBase telemetry)
		{
		}

		public Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
			string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string> preferredLocales, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			var server = StandInServers.Connect(endpoint.Description.EndpointUrl);
			var user = identity as UserIdentity ?? new UserIdentity();
			var instance = server.Activate(user.IsAnonymous ? null : user.DisplayName, user.Password);
			return Task.FromResult<ISession>(new StandInSession(server, instance));
		}
	}
}

namespace Opc.Ua.Client.ComplexTypes
{
	/// <summary>The stand-in server defines no custom data types, so loading finds nothing to add.</summary>
	public class ComplexTypeSystem
	{
		private readonly ISession _session;

		public ComplexTypeSystem(ISession session) => _session = session;

		public Task<bool> LoadAsync(bool onlyEnumTypes, bool throwOnError, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			var state = (_session as StandInSession)?.State ?? StatusCodes.BadSessionIdInvalid;
			if (StatusCode.IsBad(state) && throwOnError)
				throw new ServiceResultException(state);
			return Task.FromResult(!StatusCode.IsBad(state));
		}
	}
}
