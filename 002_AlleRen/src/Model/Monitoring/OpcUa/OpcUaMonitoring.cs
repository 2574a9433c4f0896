/*
 * Serves current values for monitored items keyed by integer serial, from two configuration sets:
 * plain OPC UA variables read on demand, and OPC UA events whose last evaluated state is cached.
 * The load methods parse files before taking any lock, then swap dictionaries under the write side
 * of _eventLifecycleLock plus _syncRoot. GetCurrentValue holds the read side for its whole lookup,
 * so a reload cannot interleave with it. Event subscriptions are created lazily, one per host and
 * credential key. Callbacks write into _eventValues only while their captured generation still
 * equals _eventGeneration, which every event reload and ClearClients increments.
 */
using AlleRen.Tools;
using WelriNor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AlleRen.Model.Monitoring.OpcUa
{
    public sealed class OpcUaMonitoring : IOpcUaMonitoring
    {
        #region Private singleton handling

        /// <summary>
        /// Guards both singleton creation and all shared dictionaries and the generation counter;
        /// it is always taken innermost, after the lifecycle lock and any per-host lock.
        /// </summary>
        private static readonly object _syncRoot = new();

        /// <summary>
        /// Volatile so the unlocked first check in Instance never observes a partially constructed
        /// object.
        /// </summary>
        private static volatile OpcUaMonitoring _instance;

        private static string LOG_CAT => "OpcUa";

        public static IOpcUaMonitoring Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new OpcUaMonitoring();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// The singleton path builds its own client factory from the CLog logger factory, while the
        /// internal constructor lets another factory be supplied.
        /// </summary>
        private OpcUaMonitoring() : this(new OpcUaClientFactory(CLog.GetLoggerFactory()))
        {
        }

        #endregion

        private readonly IOpcUaClientFactory _opcUaClientFactory;
        /// <summary>
        /// Holds the "host|credentialKey" keys whose event subscription succeeded in the current
        /// generation.
        /// </summary>
        private readonly HashSet<string> _eventSubscribedHosts;
        /// <summary>
        /// Maps an event serial to its last evaluated active state; a serial with no entry is
        /// reported as "False".
        /// </summary>
        private readonly Dictionary<int, bool> _eventValues;
        /// <summary>
        /// Readers are GetCurrentValue calls; writers are the two loaders and ClearClients.
        /// NoRecursion means nothing called under the read side may re-enter this lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _eventLifecycleLock = new(System.Threading.LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// One lock object per subscription key, so concurrent first requests for the same host
        /// subscribe only once while different hosts proceed in parallel.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _eventHostLocks = new();

        private Dictionary<int, OpcUaMonitoringConfiguration.OpcUaMonitoringConfigurationEntry> _configurations;
        private Dictionary<int, OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry> _eventConfigurations;
        private string _configurationFilePath;
        private int _eventGeneration;

        internal OpcUaMonitoring(IOpcUaClientFactory opcUaClientFactory)
        {
            _opcUaClientFactory = opcUaClientFactory;
            _configurations = new Dictionary<int, OpcUaMonitoringConfiguration.OpcUaMonitoringConfigurationEntry>();
            _eventConfigurations = new Dictionary<int, OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry>();
            _eventSubscribedHosts = new HashSet<string>();
            _eventValues = new Dictionary<int, bool>();
        }


        public void LoadConfigurationFile(string configFilePath)
        {
            configFilePath = ResolveConfigurationPath(configFilePath);
            // A missing file yields an empty set rather than an error; ToDictionary throws if two
            // entries share a serial.
            var configurations = File.Exists(configFilePath)
                ? OpcUaMonitoringConfiguration.ParseConfiguration(configFilePath).ToDictionary((e) => e.Serial)
                : new Dictionary<int, OpcUaMonitoringConfiguration.OpcUaMonitoringConfigurationEntry>();

            _eventLifecycleLock.EnterWriteLock();
            try
            {
                lock (_syncRoot)
                {
                    // Only the variable configuration and its path change here; event state and
                    // cached clients are left untouched.
                    _configurations = configurations;
                    _configurationFilePath = configFilePath;
                }
            }
            finally
            {
                _eventLifecycleLock.ExitWriteLock();
            }
        }

        public void LoadEventConfigurationFile(string configFilePath)
        {
            configFilePath = ResolveConfigurationPath(configFilePath);
            string baseFilePath;
            lock (_syncRoot)
            {
                // The path from the last LoadConfigurationFile is the base for event parsing, so
                // loading the main file first matters; otherwise the event file itself is used as
                // the base.
                baseFilePath = _configurationFilePath;
            }

            var configs = new Dictionary<int, OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry>();
            if (File.Exists(configFilePath))
            {
                if (string.IsNullOrWhiteSpace(baseFilePath) || !File.Exists(baseFilePath))
                    baseFilePath = configFilePath;

                configs = OpcUaMonitoringConfiguration.ParseEventConfiguration(configFilePath, baseFilePath).ToDictionary((e) => e.Serial);
            }

            _eventLifecycleLock.EnterWriteLock();
            try
            {
                lock (_syncRoot)
                {
                    // Incrementing the generation makes callbacks from subscriptions created
                    // before this point ignored by HandleOpcEvent.
                    _eventGeneration++;
                    _eventConfigurations = configs;
                    _eventValues.Clear();
                    _eventSubscribedHosts.Clear();
                    _eventHostLocks.Clear();
                }

                // The client factory (and through it every event callback closure) is
                // shared across reloads of both configuration files. Retire the old
                // sessions while the lifecycle gate is exclusively held so no stale
                // subscription survives the configuration switch.
                _opcUaClientFactory.ClearClients();
            }
            finally
            {
                _eventLifecycleLock.ExitWriteLock();
            }
        }

        public ICollection<OpcUaMonitoringConfiguration.OpcUaMonitoringConfigurationEntry> GetConfigurationsForHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return new List<OpcUaMonitoringConfiguration.OpcUaMonitoringConfigurationEntry>();

            lock (_syncRoot)
            {
                var result = new List<OpcUaMonitoringConfiguration.OpcUaMonitoringConfigurationEntry>();
                // Prefix match with the default culture-sensitive StartsWith, so "plc1" also
                // matches "plc10"; the caller receives a copy, not the live dictionary.
                result.AddRange(_configurations.Values.Where((v) => v.OpcUaHost.StartsWith(host)));
                return result;
            }
        }

        public ICollection<OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry> GetEventConfigurationsForHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return new List<OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry>();

            lock (_syncRoot)
            {
                var result = new List<OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry>();
                result.AddRange(_eventConfigurations.Values.Where((v) => v.OpcUaHost.StartsWith(host)));
                return result;
            }
        }

        /// <summary>
        /// Performs the same reset as an event reload, but keeps both configuration sets, so the
        /// next event read resubscribes from scratch.
        /// </summary>
        public void ClearClients()
        {
            _eventLifecycleLock.EnterWriteLock();
            try
            {
                lock (_syncRoot)
                {
                    _eventGeneration++;
                    _eventSubscribedHosts.Clear();
                    _eventValues.Clear();
                    _eventHostLocks.Clear();
                }

                _opcUaClientFactory.ClearClients();
            }
            finally
            {
                _eventLifecycleLock.ExitWriteLock();
            }
        }

        // A bare file name resolves against the application folder.
        // Rooted absolute paths are preserved.
        private static string ResolveConfigurationPath(string configFilePath)
        {
            // Null or blank input is returned unchanged; File.Exists then reports false, and the
            // loaders fall back to an empty configuration.
            if (string.IsNullOrWhiteSpace(configFilePath) || Path.IsPathRooted(configFilePath))
                return configFilePath;

            return Path.Combine(AppContext.BaseDirectory, configFilePath);
        }

        public OpcUaCurrentValue GetCurrentValue(int serial)
        {
            // Keep the configuration read and client lookup in one gate entry. Otherwise
            // Program could retain a deleted OPC UA variable while reload publishes the
            // replacement configuration, recreating a stale OPC UA session.
            _eventLifecycleLock.EnterReadLock();
            try
            {
                // A serial present in both sets is served as a polled variable; the event entry is
                // never consulted.
                if (_configurations.TryGetValue(serial, out var config))
                {
                    var opcUaClientPrefix = "opc.tcp://";
                    var split = config.OpcUaHost.Split("://");
                    var opcUaClientSuffix = split[^1];
                    var opcUaClientConnectionstring = opcUaClientPrefix + opcUaClientSuffix;
                    var opcUaClientUri = new UriBuilder(opcUaClientConnectionstring).Uri;
                    var client = _opcUaClientFactory.GetCreateClient(opcUaClientUri, config.OpcCredentials);

                    // Blocks synchronously on the asynchronous read while the read lock is held,
                    // so a reload waits for this read to finish.
                    var readValue = client.ReadValue(config.OpcUaNodeId).GetAwaiter().GetResult();
                    if (readValue != null)
                    {
                        return new OpcUaCurrentValue
                        {
                            Type = config.Type,
                            Value = readValue
                        };
                    }

                    return null;
                }

                if (_eventConfigurations.TryGetValue(serial, out var eventConfig))
                {
                    // A failed subscription yields null rather than "False", so callers can tell
                    // an unknown state from an inactive one.
                    if (!EnsureEventSubscription(eventConfig))
                        return null;

                    lock (_syncRoot)
                    {
                        // Until a matching event arrives, the item reads as "False".
                        var active = _eventValues.TryGetValue(serial, out var value) && value;
                        return new OpcUaCurrentValue
                        {
                            Type = eventConfig.Type,
                            Value = active ? "True" : "False"
                        };
                    }
                }

                return null;
            }
            finally
            {
                _eventLifecycleLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Uses only _syncRoot, not the lifecycle lock, so the host returned may belong to a
        /// configuration that is being replaced.
        /// </summary>
        public string GetHostForSerial(int serial)
        {
            lock (_syncRoot)
            {
                if (_configurations.TryGetValue(serial, out var config))
                    return config.OpcUaHost;

                if (_eventConfigurations.TryGetValue(serial, out var eventConfig))
                    return eventConfig.OpcUaHost;

                return null;
            }
        }

        private bool EnsureEventSubscription(OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry entry)
        {
            // Entries that share a host but use different credential keys get separate
            // subscriptions.
            var subscriptionKey = entry.OpcUaHost + "|" + (entry.OpcCredentials?.Key ?? string.Empty);
            var hostLock = _eventHostLocks.GetOrAdd(subscriptionKey, (_) => new object());
            lock (hostLock)
            {
                List<OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry> entries;
                int generation;
                lock (_syncRoot)
                {
                    // The per-host lock ensures only one thread reaches the subscribe step for a
                    // key; later callers return here once it is recorded.
                    if (_eventSubscribedHosts.Contains(subscriptionKey))
                        return true;

                    // Because the caller holds the read lock, no reset can change the generation
                    // during this method. The entries list is a snapshot with exact host and
                    // credential matching, unlike the prefix matching in the public getters.
                    generation = _eventGeneration;
                    entries = _eventConfigurations.Values
                        .Where((v) => v.OpcUaHost == entry.OpcUaHost
                            && (v.OpcCredentials?.Key ?? string.Empty) == (entry.OpcCredentials?.Key ?? string.Empty))
                        .ToList();
                }

                try
                {
                    var opcUaClientPrefix = "opc.tcp://";
                    var split = entry.OpcUaHost.Split("://");
                    var opcUaClientSuffix = split[^1];
                    var opcUaClientConnectionstring = opcUaClientPrefix + opcUaClientSuffix;
                    var opcUaClientUri = new UriBuilder(opcUaClientConnectionstring).Uri;
                    var client = _opcUaClientFactory.GetCreateClient(opcUaClientUri, entry.OpcCredentials);

                    // Each distinct match field is subscribed once, even if several entries filter
                    // on it.
                    var fields = entries.Select((e) => e.MatchField).Distinct().ToArray();
                    // The callback captures this snapshot and generation, so later configuration
                    // changes never alter what an existing subscription updates.
                    client.SubscribeEvents(fields, (eventFields) => HandleOpcEvent(entries, eventFields, generation)).GetAwaiter().GetResult();

                    lock (_syncRoot)
                    {
                        _eventSubscribedHosts.Add(subscriptionKey);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // The failure is logged and nothing is recorded, so the next GetCurrentValue
                    // for any entry on this host retries the subscription.
                    CLog.Instance.Write("Subscribing OPC UA events on <" + entry.OpcUaHost + "> failed: " + ex.Message, LOG_CAT);
                    lock (_syncRoot)
                    {
                        _eventSubscribedHosts.Remove(subscriptionKey);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs on the client's event callback and updates every snapshot entry whose match field
        /// equals the event's value, unless the snapshot's generation is outdated.
        /// </summary>
        private void HandleOpcEvent(List<OpcUaMonitoringConfiguration.OpcUaEventConfigurationEntry> entries, IReadOnlyDictionary<string, string> fields, int generation)
        {
            lock (_syncRoot)
            {
                if (generation != _eventGeneration)
                    return;

                foreach (var entry in entries)
                {
                    // The comparison is ordinal and exact; an event without the entry's match
                    // field is skipped for that entry.
                    if (!fields.TryGetValue(entry.MatchField, out var matchValue) || !string.Equals(matchValue, entry.MatchValue, StringComparison.Ordinal))
                        continue;

                    // The ".Id" field variants are preferred, and the plain state fields are used
                    // only when those are absent.
                    var activeRaw = fields.GetValueOrDefault("ActiveState.Id") ?? fields.GetValueOrDefault("ActiveState");
                    var ackedRaw = fields.GetValueOrDefault("AckedState.Id") ?? fields.GetValueOrDefault("AckedState");
                    var active = OpcUaEventEvaluator.ParseStateValue(activeRaw);
                    var acked = OpcUaEventEvaluator.ParseStateValue(ackedRaw);
                    // When Evaluate returns null, the previously stored state is kept instead of
                    // being overwritten.
                    var current = OpcUaEventEvaluator.Evaluate(active, acked, entry.IgnoreAcked);
                    if (current != null)
                        _eventValues[entry.Serial] = current.Value;
                }
            }
        }
    }
}
