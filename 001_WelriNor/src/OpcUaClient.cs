/*
 * Wraps one OPC UA session to a single host so callers can read node values as strings and receive
 * server events as dictionaries of named fields. Every operation that touches the session (reads,
 * subscribing, recovery, disposal) holds _lifecycleGate, so only one of them runs at a time;
 * _eventSync guards the list of event subscriptions and the recovery and dispose flags. A failed
 * read or a bad keep-alive status closes the session, and a background loop then reconnects and
 * recreates each tracked event subscription. Disposal cancels the lifetime token, waits for any
 * running recovery, and then closes the session under the gate.
 */
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Client.ComplexTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace WelriNor
{
	public class OpcUaClient : IOpcUaClient, IAsyncDisposable
	{
		/// <summary>
		/// One caller's event request. A null Subscription marks it for recreation by recovery.
		/// SelectClauseKeys[i] names the i-th field of each notification and is empty whenever the
		/// subscription is not live.
		/// </summary>
		private sealed class EventSubscription
		{
			public required string[] RequestedFields { get; init; }
			public required Action<IReadOnlyDictionary<string, string>> Callback { get; init; }
			public Subscription Subscription { get; set; }
			public string[] SelectClauseKeys { get; set; } = Array.Empty<string>();
		}

		/// <summary>
		/// Bounds endpoint discovery only; the connect timeout below also bounds discovery, because
		/// discovery runs under the same token.
		/// </summary>
		private const int DiscoverTimeoutMilliseconds = 5000; // 5 sec
		private const int ConnectTimeoutMilliseconds = 10000; // 10 sec

		private class TelemetryContext(ILoggerFactory loggerFactory) : TelemetryContextBase(loggerFactory)
		{
		}

		private readonly ILogger _logger;
		private readonly string _host;
		private readonly IOpcUaClientSecureCredentials _credentials;
		private readonly TelemetryContext _telemetryContext;

		/// <summary>
		/// Reset by CloseSessionCore, so every new session loads its types again.
		/// </summary>
		private bool _complexTypesLoaded;
		private readonly CancellationTokenSource _lifetimeCts = new();
		private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
		/// <summary>
		/// Guards _eventSubscriptions, _disposed, _recovering, _recoveryTask and _disposeTask.
		/// </summary>
		private readonly object _eventSync = new();
		private readonly List<EventSubscription> _eventSubscriptions = new();
		private int _recovering;
		/// <summary>
		/// Set to 1 by a bad keep-alive, consumed by the next recovery pass, and cleared whenever
		/// the session is closed.
		/// </summary>
		private int _sessionNeedsReset;
		private bool _disposed;
		private Task _recoveryTask;
		private Task _disposeTask;
		private ISession _session;
		private bool _isConnected;
		private Exception _lastConnectError;

		public OpcUaClient(ILoggerFactory loggerFactory, Uri host)
			: this(loggerFactory, host, null)
		{
		}

		public OpcUaClient(ILoggerFactory loggerFactory, Uri host, IOpcUaClientSecureCredentials credentials)
		{
			_telemetryContext = new TelemetryContext(loggerFactory);
			_logger = loggerFactory.CreateLogger<OpcUaClient>();
			_host = host.ToString();
			_credentials = credentials;
		}

		/// <summary>
		/// Idempotent: the first call marks the client disposed, cancels the lifetime token and
		/// starts the core teardown, and later calls await the same task.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			Task disposeTask;

			lock (_eventSync)
			{
				if (_disposeTask != null)
				{
					disposeTask = _disposeTask;
				}
				else
				{
					_disposed = true;

					try
					{
						_lifetimeCts.Cancel();
					}
					catch (Exception exception)
					{
						_logger.LogDebug("Lifetime cancellation for <{host}> failed: {ex}", _host, exception);
					}

					// _recoveryTask is read under the same lock that TriggerSessionRecovery uses.
					// With _disposed now true, no new recovery can start, so the core only has to
					// wait for this one.
					disposeTask = _disposeTask = DisposeCoreAsync(_recoveryTask);
				}
			}

			await disposeTask;
			GC.SuppressFinalize(this);
		}

		private async Task DisposeCoreAsync(Task recovery)
		{
			if (recovery != null)
			{
				try
				{
					await recovery;
				}
				catch (Exception exception)
				{
					_logger.LogDebug("Waiting for OPC UA recovery on <{host}> failed: {ex}", _host, exception);
				}
			}

			// Uses no token because the lifetime token is already cancelled, and waiting on it
			// would throw instead of taking the gate.
			await _lifecycleGate.WaitAsync(CancellationToken.None);

			try
			{
				await CloseSessionCore();
			}
			catch (Exception exception)
			{
				_logger.LogWarning("Closing OPC UA client on <{host}> failed: {ex}", _host, exception);
			}
			finally
			{
				lock (_eventSync)
				{
					_eventSubscriptions.Clear();
				}

				_lifecycleGate.Release();
			}
		}

		/// <summary>
		/// Links the caller's token with the lifetime token, so disposal also aborts a read that is
		/// waiting for the gate. Returns null for any failure except cancellation.
		/// </summary>
		public async Task<string> ReadValue(string nodeId, CancellationToken? cancellationToken = null)
		{
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? CancellationToken.None, _lifetimeCts.Token);

			await _lifecycleGate.WaitAsync(linked.Token);

			try
			{
				// Checked only after the gate is held, because disposal sets the flag under
				// _eventSync rather than the gate.
				ObjectDisposedException.ThrowIf(_disposed, this);
				return await ReadValueCore(nodeId, linked.Token);
			}
			finally
			{
				_lifecycleGate.Release();
			}
		}

		private async Task<string> ReadValueCore(string nodeId, CancellationToken cancellationToken)
		{
			try
			{
				// EnsureConnected reports failure by returning false, so this path logs and
				// returns null instead of throwing.
				if (!await EnsureConnected(cancellationToken) || _session == null)
				{
					_logger.LogWarning("Connecting to <{host}> failed", _host);
					return null;
				}

				var read = NodeId.Parse(nodeId);

				if (read != null)
				{
					var dataValue = await _session.ReadValueAsync(read, cancellationToken);

					if (dataValue != null)
					{
						var value = dataValue.ToString();

						_logger.LogDebug("Reading node id <{nodeId}> successful. Value <{value}>", nodeId, value);
						return value;
					}
					else
					{
						_logger.LogWarning("Reading node id <{nodeId}> failed", nodeId);
						// Lands in the general catch below, which closes the session and returns
						// null.
						throw new Exception("ReadFailed");
					}
				}
				else
				{
					_logger.LogWarning("Parsing node id <{nodeId}> failed", nodeId);
					return null;
				}
				
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Treats any read failure as a broken session. Closing it also detaches every
				// event subscription, so recovery is started when there are any to recreate.
				await CloseSessionCore();

				lock (_eventSync)
				{
					if (_eventSubscriptions.Count > 0)
					{
						TriggerSessionRecovery();
					}
				}

				_logger.LogWarning("Reading from <{host}> / <{node}> failed:\r\n{ex}", _host, nodeId, ex);
				return null;
			}
		}

		public async Task SubscribeEvents(
			IReadOnlyCollection<string> selectFields,
			Action<IReadOnlyDictionary<string, string>> onEvent,
			CancellationToken? cancellationToken = null)
		{
			ArgumentNullException.ThrowIfNull(selectFields);
			ArgumentNullException.ThrowIfNull(onEvent);

			// With no caller token, the lifetime token is used, so disposal still cancels the wait
			// for the gate and the setup.
			var ct = cancellationToken ?? _lifetimeCts.Token;
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
			ct = linked.Token;

			await _lifecycleGate.WaitAsync(ct);

			var eventSubscription = new EventSubscription()
			{
				RequestedFields = selectFields.ToArray(),
				Callback = onEvent
			};

			try
			{
				ObjectDisposedException.ThrowIf(_disposed, this);

				// Unlike ReadValue, a connect failure here throws and carries the last connect
				// error as the inner exception.
				if (!await EnsureConnected(ct) || _session == null)
				{
					_logger.LogWarning("Connecting to <{host}> failed, event subscription not created: {ex}", _host, _lastConnectError);
					throw new InvalidOperationException("ConnectFailed", _lastConnectError);
				}

				// Failures are only logged inside this method, so the subscription is still
				// created without loaded complex types.
				await EnsureComplexTypesLoadedAsync(_session, ct);

				lock (_eventSync)
				{
					_eventSubscriptions.Add(eventSubscription);
				}

				await CreateEventSubscriptionAsync(eventSubscription, ct);
			}
			catch
			{
				// Any failure drops the entry. If the session is gone (for example, closed by the
				// cleanup in CreateEventSubscriptionAsync), recovery is started for the entries
				// that remain.
				lock (_eventSync)
				{
					_eventSubscriptions.Remove(eventSubscription);
					if (_session == null && _eventSubscriptions.Count > 0)
					{
						TriggerSessionRecovery();
					}
				}

				throw;
			}
			finally
			{
				_lifecycleGate.Release();
			}
		}

		/// <summary>
		/// Registers a local subscription on the session, creates it on the server, and adds one
		/// monitored item on the Server object with an event filter. It applies the changes and
		/// then asks for a condition refresh. On failure it undoes as much as it can, closing the
		/// whole session when server state can't be cleaned.
		/// </summary>
		private async Task CreateEventSubscriptionAsync(
			EventSubscription eventSubscription,
			CancellationToken cancellationToken)
		{
			var session = _session
				?? throw new InvalidOperationException("NoSession");
			var subscription = new Subscription(
				session.DefaultSubscription,
				false)
			{
				PublishingInterval = 1000,
				PublishingEnabled = true,
				DisplayName = "AlleRenEventSubscription",
				Priority = byte.MaxValue
			};

			eventSubscription.Subscription = subscription;

			var attachedToSession = false;

			try
			{
				// A false return throws before attachedToSession is set, so the cleanup below does
				// not close the session for it.
				if (!session.AddSubscription(subscription))
				{
					throw new InvalidOperationException(
						"Registering the OPC UA subscription with the session failed.");
				}

				// Cancellation here also leaves attachedToSession false; the locally added
				// subscription is then removed only through DeleteSubscriptionAsync.
				cancellationToken.ThrowIfCancellationRequested();
				attachedToSession = true;
				await CreateServerSubscriptionAsync(subscription, cancellationToken);

				// Queues up to 100 events per publish and drops the oldest ones when the queue
				// overflows.
				var eventItem = new MonitoredItem(subscription.DefaultItem, false, false)
				{
					DisplayName = "ServerEvents",
					StartNodeId = ObjectIds.Server,
					AttributeId = Attributes.EventNotifier,
					MonitoringMode = MonitoringMode.Reporting,
					QueueSize = 100,
					DiscardOldest = true
				};

				var filter = new EventFilter();
				var keys = new List<string>();

				// The standard fields always take indices 0 to 9. Requested fields follow,
				// skipping any key that is already present. For example, ["Severity","Tag","Tag"]
				// adds only one clause, "Tag" at index 10, if it parses.
				foreach (var (key, path) in _standardEventFields)
				{
					AddSelectClause(filter, keys, key, path
						.Select(name => new QualifiedName(name))
						.ToArray());
				}

				foreach (var field in eventSubscription.RequestedFields)
				{
					if (keys.Contains(field))
					{
						continue;
					}

					// An unparsable field gets neither a clause nor a key, so keys stay aligned
					// with the select clauses.
					var parsedField = OpcUaEventFieldDecoder.ParseFieldName(field);

					if (parsedField is null)
					{
						_logger.LogWarning(
							"Parsing event field <{field}> failed",
							field);
						continue;
					}

					AddSelectClause(filter, keys, field, [parsedField]);
				}

				eventItem.Filter = filter;
				eventItem.Notification += (item, e) => OnEventNotification(eventSubscription, e);

				subscription.AddItem(eventItem);
				// Keys are published only after the item is built; until then, OnEventNotification
				// ignores notifications because the array is empty.
				eventSubscription.SelectClauseKeys = keys.ToArray();

				await ApplySubscriptionAsync(subscription, cancellationToken);

				try
				{
					// Asks the server to report the current state of existing conditions through
					// this subscription. Failures are only logged, except cancellation of this
					// call's token, which propagates.
					await session.CallAsync(
						ObjectTypeIds.ConditionType,
						MethodIds.ConditionType_ConditionRefresh,
						cancellationToken,
						subscription.Id);
				}
				catch (Exception exception) when (
					exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
				{
					_logger.LogDebug(
						"Condition refresh on <{host}> failed: {ex}",
						_host,
						exception);
				}
			}
			catch (Exception exception)
			{
				// The outcomes are: no server id and not attached means local disposal only; no
				// server id but attached means the session is closed; a server id that was deleted
				// means local disposal only; a server id that could not be deleted means the
				// session is closed.
				eventSubscription.SelectClauseKeys = Array.Empty<string>();

				// A locally tracked subscription without a server id means CreateAsync may have
				// succeeded on the server side before the locally added monitored item or APPLY
				// failed. Closing the broken session is the only reliable cleanup in that case.
				var serverSideCreationStarted = subscription.Id != 0;
				var deleted = await DeleteSubscriptionAsync(subscription);
				if ((!serverSideCreationStarted && attachedToSession) || (serverSideCreationStarted && !deleted))
				{
					await CloseSessionCore();
				}

				// In recovery the entry stays in the list with a null Subscription, so a later
				// pass retries it.
				eventSubscription.Subscription = null;
				// Rethrows the original exception with its stack trace intact.
				ExceptionDispatchInfo.Capture(exception).Throw();
			}
		}

		/// <summary>
		/// Internal virtual, so a derived type can replace the server calls for the create, apply,
		/// delete and connect steps.
		/// </summary>
		internal virtual Task CreateServerSubscriptionAsync(
			Subscription subscription,
			CancellationToken cancellationToken)
		{
			return subscription.CreateAsync(cancellationToken);
		}

		internal virtual Task ApplySubscriptionAsync(
			Subscription subscription,
			CancellationToken cancellationToken)
		{
			return subscription.ApplyChangesAsync(cancellationToken);
		}

		/// <summary>
		/// Returns true when nothing of the subscription is left on the server (null, never
		/// created, or deleted). It returns false when a created subscription could not be deleted,
		/// which makes the caller close the session.
		/// </summary>
		internal virtual async Task<bool> DeleteSubscriptionAsync(Subscription subscription)
		{
			if (subscription is null)
			{
				return true;
			}

			var owner = subscription.Session;

			// Use a fresh bounded token so cleanup is independent of lifetime cancellation.
			using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));

			try
			{
				// A created subscription without an owning session cannot be deleted here;
				// the caller best-effort closes the broken session in that case.
				if (subscription.Created && owner is null)
				{
					return false;
				}

				if (owner is not null && subscription.Created)
				{
					await subscription.DeleteAsync(false, cleanup.Token);
				}

				return true;
			}
			catch (Exception exception)
			{
				_logger.LogDebug("Deleting OPC UA subscription on <{host}> failed: {ex}", _host, exception);
				return false;
			}
			finally
			{
				// Runs even after the early false return, so the subscription is always detached
				// from its session and disposed.
				try
				{
					if (owner is not null)
					{
						await owner.RemoveSubscriptionAsync(subscription, cleanup.Token);
					}
				}
				catch
				{
					// Session cleanup is best-effort.
				}

				try
				{
					subscription.Dispose();
				}
				catch
				{
					// Disposal is best-effort.
				}
			}
		}

		/// <summary>
		/// Order matters: the position of each entry is its index in every notification's field
		/// list.
		/// </summary>
		private static readonly (string key, string[] path)[] _standardEventFields =
		[
			("EventId", ["EventId"]),
			("Time",    ["Time"]),
			("SourceName", ["SourceName"]),
			("ConditionName", ["ConditionName"]),
			("Message", ["Message"]),
			("Severity", ["Severity"]),
			("ActiveState", ["ActiveState"]),
			("ActiveState.Id", ["ActiveState", "Id"]),
			("AckedState", ["AckedState"]),
			("AckedState.Id", ["AckedState", "Id"])
		];

		/// <summary>
		/// Adds a clause and its key together, so clause i and keys[i] always describe the same
		/// event field.
		/// </summary>
		private static void AddSelectClause(
			EventFilter filter,
			List<string> keys,
			string key,
			QualifiedName[] browsePath)
		{
			filter.SelectClauses.Add(new SimpleAttributeOperand
			{
				TypeDefinitionId = ObjectTypeIds.BaseEventType,
				BrowsePath = browsePath,
				AttributeId = Attributes.Value
			});
			keys.Add(key);
		}

		/// <summary>
		/// Maps fields to keys by position. Math.Min guards a length mismatch; for example, 12 keys
		/// and 10 fields fill only the first 10 keys. Any exception, including one thrown by the
		/// callback, is logged and not propagated to the caller that raised the notification.
		/// </summary>
		private void OnEventNotification(EventSubscription eventSubscription, MonitoredItemNotificationEventArgs eventArgs)
		{
			try
			{
				if (eventArgs.NotificationValue is not EventFieldList eventFields)
				{
					return;
				}

				var keys = eventSubscription.SelectClauseKeys;
				if (keys.Length == 0)
				{
					return;
				}

				var count = Math.Min(keys.Length, eventFields.EventFields.Count);
				var fields = new Dictionary<string, string>(count);

				for (var index = 0; index < count; index++)
				{
					fields[keys[index]] = OpcUaEventFieldDecoder.Decode(eventFields.EventFields[index].Value);
				}

				if (_logger.IsEnabled(LogLevel.Debug))
				{
					_logger.LogDebug(
						"Event notification from <{host}>: {fields}",
						_host,
						string.Join(", ", fields.Select(field => field.Key + "=<" + (field.Value ?? "null") + ">")));
				}

				eventSubscription.Callback(fields);
			}
			catch (Exception exception)
			{
				_logger.LogWarning("Processing event from <{host}> failed: {ex}", _host, exception);
			}
		}

		/// <summary>
		/// Loads once per session. A failure leaves the flag false, so the next subscribe or
		/// connect tries again.
		/// </summary>
		internal virtual async Task EnsureComplexTypesLoadedAsync(ISession session,
			CancellationToken cancellationToken)
		{
			if (_complexTypesLoaded)
			{
				return;
			}

			try
			{
				var complexTypes = new ComplexTypeSystem(session);
				await complexTypes.LoadAsync(false, false, cancellationToken);
				_complexTypesLoaded = true;
				_logger.LogDebug("Loading complex types for <{host}> successful", _host);
			}
			catch (Exception exception)
			{
				_logger.LogDebug("Loading complex types for <{host}> failed: {ex}", _host, exception);
			}
		}

		/// <summary>
		/// Ignores good statuses, notifications from a session that is no longer current, and
		/// anything after disposal.
		/// </summary>
		private void OnSessionKeepAlive(ISession session, KeepAliveEventArgs eventArgs)
		{
			try
			{
				if (_disposed || session != _session || !ServiceResult.IsBad(eventArgs.Status))
				{
					return;
				}

				// Set before recovery starts, so the recovery pass closes the broken session
				// instead of reusing it.
				Interlocked.Exchange(ref _sessionNeedsReset, 1);
				TriggerSessionRecovery();
			}
			catch (Exception exception)
			{
				_logger.LogDebug("Keep alive handling for <{host}> failed: {ex}", _host, exception);
			}
		}

		/// <summary>
		/// Starts at most one recovery loop; the flag and the task are set together under the lock
		/// that disposal reads.
		/// </summary>
		private void TriggerSessionRecovery()
		{
			lock (_eventSync)
			{
				if (_disposed || _recovering != 0)
				{
					return;
				}

				_recovering = 1;
				_recoveryTask = Task.Run(RecoveryLoopAsync);
			}
		}

		/// <summary>
		/// Retries every 30 seconds until a pass succeeds or the client is disposed. Cancellation
		/// ends the loop without logging.
		/// </summary>
		private async Task RecoveryLoopAsync()
		{
			try
			{
				while (!_lifetimeCts.IsCancellationRequested)
				{
					try
					{
						await RecoverSessionAsync(_lifetimeCts.Token);
						return;
					}
					catch (OperationCanceledException)
					{
						return;
					}
					catch (Exception exception)
					{
						_logger.LogDebug("Recovering session with <{host}> failed: {ex}", _host, exception);

						try
						{
							await Task.Delay(TimeSpan.FromSeconds(30), _lifetimeCts.Token);
						}
						catch (OperationCanceledException)
						{
							return;
						}
					}
				}
			}
			finally
			{
				lock (_eventSync)
				{
					_recovering = 0;
				}

				// A keep-alive failure can request recovery during the gap between a failed
				// pass and this reset. Volatile.Read pairs with the Interlocked store in
				// OnSessionKeepAlive.
				if (!_disposed && Volatile.Read(in _sessionNeedsReset) != 0)
				{
					TriggerSessionRecovery();
				}
			}
		}

		/// <summary>
		/// Holds the gate for a whole pass, so recovery never overlaps a read, a subscribe or
		/// disposal.
		/// </summary>
		private async Task RecoverSessionAsync(CancellationToken cancellationToken)
		{
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCts.Token);
			cancellationToken = linked.Token;
			await _lifecycleGate.WaitAsync(cancellationToken);

			try
			{
				await RecoverSessionCoreAsync(cancellationToken);
			}
			finally
			{
				_lifecycleGate.Release();
			}
		}

		/// <summary>
		/// Closes the session only if a keep-alive marked it bad, then reconnects and recreates
		/// every entry whose Subscription is null. It rethrows the first failure, so the loop
		/// schedules another pass.
		/// </summary>
		private async Task RecoverSessionCoreAsync(CancellationToken cancellationToken)
		{
			_logger.LogDebug("Recovering session with <{host}>", _host);

			if (Interlocked.Exchange(ref _sessionNeedsReset, 0) != 0)
			{
				await CloseSessionCore();
			}

			if (!await EnsureConnected(cancellationToken) || _session == null)
			{
				throw new InvalidOperationException("ConnectFailed", _lastConnectError);
			}

			EventSubscription[] subscriptions;

			lock (_eventSync)
			{
				subscriptions = _eventSubscriptions.ToArray();
			}

			Exception firstFailure = null;

			foreach (var subscription in subscriptions)
			{
				if (subscription.Subscription != null)
				{
					continue;
				}

				try
				{
					await CreateEventSubscriptionAsync(subscription, cancellationToken);
				}
				catch (Exception exception)
				{
					_logger.LogWarning("Recreating event subscription on <{host}> failed: {ex}", _host, exception);
					firstFailure ??= exception;

					// A failed creation can close the session; the remaining entries would then
					// fail too, so the pass stops.
					if (_session == null || !_isConnected)
					{
						break;
					}
				}
			}

			if (firstFailure != null)
			{
				throw firstFailure;
			}
		}

		/// <summary>
		/// Every caller in this class holds _lifecycleGate. The shared state is cleared first, and
		/// all tracked subscriptions are detached: a null Subscription lets recovery recreate them,
		/// and empty keys make late notifications be dropped.
		/// </summary>
		private async Task CloseSessionCore()
		{
			Interlocked.Exchange(ref _sessionNeedsReset, 0);
			var oldSession = _session;
			_session = null;
			_isConnected = false;
			_complexTypesLoaded = false;

			EventSubscription[] trackedSubscriptions;
			lock (_eventSync)
			{
				trackedSubscriptions = _eventSubscriptions.ToArray();
			}

			var localSubscriptions = trackedSubscriptions
				.Select(item => item.Subscription)
				.Where(item => item != null)
				.ToArray();

			foreach (var subscription in trackedSubscriptions)
			{
				subscription.Subscription = null;
				subscription.SelectClauseKeys = Array.Empty<string>();
			}

			// With no session, there is only local cleanup to do.
			if (oldSession == null)
			{
				DisposeLocalSubscriptions(localSubscriptions);
				return;
			}

			try
			{
				oldSession.KeepAlive -= OnSessionKeepAlive;
			}
			catch (Exception exception)
			{
				_logger.LogDebug("Unsubscribing keep alive handler for <{host}> failed: {ex}", _host, exception);
			}

			// Caps the close at 5 seconds so teardown can't hang on an unresponsive server.
			using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
			try
			{
				// The transport is broken at this point. Without this, the client's normal
				// Close path keeps PublishRequestCancelDelayOnCloseSession default behaviour
				// (>0 delay) and calls CancelPendingPublishRequestsAsync, which sends a Cancel
				// service call through the channel. On a wedged channel that Cancel hangs and
				// Publish request objects pile up unbounded over bad states instead of being
				// released promptly. Skip cancel and let close drop pending publish state:
				// DeleteSubscriptionsOnClose true applies only when the session keeps the
				// subscription, and the caller handles subscription deletion best-effort.
				oldSession.PublishRequestCancelDelayOnCloseSession = 0;
				oldSession.DeleteSubscriptionsOnClose = true;

				var closeStatus = await oldSession.CloseAsync(closeCts.Token);

				if (StatusCode.IsBad(closeStatus))
				{
					_logger.LogWarning(
						"Closing OPC UA session on <{host}> returned bad status {statusCode}",
						_host,
						closeStatus);
				}
			}
			catch (Exception exception)
			{
				_logger.LogWarning("Closing OPC UA session on <{host}> failed: {ex}", _host, exception);
			}
			finally
			{
				// Local subscriptions are disposed before the session, whether the close succeeded
				// or not.
				DisposeLocalSubscriptions(localSubscriptions);

				try
				{
					oldSession.Dispose();
				}
				catch (Exception exception)
				{
					_logger.LogDebug("Disposing OPC UA session on <{host}> failed: {ex}", _host, exception);
				}
			}
		}

		private void DisposeLocalSubscriptions(Subscription[] subscriptions)
		{
			foreach (var subscription in subscriptions)
			{
				try
				{
					subscription.Dispose();
				}
				catch (Exception exception)
				{
					_logger.LogDebug(
						"Disposing OPC UA subscription on <{host}> failed: {ex}",
						_host,
						exception);
				}
			}
		}

		/// <summary>
		/// Returns true at once while connected. Otherwise, discovery and session creation share
		/// one token bounded by ConnectTimeoutMilliseconds and the lifetime token. Every failure,
		/// cancellation included, returns false and is stored in _lastConnectError instead of being
		/// thrown.
		/// </summary>
		internal virtual async Task<bool> EnsureConnected(CancellationToken cancellationToken)
		{
			if (_isConnected) return true;

			try
			{
				using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCts.Token);
				connectCts.CancelAfter(ConnectTimeoutMilliseconds);
				var connectToken = connectCts.Token;

				var certificateValidator = new CertificateValidator(_telemetryContext)
				{
					AutoAcceptUntrustedCertificates = true
				};

				certificateValidator.CertificateValidation += new CertificateValidationEventHandler((sender, eventArgs) =>
				{
					eventArgs.AcceptAll = true;
				});

				var appConfiguration = new ApplicationConfiguration()
				{
					ApplicationName = "AlleRen",
					ApplicationType = ApplicationType.Client,
					ClientConfiguration = new ClientConfiguration() { DefaultSessionTimeout = 60000 },
					CertificateValidator = certificateValidator
				};

				var selectedEndpoint = await CoreClientUtils.SelectEndpointAsync(appConfiguration, _host, false,
						DiscoverTimeoutMilliseconds, _telemetryContext, connectToken);

				if (selectedEndpoint == null)
				{
					_lastConnectError = new InvalidOperationException("No endpoint found on <" + _host + ">");
					_logger.LogDebug("Connecting to <{host}> failed", _host);
					return false;
				}

				UserIdentity userIdentity = null;
				// Without credentials the session uses an anonymous identity; otherwise the
				// identity is built inside the credentials callback.
				if (_credentials == null)
				{
					userIdentity = new UserIdentity();
				}
				else
				{
					_credentials.UsingCredentials((credentials) =>
					{
						userIdentity = new UserIdentity(credentials.username, credentials.password.ToArray());
					});
				}

				var sessionFactory = new DefaultSessionFactory(_telemetryContext);
				var configuredEndpoint = new ConfiguredEndpoint(null, selectedEndpoint,
					EndpointConfiguration.Create(appConfiguration));

				var session = await sessionFactory.CreateAsync(appConfiguration, configuredEndpoint, false,
					"AlleRenSession", 60000, userIdentity, new List<string>() { "en", "de" }, connectToken);

				_session = session;

				if (_session == null)
				{
					_logger.LogDebug("Activate session on <{host}> failed", _host);
					return false;
				}

				// Hooked so that a bad keep-alive status starts recovery; CloseSessionCore unhooks
				// it.
				_session.KeepAlive += OnSessionKeepAlive;

				var hasEventSubscription = false;
				lock (_eventSync)
				{
					hasEventSubscription = _eventSubscriptions.Count > 0;
				}

				// Complex types are loaded only when event subscriptions exist; reads don't need
				// them.
				if (hasEventSubscription)
				{
					await EnsureComplexTypesLoadedAsync(_session, connectToken);
				}

				_logger.LogDebug("Activate session on <{host}> successful", _host);
				// Set last, so a failure anywhere above leaves the client marked as not connected.
				_isConnected = true;
				_lastConnectError = null;
				return true;
			}
			catch (Exception exception)
			{
				_lastConnectError = exception;
				_logger.LogDebug("Activate session on <{host}> failed:\r\n{ex}", _host, exception);
				return false;
			}
		}

	}
}
