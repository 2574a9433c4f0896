/*
 * Connects the device to a remote web service and keeps that link alive on five worker threads
 * started from ControlLoop. One thread checks the connection and reloads the monitoring
 * configuration. Two threads drain the collector and RF update queues into batched uploads. One
 * thread polls the server for commands and the last one executes them. Two ManualResetEventSlim
 * flags hold the connected and enabled states, and they decide whether updates are queued and
 * whether commands are fetched. Every command answer goes through ResponseCommand using the
 * current web service implementation, which switches between an unencrypted one and an AES128 one
 * after a key exchange or any CryptographicException.
 */
using CliWrap;
using AlleRen.Controller.Base;
using AlleRen.Model;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.WebService;
using static AlleRen.Model.WebService.RequestCommand;
using static AlleRen.Model.WebService.WebServiceCommand;
using AlleRen.Model.WebServiceImpl;
using AlleRen.Tools;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using wDevicePortable;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.RfInit;
using wDevicePortable.PlattformImplementations.OSImpl;
using wDevicePortable.Wireless.DriverSimple;
using static AlleRen.Controller.MonitoringController;

namespace AlleRen.Controller
{
    /// <summary>
    /// Each instance owns its queues, flags and pairing state. The fetch interval, the config load
    /// times and the request timestamps are static fields, so every instance shares them.
    /// </summary>
    public class WebServiceController:BaseController
    {
        public event EventHandler<bool>? IsConnectedChanged;
        public event EventHandler<bool>? IsEnabledChanged;
        public event EventHandler<bool>? IsConfigurationChanged;
        /// <summary>
        /// Set once a connect attempt has synced time and loaded the config, and cleared by any
        /// failed call. Updates are queued only while both this flag and IsEnabled are set.
        /// </summary>
        public ManualResetEventSlim IsConnected { get; }
        /// <summary>
        /// Follows the server's Disabled flag from each command fetch, and is also cleared when a
        /// fetch returns null.
        /// </summary>
        public ManualResetEventSlim IsEnabled { get; }

        /// <summary>
        /// Period of the connection check loop, which is also how often the config reload deadline
        /// is compared.
        /// </summary>
        private static readonly TimeSpan _intervalCheckConnection = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Period of the command fetch loop. It starts at five seconds and is replaced by any
        /// positive CmdInterval the server returns, so a value of 30 makes it 30 seconds.
        /// </summary>
        private static TimeSpan _intervalFetchCommands = TimeSpan.FromSeconds(5);

        private static DateTime _lastLoadConfigTime;
        /// <summary>
        /// Starts at DateTime.MinValue, so the deadline has already passed on the first pass of the
        /// connection loop.
        /// </summary>
        private static DateTime _nextLoadConfigTime;
        private readonly MainController _main;
        /// <summary>
        /// Unbounded queues. SendDeviceDataUpdates and SendRFDeviceDataUpdates fill the first two,
        /// and the two sender loops drain them in batches.
        /// </summary>
        private readonly BlockingCollection<DeviceUpdateCollectorData> _updateQueue;
        private readonly BlockingCollection<DeviceUpdateRFData> _updateRFQueue;
        /// <summary>
        /// Filled by the fetch loop and consumed in order by ProcessCommandsLoop.
        /// </summary>
        private readonly BlockingCollection<RequestCommandEntry> _commandQueue;

        private readonly WebServiceHttpClient _webServiceHttpClient;

        /// <summary>
        /// Guards only the reference to the current implementation. Calls made on the returned
        /// instance run outside the lock.
        /// </summary>
        private readonly object _sync = new object();
        private BaseWebServiceImpl? _wsImpl;

        /// <summary>
        /// The single pairing request waiting for ConfirmPairingCommand. When a request with a
        /// different id arrives, the old one is answered with Error and then replaced.
        /// </summary>
        private RequestCommandEntry? _pairingCommand;

        /// <summary>
        /// Highest command id received so far, sent with each fetch. It is reset to 0 when the
        /// service address changes.
        /// </summary>
        private uint _maxFetchtedCommandId;
        /// <summary>
        /// When true, the next fetch asks for gateway assignments. It is set on each new connection
        /// and cleared after a fetch that succeeded while it was set.
        /// </summary>
        private bool _requestGatewayAssignment;
        /// <summary>
        /// Reported by the GetDeviceIp command; port 80 is sent while this is unset.
        /// </summary>
        private ushort? _webInterfacePort;

        /// <summary>
        /// _lastSuccessfulRequestCommand is the time of the last fetch that returned a result.
        /// _firstSeenEmptyRemoteConfig is when the current run of empty remote configs began, and
        /// any non-empty config clears it. LoadSyncConfig compares the two.
        /// </summary>
        private static DateTime? _lastSuccessfulRequestCommand;
        private static DateTime? _firstSeenEmptyRemoteConfig;

        protected override string LOG_CAT => "WebService";

        /// <summary>
        /// Starts with the unencrypted implementation. It moves to AES128 only when the settings
        /// hold both a stored key and a non-zero device id.
        /// </summary>
        public WebServiceController(MainController mainCont, WebServiceHttpClient webServiceHttpClient)
        {
            _main = mainCont;
            _updateQueue = new BlockingCollection<DeviceUpdateCollectorData>();
            _updateRFQueue = new BlockingCollection<DeviceUpdateRFData>();
            _commandQueue = new BlockingCollection<RequestCommandEntry>();
            _maxFetchtedCommandId = 0;

            _webServiceHttpClient = webServiceHttpClient;
            IsConnected = new ManualResetEventSlim();
            IsEnabled = new ManualResetEventSlim();

            SetWebServiceImpl(new WebServiceImplUnsecure(_webServiceHttpClient.GetClient));

            if (Settings.Instance.AESKey != null && Settings.Instance.DeviceId != 0)
            {
                SetWebServiceImpl(new WebServiceImplAES128(_webServiceHttpClient.GetClient));
            }
        }

        protected override void OnBeforeStart()
        {
        }

        protected override void OnAfterStop()
        {
        }

        /// <summary>
        /// Starts the five workers and blocks until AbortEvent is set. CompleteAdding ends the
        /// consuming enumerations in the two sender loops and the command processor once their
        /// queues are empty. The timed loops stop on their own when AbortEvent.Wait returns true,
        /// and only then are all threads joined.
        /// </summary>
        protected override void ControlLoop()
        {
            var cconnThread = new Thread(CheckConnectionLoop);
            var updateThread = new Thread(SendDeviceUpdateLoop);
            var updateRFThread = new Thread(SendDeviceUpdateRFLoop);
            var fetcherThread = new Thread(FetchCommandsLoop);
            var cmdThread = new Thread(ProcessCommandsLoop);

            cconnThread.Start();
            updateThread.Start();
            updateRFThread.Start();
            fetcherThread.Start();
            cmdThread.Start();

            AbortEvent.Wait();

            _commandQueue.CompleteAdding();
            _updateQueue.CompleteAdding();
            _updateRFQueue.CompleteAdding();

            cmdThread.Join();
            updateThread.Join();
            updateRFThread.Join();
            fetcherThread.Join();
            cconnThread.Join();
        }

        public void SetWebInterfacePort(ushort port)
        {
            _webInterfacePort = port;
        }

        /// <summary>
        /// While the link is down or disabled the update is dropped rather than queued, so the
        /// queue does not grow during outages.
        /// </summary>
        public void SendDeviceDataUpdates(DeviceUpdateCollectorData data)
        {
            if (IsEnabled.IsSet && IsConnected.IsSet)
            {
                _updateQueue.Add(data);
            }
        }

        /// <summary>
        /// Uses the same gating as SendDeviceDataUpdates, for the RF queue.
        /// </summary>
        public void SendRFDeviceDataUpdates(DeviceUpdateRFData data)
        {
            if (IsEnabled.IsSet && IsConnected.IsSet)
            {
                _updateRFQueue.Add(data);
            }
        }

        /// <summary>
        /// Answers an RF command that was handled elsewhere, using the id, type and answer bytes
        /// stored in the pending command. A CryptographicException switches back to unencrypted
        /// mode, and the answer is not retried.
        /// </summary>
        public void SendRFCommandResponse(ResponseStatus status, SimplePendingCommand cmd)
        {
            try
            {
                ResponseCommand(cmd.CommandId, cmd.Command, status, cmd.AnswerData);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                HandleCryptographicException();
            }
        }

        /// <summary>
        /// Stores the new address and path. It then clears both flags, drops any AES key and resets
        /// the command id, so the connection loop reconnects from scratch.
        /// </summary>
        public void SetConnectWebService(string ip, string path)
        {
            Settings.Instance.WebServiceAddress = ip;
            Settings.Instance.WebServicePath = path;
            Settings.Instance.Save();

            UpdateConnected(false);
            UpdateEnabled(false);

            HandleCryptographicException(); //Force reinit of WebService

            _maxFetchtedCommandId = 0;

            // Blocks the caller up to 10 seconds for the connection loop to reconnect. It waits up
            // to 5 more seconds for the fetch loop to report enabled, but only if the connection
            // came up. The two Update calls then write back what the waits observed.
            var connected = IsConnected.Wait(TimeSpan.FromSeconds(10));
            var enabled = connected && IsEnabled.Wait(TimeSpan.FromSeconds(5));

            UpdateConnected(connected);
            UpdateEnabled(enabled);
        }

        /// <summary>
        /// Answers the stored pairing request only when its id matches. Empty command data is
        /// confirmed with an empty OK. A first byte of 1 is confirmed with a payload of the byte 1,
        /// the device serial, the device type and a trailing 0. Any other first byte leaves the
        /// request pending and unanswered.
        /// </summary>
        public void ConfirmPairingCommand(uint cmdId)
        {
            if (_pairingCommand != null && _pairingCommand.CommandId == cmdId)
            {
                if (_pairingCommand.CommandData.Length == 0)
                {
                    ResponseCommand(_pairingCommand, ResponseStatus.OK, []);
                    _pairingCommand = null;
                    return;
                }

                if (_pairingCommand.CommandData[0] == 1)
                {
                    byte[]? pairdata = null;
                    using (var ms = new MemoryStream())
                    {
                        ms.Write((byte)1); //Confirmed
                        ms.Write(Settings.Instance.DeviceSerial);
                        ms.Write(_main.GetMyDevType());
                        ms.Write((byte)0);
                        pairdata = ms.ToArray();
                    }
                    ResponseCommand(_pairingCommand, ResponseStatus.OK, pairdata);
                    _pairingCommand = null;
                }
            }
        }

        /// <summary>
        /// Builds the answer from the device type byte, the serial, the value count and one byte
        /// per value type, in that order.
        /// </summary>
        public void SendRfDeviceInitRequestData(uint openCmdId, RfInitRequestData data)
        {
            byte[] answerData = null;
            using (var ms = new MemoryStream())
            {
                ms.Write((byte)data.DeviceType);
                ms.Write(data.Serial);
                ms.Write(data.ValueCount);
                foreach (var vt in data.ValueTypes)
                    ms.Write((byte)vt);

                answerData = ms.ToArray();
            }
            try
            {
                // The command type is fixed to RfInitEnable here, so only openCmdId ties this
                // answer to the server's command.
                ResponseCommand(openCmdId, (byte)(RfCommand.RfInitEnable), ResponseStatus.OK, answerData);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                HandleCryptographicException();
            }
        }

        public void SetRequestRFAssignments(bool enable)
        {
            _requestGatewayAssignment = enable;
        }

        /// <summary>
        /// Packs RF log values into the same table layout as EndReadDeviceLogDataCommandCallback,
        /// writing 0 as the probe index of every column. Expects at least one entry, since the
        /// first and last timestamps are read by index.
        /// </summary>
        public void SendLocalLoggedRFData(RequestCommandEntry cmd, List<Model.Database.RFValue> logData)
        {
            var data = Array.Empty<byte>();
            var firstdate = logData[0].Timestamp;
            var lastdate = logData[^1].Timestamp;
            
            CLog.Instance.Write($"Sending RF logdata {firstdate} - {lastdate} [DeviceSerial: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
            using (var ms = new MemoryStream())
            {
                // Makes one column per value type, ordered by type. For example, entries with
                // types 3 and 1 give column 1 first and column 3 second.
                var ldg = logData.GroupBy(ent => ent.ValueType).ToDictionary(g => g.Key, g => g);
                var keys = ldg.Keys.Order().ToList();

                ms.Write((byte)6);     //parameter count
                ms.Write((byte)ldg.Count);          //measurepoint count
                foreach (var idx in keys)
                {
                    ms.Write((byte)0);                    //probe index
                    ms.Write((byte)idx);    //valuetype
                }

                // Writes one row per distinct timestamp in first-seen order: the timestamp, then
                // one float per column, with NaN where that type has no value at that time. With
                // columns 1 and 3 and timestamps t1 and t2, where type 3 lacks t2, the rows are t1
                // v1 v3 and then t2 v1 NaN.
                foreach (var ts in logData.Select(e => e.Timestamp).Distinct())
                {
                    ms.Write(ts);
                    foreach (var idx in keys)
                    {
                        var rf = ldg[idx].FirstOrDefault(e => e.Timestamp == ts);
                        if (rf != null)
                        {
                            ms.Write(rf.Val);
                        }
                        else
                        {
                            ms.Write(float.NaN);
                        }
                    }
                }
                data = ms.ToArray();
            }

            try
            {
                ResponseCommand(cmd, ResponseStatus.OK, data);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                HandleCryptographicException();
            }
        }

        /// <summary>
        /// Runs every five seconds until abort, but does nothing while the device serial is 0.
        /// While disconnected it fetches the server time, syncs the local clock and loads the
        /// config, and only then sets the connected flag. This way the other loops never see
        /// connected before the clock and config are in place.
        /// </summary>
        private void CheckConnectionLoop()
        {
            do
            {
                if (Settings.Instance.DeviceSerial != 0)
                {
                    // For an HTTPS cloud server, a certificate chain that fails validation is
                    // captured and uploaded before the connect attempt.
                    if (!IsConnected.IsSet && Settings.Instance.IsCloudServer && Settings.Instance.WebServiceHttps)
                    {
                        DownloadCertificateIfInvalid();
                    }

                    if (!IsConnected.IsSet)
                    {
                        try
                        {
                            var sTime = GetWebServiceImpl().CmdGetTime();
                            Time.Instance.SyncServerTime(sTime);

                            if (LoadSyncConfig())
                            {
                                IsConfigurationChanged?.Invoke(this, true);
                            }

                            // Each new connection asks the server for gateway assignments on the
                            // next fetch.
                            _requestGatewayAssignment = true;

                            UpdateConnected(true);

                            CLog.Instance.Write($"WebService Connect to {Settings.Instance.WebServiceAddress} okay", LOG_CAT);
                        }
                        catch (Exception ex)
                        {
                            UpdateConnected(false);
                            CLog.Instance.Write($"WebService Connect to {Settings.Instance.WebServiceAddress} failed ({ex})", LOG_CAT);
                            // A network-level failure makes the main controller re-check its
                            // network settings. A crypto failure switches back to unencrypted
                            // mode.
                            if (ex is HttpRequestException)
                            {
                                _main.CheckNetConfig();
                            }
                            if (ex is System.Security.Cryptography.CryptographicException)
                            {
                                HandleCryptographicException();
                            }
                        }
                    }

                    // Reports liveness on every pass, whether or not the connect attempt
                    // succeeded.
                    _main.HandleWatchdogUpdate("WebServiceController");

                    try
                    {
                        // Periodic reload. It runs 15 minutes after a non-empty config and one
                        // minute after an applied empty one. While an empty config is being
                        // ignored it runs on every pass, because that path leaves the deadline
                        // unchanged.
                        if (DateTime.Now >= _nextLoadConfigTime)
                        {
                            var configChanged = LoadSyncConfig();

                            // Unlike the connect path, this raises the event with false as well
                            // when nothing changed.
                            IsConfigurationChanged?.Invoke(this, configChanged);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any failure here marks the link down, which makes the next pass
                        // reconnect.
                        UpdateConnected(false);
                        if (ex is HttpRequestException)
                        {
                            CLog.Instance.Write($"WebService Connect to {Settings.Instance.WebServiceAddress} failed ({ex.Message})", LOG_CAT);
                        }
                    }
                }

            } while (!AbortEvent.Wait(_intervalCheckConnection));
        }


        /// <summary>
        /// Batches updates. After taking one item it keeps taking more while each arrives within
        /// 200 ms, up to 100 per upload. For example, 150 items already waiting go out as one batch
        /// of 100 and then one of 50. A failed upload is logged and the batch is not put back.
        /// </summary>
        private void SendDeviceUpdateLoop()
        {
            foreach (var item in _updateQueue.GetConsumingEnumerable())
            {
                var updates = new List<DeviceUpdateCollectorData>() { item };

                while (true)
                {
                    if (updates.Count >= 100) break;
                    if (_updateQueue.TryTake(out DeviceUpdateCollectorData? nextItem, 200))
                    {
                        updates.Add(nextItem);
                    }
                    else
                    {
                        break;
                    }
                }

                try
                {
                    GetWebServiceImpl().CmdUpdateCollector(updates);
                }
                catch (Exception ex)
                {
                    UpdateConnected(false);
                    CLog.Instance.Write($"Exception ({ex})", LOG_CAT);
                    if (ex is System.Security.Cryptography.CryptographicException)
                    {
                        HandleCryptographicException();
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same batching as SendDeviceUpdateLoop, uploaded through CmdUpdateGateway.
        /// </summary>
        private void SendDeviceUpdateRFLoop()
        {
            foreach (var item in _updateRFQueue.GetConsumingEnumerable())
            {
                var updates = new List<DeviceUpdateRFData>() { item };

                while (true)
                {
                    if (updates.Count >= 100) break;
                    if (_updateRFQueue.TryTake(out DeviceUpdateRFData? nextItem, 200))
                    {
                        updates.Add(nextItem);
                    }
                    else
                    {
                        break;
                    }
                }
                try
                {
                    GetWebServiceImpl().CmdUpdateGateway(updates);
                }
                catch (Exception ex)
                {
                    UpdateConnected(false);
                    CLog.Instance.Write($"Exception ({ex})", LOG_CAT);
                    if (ex is System.Security.Cryptography.CryptographicException)
                    {
                        HandleCryptographicException();
                    }
                }
            }
        }
        /// <summary>
        /// Polls the server for commands while connected, passing the device type, the highest
        /// command id seen so far and the assignment flag.
        /// </summary>
        private void FetchCommandsLoop()
        {
            do
            {
                if (IsConnected.IsSet)
                {
                    try
                    {
                        // Snapshot of the flag, so only a fetch started while it was already set
                        // clears it afterwards.
                        var reqAssigns = _requestGatewayAssignment;
                        var devTyp = _main.GetMyDevType();

                        var reqResult = GetWebServiceImpl().CmdRequestCommand(devTyp, _maxFetchtedCommandId, _requestGatewayAssignment);
                        // A null result counts as disabled but not disconnected. The continue
                        // jumps to the loop condition, so the normal wait still applies.
                        if (reqResult == null)
                        {
                            UpdateEnabled(false);
                            continue;
                        }
                        //Sync server time
                        var sTime = reqResult.UnixTime.FromUInt().AddMilliseconds(reqResult.UnixMillis);
                        Time.Instance.SyncServerTime(sTime);

                        //Update enabled state on every call
                        UpdateEnabled(!reqResult.Disabled);

                        // A disabled gateway passes null to the main controller instead of the
                        // server's RF config.
                        UpdateRFConfig(!reqResult.Disabled ? reqResult.RFConfig : null);

                        _lastSuccessfulRequestCommand = DateTime.Now;

                        if (reqAssigns)
                        {
                            _requestGatewayAssignment = false;
                        }

                        //Enqueue fetched commands
                        foreach (var cmd in reqResult.Commands)
                        {
                            _maxFetchtedCommandId = Math.Max(_maxFetchtedCommandId, cmd.CommandId);
                            _commandQueue.Add(cmd);
                        }

                        // Only a positive interval that differs from the current one replaces it.
                        // The new period applies from the next AbortEvent.Wait, and since the
                        // field is static it stays in effect for later instances.
                        if (reqResult.CmdInterval > 0 && reqResult.CmdInterval != _intervalFetchCommands.TotalSeconds)
                        {
                            _intervalFetchCommands = TimeSpan.FromSeconds(reqResult.CmdInterval);
                        }
                    }
                    catch (Exception ex)
                    {
                        UpdateConnected(false);
                        CLog.Instance.Write($"Exception ({ex.Message})", LOG_CAT);
                        if (ex is System.Security.Cryptography.CryptographicException)
                        {
                            HandleCryptographicException();
                        }
                    }
                }
            } while (!AbortEvent.Wait(_intervalFetchCommands));
        }

        /// <summary>
        /// Executes commands one at a time in queue order, routing them by gateway mode. Direct
        /// commands are handled here, the three RF forwarding modes go to the main controller, and
        /// converter commands go to the device handlers. A mode not listed is dropped without an
        /// answer. An exception is logged and the loop moves on without sending an Error answer.
        /// </summary>
        private void ProcessCommandsLoop()
        {
            foreach (var item in _commandQueue.GetConsumingEnumerable())
            {
                try
                {
                    switch (item.GatewayModeType)
                    {
                        case RequestCommandEntry.EGatewayModeType.Direct:
                            ProcessOwnCommand(item);
                            break;
                        case RequestCommandEntry.EGatewayModeType.ForwardRF:
                        case RequestCommandEntry.EGatewayModeType.ForwardRFAtOnceWithAns:
                        case RequestCommandEntry.EGatewayModeType.ForwardRFAtOnceNoAns:
                            ProcessRFDeviceCommand(item);
                            break;
                        case RequestCommandEntry.EGatewayModeType.ForwardConverter:
                            ProcessConverterDeviceCommand(item);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    CLog.Instance.Write($"Process command exception ({ex})", LOG_CAT);
                    if (ex is System.Security.Cryptography.CryptographicException)
                    {
                        HandleCryptographicException();
                    }
                }
            }
        }

        /// <summary>
        /// The lock makes a swap from one thread visible to the others. Callers keep using
        /// whichever instance they already fetched.
        /// </summary>
        private void SetWebServiceImpl(BaseWebServiceImpl impl)
        {
            lock (_sync)
            {
                _wsImpl = impl;
            }
        }

        private BaseWebServiceImpl GetWebServiceImpl()
        {
            lock (_sync)
            {
                return _wsImpl!;
            }
        }

        /// <summary>
        /// Switches to unencrypted mode and erases the stored key and device id. A restart
        /// therefore also starts unencrypted, until a new UpdateEncryption command supplies a key.
        /// </summary>
        private void HandleCryptographicException()
        {
            CLog.Instance.Write("Switching back to insecure webservice", LOG_CAT);
            SetWebServiceImpl(new WebServiceImplUnsecure(_webServiceHttpClient.GetClient));
            Settings.Instance.AESKey = null;
            Settings.Instance.DeviceId = 0;
            Settings.Instance.Save();
        }

        /// <summary>
        /// Fetches the monitoring config, hands it to the main controller and returns whether
        /// anything changed. An empty config is ignored, returning false, when three things hold:
        /// local devices exist, no command fetch has succeeded since the empty config was first
        /// seen, and that first sighting was under 30 minutes ago.
        /// </summary>
        private bool LoadSyncConfig()
        {
            var cfg = GetWebServiceImpl().CmdRequestMonitoringConfig();

            if (cfg.Count != 0)
            {
                _firstSeenEmptyRemoteConfig = null;
            }

            // Did not receive any configuration from server
            // and ignore emptyness if that the server does not respond to RequestCommand but all logger devices are unreachable
            if (cfg.Count == 0)
            {
                _firstSeenEmptyRemoteConfig ??= DateTime.Now;

                var lastLocalConfiguration = _main.LoadDevices();
                // Example: the last successful fetch was at minute 0 and the first empty config
                // came at minute 2. Empty configs are then ignored until minute 32. A successful
                // fetch after minute 2 ends this guard at once.
                if (lastLocalConfiguration.Count > 0 && (_lastSuccessfulRequestCommand ?? DateTime.MinValue) < _firstSeenEmptyRemoteConfig.Value && (DateTime.Now - _firstSeenEmptyRemoteConfig.Value) < TimeSpan.FromMinutes(30))
                {
                    CLog.Instance.Write($"Config changed ommitted, Server sent empty config but does not respond to RequestCommand requests", LOG_CAT);
                    return false;
                }
            }

            // Reached for any non-empty config and for an empty one the guard let through. An
            // applied empty config is checked again after one minute instead of fifteen.
            var configChanged = _main.SyncServerConfig(cfg);

            _lastLoadConfigTime = DateTime.Now;
            _nextLoadConfigTime = _lastLoadConfigTime.AddMinutes(15);

            if (cfg.Count == 0)
            {
                _nextLoadConfigTime = _lastLoadConfigTime.AddMinutes(1);
            }
            CLog.Instance.Write($"Config loaded ({(configChanged ? "changed" : "nothing changed")})", LOG_CAT);
            return configChanged;
        }

        /// <summary>
        /// Raises IsConnectedChanged only on a real transition, and only after the flag has
        /// changed, so handlers read the new state.
        /// </summary>
        private void UpdateConnected(bool connected)
        {
            if (connected != IsConnected.IsSet)
            {
                if (connected)
                {
                    IsConnected.Set();
                }
                else
                {
                    IsConnected.Reset();
                }

                IsConnectedChanged?.Invoke(this, IsConnected.IsSet);
            }
        }

        /// <summary>
        /// Applies the same transition-only rule to the enabled flag.
        /// </summary>
        private void UpdateEnabled(bool enabled)
        {
            if (enabled != IsEnabled.IsSet)
            {
                if (enabled)
                {
                    IsEnabled.Set();
                }
                else
                {
                    IsEnabled.Reset();
                }

                IsEnabledChanged?.Invoke(this, IsEnabled.IsSet);
            }
        }

        private void UpdateRFConfig(RFGatewayController.GatewayRfConfig? rfCfg)
        {
            _main.UpdateRFConfig(rfCfg);
        }

        /// <summary>
        /// First probes the server normally. Only if TLS validation fails does it open a second
        /// connection whose validation callback records the presented chain as PEM text and then
        /// rejects it. The chain is uploaded under the service address plus ".pem". Every exception
        /// is swallowed, including probe failures of any other kind.
        /// </summary>
        private void DownloadCertificateIfInvalid()
        {
            // try if an exception occurs with a secured connection (untrusted certificate)
            try
            {
                new WebServiceImplUnsecure(_webServiceHttpClient.GetClient).CmdGetTime();
            }
            catch (HttpRequestException ex)
                when (ex.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                // Could not validate certificate => read the chain offered during the TLS handshake
                var certificateChainPemResult = new TaskCompletionSource<string>();

                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (a, b, x509chain, c) =>
                    {
                        var sep = Environment.NewLine;
                        // Joins the certificates with the platform newline. A missing chain gives
                        // an empty string, which the check below skips.
                        var certificateChainPem = string.Join(sep, x509chain?.ChainElements.Select(e => e.Certificate.ExportCertificatePem()) ?? []);
                        certificateChainPemResult.SetResult(certificateChainPem);

                        // Returning false aborts the handshake, so the request below fails. That
                        // failure is expected and ignored.
                        return false;
                    },
                    Proxy = ProxyConfiguration.WebProxyInstance,
                    UseProxy = ProxyConfiguration.WebProxyInstance != null
                };

                using (var h = handler)
                using (var client = new HttpClient(h))
                {
                    try
                    {
                        var svc = new WebServiceImplUnsecure(() => client);
                        try { svc.CmdGetTime(); } catch { }

                        // Waits up to 10 seconds for the callback result. If no result was set,
                        // cert stays null.
                        certificateChainPemResult.Task.Wait(TimeSpan.FromSeconds(10));

                        var cert = certificateChainPemResult.Task.IsCompletedSuccessfully
                            ? certificateChainPemResult.Task.Result
                            : null;

                        if (!string.IsNullOrWhiteSpace(cert))
                        {
                            _main.UploadCertificate(System.Text.Encoding.UTF8.GetBytes(cert), Settings.Instance.WebServiceAddress + ".pem");
                        }
                    }
                    finally { client?.Dispose(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Dispatches commands meant for this gateway itself, and answers an unlisted type with
        /// Error. Most handlers answer right away. Pairing, RfInitEnable and SetRFAssignment send
        /// nothing from here.
        /// </summary>
        private void ProcessOwnCommand(RequestCommandEntry cmd)
        {
            CLog.Instance.Write($"Processing OWN Command: {cmd.CommandType} [ID:{cmd.CommandId}]", LOG_CAT);
            switch (cmd.CommandType)
            {
                case RfCommand.PairingRequest:
                    ProcessPairingRequestCommand(cmd);
                    break;
                case RfCommand.UpdateEncryption:
                    ProcessUpdateEncryptionRequestCommand(cmd);
                    break;
                case RfCommand.DeviceDiscovery:
                    ProcessDeviceDiscoveryCommand(cmd);
                    break;
                case RfCommand.UpdateMonitoringConfig:
                    ProcessUpdateMonitoringConfigCommand(cmd);
                    break;
                case RfCommand.UpdateFirmware:
                    ProcessFirmwareUpdateCommand(cmd);
                    break;
                case RfCommand.GetDeviceIp:
                    ProcessGetDeviceIpCommand(cmd);
                    break;
                case RfCommand.GetWebCamImage:
                    ProcessGetWebCamImageCommand(cmd);
                    break;
                case RfCommand.GetSupportedDevices:
                    ProcessGetSupportedDeviceSearchInfoCommand(cmd);
                    break;
                case RfCommand.ReadDeviceProperties:
                    ProcessReadConverterPropertiesCommand(cmd);
                    break;
                case RfCommand.WriteDeviceProperties:
                    ProcessWriteConverterPropertiesCommand(cmd);
                    break;
                case RfCommand.RfInitEnable:
                    ProcessRFInitEnableCommand(cmd);
                    break;
                case RfCommand.RfDeviceInit:
                    ProcessRFDeviceInitCommand(cmd);
                    break;
                case RfCommand.SetRFAssignment:
                    ProcessRFAssignmentCommand(cmd);
                    break;
                default:
                    ResponseCommand(cmd, ResponseStatus.Error, []);
                    break;
            }
        }

        /// <summary>
        /// The command data is an XML MonitoringAddress. The answer is XML listing the devices
        /// found and the configured measuring point limit.
        /// </summary>
        private void ProcessDeviceDiscoveryCommand(RequestCommandEntry cmd)
        {
            var pingParams = XMLSerialization.XMLDeSerialize<MonitoringAddress>(true, cmd.CommandData);
            var devs = _main.DoDeviceDiscovery(pingParams);

            var res = new DiscoverData() { Devices = devs, MaxMeasurePoints = Settings.Instance.MaxMeasurePoints };
            var data = XMLSerialization.XMLSerialize(true, res);
            ResponseCommand(cmd, ResponseStatus.OK, data);
        }

        /// <summary>
        /// Lets the server trigger a reload without waiting for the timer. OK is sent even when
        /// nothing changed. If the load throws, no answer is sent.
        /// </summary>
        private void ProcessUpdateMonitoringConfigCommand(RequestCommandEntry cmd)
        {
            var configChanged = LoadSyncConfig();

            IsConfigurationChanged?.Invoke(this, configChanged);

            ResponseCommand(cmd, ResponseStatus.OK, []);
        }

        /// <summary>
        /// The data begins with the instance and property bytes. The answer echoes both bytes with
        /// OK or Error, depending on the switch result.
        /// </summary>
        private void ProcessSwitchRelaisCommand(RequestCommandEntry cmd)
        {
            byte instance = 0; byte proprty = 0;
            using (var ms = new MemoryStream(cmd.CommandData))
            {
                instance = ms.ReadBYTE();
                proprty = ms.ReadBYTE();

                if (ms.Position < cmd.CommandData.Length)
                {
                    var validtime = ms.ReadDateTime();
                }
            }

            var res = _main.SwitchDeviceRelais(cmd.DeviceId, instance, proprty) ? ResponseStatus.OK : ResponseStatus.Error;
            ResponseCommand(cmd, res, [instance, proprty]);
        }

        /// <summary>
        /// Keeps at most one pairing request pending. A different pending request is answered with
        /// Error first; the same id arriving again just replaces the stored entry. With
        /// auto-respond enabled, confirmation runs 500 ms later on the thread pool, through the
        /// same path as a manual confirm.
        /// </summary>
        private void ProcessPairingRequestCommand(RequestCommandEntry cmd)
        {
            if (_pairingCommand != null && _pairingCommand.CommandId != cmd.CommandId)
            {
                ResponseCommand(_pairingCommand, ResponseStatus.Error, []);
            }

            _pairingCommand = cmd;

            if (Settings.Instance.AutoRespondPairingCommand)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(500);
                    CLog.Instance.Write($"Auto responding pairing command <{cmd.CommandId}>", LOG_CAT);
                    ConfirmPairingCommand(cmd.CommandId);
                });
            }
        }

        /// <summary>
        /// Key exchange. The data is a uint device id followed by the server's 32-byte Curve25519
        /// public key. A fresh private secret yields this side's public key and the shared secret.
        /// </summary>
        private void ProcessUpdateEncryptionRequestCommand(RequestCommandEntry cmd)
        {
            uint deviceid = 0;
            byte[]? clientPublicKey = null;
            using (var ms = new MemoryStream(cmd.CommandData))
            {
                deviceid = ms.ReadUInt();
                clientPublicKey = ms.ReadByteArray(32);
            }

            var mySecret = DiffieHellmanHelper.CreateNewPrivateSecret();

            var curve = Rebex.Security.Cryptography.Curve25519.Create("curve25519-sha256");
            curve.FromPrivateKey(mySecret);

            var myPublicKey = curve.GetPublicKey();

            var sharedSecret = curve.GetSharedSecret(clientPublicKey);

            // The answer carries the RPC setting followed by this side's public key.
            byte[]? data = null;
            using (var ms = new MemoryStream())
            {
                ms.Write(Settings.Instance.RPC);
                ms.Write(myPublicKey.AsSpan());

                data = ms.ToArray();
            }

            // The first 16 bytes of the shared secret become the AES-128 key.
            var aeskey = new byte[16];
            Array.Copy(sharedSecret, 0, aeskey, 0, 16);

            // The key and id are saved before answering. The answer goes out through whichever
            // implementation is current, and only after that does the service switch to AES128.
            Settings.Instance.AESKey = aeskey;
            Settings.Instance.DeviceId = deviceid;
            Settings.Instance.Save();
            ResponseCommand(cmd, ResponseStatus.OK, data);
            CLog.Instance.Write($"Switching to AES128 webservice", LOG_CAT);
            SetWebServiceImpl(new WebServiceImplAES128(_webServiceHttpClient.GetClient));
        }


        /// <summary>
        /// The answer is the address bytes followed by the port in BitConverter byte order. For
        /// example, an IPv4 address with port 8080 gives 6 bytes.
        /// </summary>
        private void ProcessGetDeviceIpCommand(RequestCommandEntry cmd)
        {
            var ipBytes = _main.GetNetConfig().IPAddress.GetAddressBytes();
            var portBytes = BitConverter.GetBytes(_webInterfacePort ?? (ushort)80);

            ResponseCommand(cmd, ResponseStatus.OK, [.. ipBytes, .. portBytes]);
        }

        /// <summary>
        /// A null image from the main controller is answered with Error and no data.
        /// </summary>
        private void ProcessGetWebCamImageCommand(RequestCommandEntry cmd)
        {
            var config = XMLSerialization.XMLDeSerialize<WebCamConfig>(true, cmd.CommandData);

            var data = _main.GetWebCamImage(config);
            if (data != null)
            {
                ResponseCommand(cmd, ResponseStatus.OK, data);
                return;
            }

            ResponseCommand(cmd, ResponseStatus.Error, []);
        }

        private void ProcessReadConverterPropertiesCommand(RequestCommandEntry cmd)
        {
            var props = GetConverterPropertiesData();
            ResponseCommand(cmd, ResponseStatus.OK, props);
        }

        /// <summary>
        /// Reads the property id from the data to choose the V3 or V2 layout. Only the measuring
        /// point limit is applied, and settings are saved only when it changed. The answer is the
        /// properties read back afterwards, so it shows the stored result.
        /// </summary>
        private void ProcessWriteConverterPropertiesCommand(RequestCommandEntry cmd)
        {
            byte newMplimit = 0;
            if (ConverterProperties.ReadPropertyId(cmd.CommandData) == new ConverterPropertiesV3().PropertyId)
            {
                var prps = new ConverterPropertiesV3();
                prps.Deserialize(cmd.CommandData);
                newMplimit = prps.MeasurepointLimit;
            }
            else
            {
                var prps = new ConverterPropertiesV2();
                prps.Deserialize(cmd.CommandData);
                newMplimit = prps.MeasurepointLimit;
            }

            if (newMplimit != Settings.Instance.MaxMeasurePoints)
            {
                Settings.Instance.MaxMeasurePoints = newMplimit;
                Settings.Instance.Save();
            }

            var props = GetConverterPropertiesData();
            ResponseCommand(cmd, ResponseStatus.OK, props);
        }

        /// <summary>
        /// With UseConverterPropertiesV2 set, only the limit, firmware version, IP and MAC are
        /// copied into the V2 layout. Otherwise the full properties are serialized.
        /// </summary>
        private byte[] GetConverterPropertiesData()
        {
            var prps = _main.GetConverterProperties();
            if (Settings.Instance.UseConverterPropertiesV2)
            {
                var prpsV2 = new ConverterPropertiesV2()
                {
                    MeasurepointLimit = prps.MeasurepointLimit,
                    FirmwareVersion = prps.FirmwareVersion,
                    IP = prps.IP,
                    MAC = prps.MAC
                };
                return prpsV2.Serialize();
            }
            else
            {
                return prps.Serialize();
            }
        }

        /// <summary>
        /// Zero bytes are removed before the data is decoded as a UTF-8 URL. The download blocks
        /// this command thread until it finishes.
        /// </summary>
        private void ProcessFirmwareUpdateCommand(RequestCommandEntry cmd)
        {
            var mydownloadaddress = FirmwareDownloadUrlBuilder.GetDownloadAddressFromFullUrl(System.Text.Encoding.UTF8.GetString(cmd.CommandData.Where(b => b != 0).ToArray()));

            var filedata = _main.DownloadFile(mydownloadaddress).GetAwaiter().GetResult();
            if (filedata != null)
            {
                // OK is answered before UpdateApplication is called. If no data was downloaded,
                // the answer is Error.
                ResponseCommand(cmd, ResponseStatus.OK, Array.Empty<byte>());
                _main.UpdateApplication(filedata);
                return;
            }

            ResponseCommand(cmd, ResponseStatus.Error, []);
        }

        /// <summary>
        /// The answer is the supported device list serialized as XML.
        /// </summary>
        private void ProcessGetSupportedDeviceSearchInfoCommand(RequestCommandEntry cmd)
        {
            var info = _main.GetSupportedDevices();
            var data = XMLSerialization.XMLSerialize(true, info);
            ResponseCommand(cmd, ResponseStatus.OK, data);
        }

        /// <summary>
        /// A non-zero first data byte means enable, so the data must hold at least one byte. The
        /// timeout in seconds becomes an absolute Environment.TickCount deadline; for example, 60
        /// adds 60000 ms to the current count. No answer is sent here.
        /// </summary>
        private void ProcessRFInitEnableCommand(RequestCommandEntry cmd)
        {
            bool enable = cmd.CommandData[0] != 0;
            int timeoutTicks = Environment.TickCount + cmd.Timeout * 1000;
            _main.StartRFDeviceInit(cmd.CommandId, enable, timeoutTicks);
        }

        /// <summary>
        /// Fixed layout: a uint serial, one skipped byte, the device type, another skipped byte, a
        /// ushort probe index, then two value type bytes.
        /// </summary>
        private void ProcessRFDeviceInitCommand(RequestCommandEntry cmd)
        {
            uint serial = 0;
            byte devType = 0, valType1 = 0, valType2 = 0;
            ushort probeIdx = 0;

            using (var ms = new MemoryStream(cmd.CommandData))
            {
                serial = ms.ReadUInt();
                ms.ReadBYTE();
                devType = ms.ReadBYTE();
                ms.ReadBYTE();
                probeIdx = ms.ReadUShort();
                valType1 = ms.ReadBYTE();
                valType2 = ms.ReadBYTE();
            }

            var responseStatus = _main.SendRFDeviceInitData(serial, devType, probeIdx, valType1, valType2) ? ResponseStatus.OK : ResponseStatus.Error;
            ResponseCommand(cmd, responseStatus, []);
        }

        /// <summary>
        /// Layout: a uint serial, a bool enable flag, a ushort time in seconds, then a ushort probe
        /// index of which only the low byte is kept. No answer is sent here.
        /// </summary>
        private void ProcessRFAssignmentCommand(RequestCommandEntry cmd)
        {
            uint assignDeviceSerial = 0;
            bool assignEnable = false;
            ushort assignTimeSec = 0;
            byte probeIndex = 0;

            using (var ms = new MemoryStream(cmd.CommandData))
            {
                assignDeviceSerial = ms.ReadUInt();
                assignEnable = ms.ReadBool();
                assignTimeSec = ms.ReadUShort();
                probeIndex = (byte)ms.ReadUShort();
            }

            _main.SetRFAssignment(probeIndex, assignDeviceSerial, assignEnable, assignTimeSec);
        }

        /// <summary>
        /// Dispatches commands for devices behind the converter, and answers unlisted types with
        /// Error.
        /// </summary>
        private void ProcessConverterDeviceCommand(RequestCommandEntry cmd)
        {
            CLog.Instance.Write($"Processing CONVERTER DEVICE Command: {cmd.CommandType} [ID:{cmd.CommandId}]", LOG_CAT);
            switch (cmd.CommandType)
            {
                case RfCommand.ReadLogData:
                    ProcessReadDeviceLogDataCommand(cmd);
                    break;
                case RfCommand.ReadDeviceProperties:
                    ProcessReadDevicePropertiesCommand(cmd);
                    break;
                case RfCommand.WriteDeviceProperties:
                    ProcessWriteDevicePropertiesCommand(cmd);
                    break;
                case RfCommand.SwitchRelais:
                    ProcessSwitchRelaisCommand(cmd);
                    break;
                case RfCommand.RfAdjust:
                    ProcessAdjustDeviceCommand(cmd);
                    break;
                default:
                    ResponseCommand(cmd, ResponseStatus.Error, []);
                    break;
            }
        }

        /// <summary>
        /// The data holds start and end timestamps. The read runs asynchronously, and the answer is
        /// sent from EndReadDeviceLogDataCommandCallback.
        /// </summary>
        private void ProcessReadDeviceLogDataCommand(RequestCommandEntry cmd)
        {
            DateTime startDate, endDate;
            using (var ms = new MemoryStream(cmd.CommandData))
            {
                startDate = ms.ReadDateTime();
                endDate = ms.ReadDateTime();
            }
            CLog.Instance.Write($"Restore logdata {startDate}> - <{endDate} [DeviceID: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
            _main.ReadDeviceLogDataAsync(cmd, startDate, endDate, EndReadDeviceLogDataCommandCallback);
        }

        /// <summary>
        /// A null result means the read failed; it is logged and the command stays unanswered. An
        /// empty list is answered OK with no data.
        /// </summary>
        private void EndReadDeviceLogDataCommandCallback(RequestCommandEntry cmd, List<Model.Database.Value>? logData)
        {
            if (logData != null)
            {
                var data = Array.Empty<byte>();
                if (logData.Count > 0)
                {
                    var firstdate = logData[0].Timestamp;
                    var lastdate = logData[^1].Timestamp;

                    CLog.Instance.Write($"Sending logdata {firstdate} - {lastdate} [DeviceID: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
                    using (var ms = new MemoryStream())
                    {
                        // Makes one column per probe, value index and value type combination,
                        // ordered by probe, then type, then index. Only the probe and type are
                        // written for each column, so two columns can carry the same pair when
                        // their value index differs.
                        var ldg = logData.GroupBy(ent => new { PrbIdx = ent.ProbeIdx, ValIdx = ent.ValueIdx, ValType = ent.ValueType }).ToDictionary(k => k.Key, g => g);
                        var keys = ldg.Keys.OrderBy(k => k.PrbIdx).ThenBy(k => k.ValType).ThenBy(k => k.ValIdx).ToList();

                        ms.Write((byte)6);     //parameter count
                        ms.Write((byte)ldg.Count);          //measurepoint count
                        foreach (var key in keys)
                        {
                            ms.Write((byte)key.PrbIdx);    //probe index
                            ms.Write((byte)key.ValType);    //valuetype
                        }

                        // Rows use the same layout as SendLocalLoggedRFData: each timestamp
                        // followed by one float per column, with NaN filling gaps.
                        foreach (var ts in logData.Select(e => e.Timestamp).Distinct())
                        {
                            ms.Write(ts);
                            foreach (var key in keys)
                            {
                                var val = ldg[key].FirstOrDefault(e => e.Timestamp == ts);
                                if (val != null)
                                {
                                    ms.Write(val.Val);
                                }
                                else
                                {
                                    ms.Write(float.NaN);
                                }
                            }
                        }
                        data = ms.ToArray();
                    }
                }
                else
                {
                    CLog.Instance.Write($"Sending empty logdata [DeviceID: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
                }

                ResponseCommand(cmd, ResponseStatus.OK, data);
            }
            else
            {
                CLog.Instance.Write($"Logdata restore failed [DeviceID: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
            }
        }

        private void ProcessReadDevicePropertiesCommand(RequestCommandEntry cmd)
        {
            // Only a result whose Status is true is answered OK with its serialized parameters. A
            // null result or a false Status gives Error.
            var res = _main.ReadDeviceProperties(cmd.DeviceId);
            if (res?.Status == true)
            {
                ResponseCommand(cmd, ResponseStatus.OK, res.SerializeReadParameter());
                return;
            }

            ResponseCommand(cmd, ResponseStatus.Error, []);
        }

        /// <summary>
        /// Answers before saving, so the server gets its reply even if saving the returned
        /// properties then throws.
        /// </summary>
        private void ProcessWriteDevicePropertiesCommand(RequestCommandEntry cmd)
        {
            var res = _main.WriteDeviceProperties(cmd.DeviceId, cmd.CommandData);
            if (res?.Status == true)
            {
                ResponseCommand(cmd, ResponseStatus.OK, res.SerializeReadParameter());
            }
            else
            {
                ResponseCommand(cmd, ResponseStatus.Error, []);
            }

            if (res?.Status == true)
            {
                _main.SaveDeviceProperties(cmd.DeviceId, res.Data);
            }
        }

        /// <summary>
        /// Bytes 0 and 1 are skipped and byte 2 is the adjust mode. Each mode then reopens the data
        /// and reads its own fields from offset 3, starting with parameter and probe. An unknown
        /// mode returns without any answer.
        /// </summary>
        private void ProcessAdjustDeviceCommand(RequestCommandEntry cmd)
        {
            RfAdjustCommand mode;
            using (var ms = new MemoryStream(cmd.CommandData))
            {
                ms.ReadUShort();
                mode = (RfAdjustCommand)ms.ReadBYTE();
            }

            switch (mode)
            {
                case RfAdjustCommand.ReadAdjustInfo:
                    {
                        MeasurePointType parameter = 0;
                        byte probe = 0;
                        using (var ms = new MemoryStream(cmd.CommandData))
                        {
                            // Offset 3 skips the two leading bytes and the mode byte read above.
                            ms.Position = 3;
                            parameter = (MeasurePointType)ms.ReadBYTE();
                            probe = ms.ReadBYTE();
                        }

                        var res = _main.ReadDeviceAdjustInfos(cmd.DeviceId, probe, parameter);
                        ResponseAdjustCommand(cmd, res);
                    }
                    break;
                case RfAdjustCommand.Acquire:
                    // Layout after the mode: parameter, probe, active flag, a time, then three
                    // floats of which the first is the reference value.
                    using (var ms = new MemoryStream(cmd.CommandData))
                    {
                        ms.Position = 3;
                        var parameter = (MeasurePointType)ms.ReadBYTE();
                        var probe = ms.ReadBYTE();
                        var measuringActive = ms.ReadBool();
                        var validTime = ms.ReadDateTime();
                        var refValue = ms.ReadFloat();
                        ms.ReadFloat();
                        ms.ReadFloat();
                        var res = _main.AcquireDevice(cmd.DeviceId, probe, parameter, measuringActive, refValue);

                        ResponseAdjustCommand(cmd, res);
                    }
                    break;
                case RfAdjustCommand.DeleteAcquired:
                    {
                        MeasurePointType parameter = 0;
                        byte probe = 0;
                        var measuringActive = false;
                        byte acqIndex = 0;

                        using (var ms = new MemoryStream(cmd.CommandData))
                        {
                            ms.Position = 3;
                            parameter = (MeasurePointType)ms.ReadBYTE();
                            probe = ms.ReadBYTE();
                            measuringActive = ms.ReadBool();
                            acqIndex = ms.ReadBYTE();
                        }

                        var res = _main.DeleteAcquiredDevice(cmd.DeviceId, probe, parameter, measuringActive, acqIndex);

                        ResponseAdjustCommand(cmd, res);
                    }
                    break;
                case RfAdjustCommand.Adjust:
                    {
                        MeasurePointType parameter = 0;
                        byte probe = 0;
                        bool acquiredAdjust = false, measuringActive = false;
                        var validTime = DateTime.MinValue;

                        using (var ms = new MemoryStream(cmd.CommandData))
                        {
                            ms.Position = 3;
                            parameter = (MeasurePointType)ms.ReadBYTE();
                            probe = ms.ReadBYTE();
                            acquiredAdjust = ms.ReadBool();
                            measuringActive = ms.ReadBool();
                            validTime = ms.ReadDateTime();
                        }

                        var res = _main.AdjustDevice(cmd.DeviceId, probe, parameter, acquiredAdjust, measuringActive, validTime);

                        ResponseAdjustCommand(cmd, res);
                    }
                    break;
                case RfAdjustCommand.AcquireAdjust:
                    {
                        MeasurePointType parameter = 0;
                        byte probe = 0;
                        bool measuringActive = false;
                        DateTime validTime = DateTime.MinValue;
                        float refValue = float.NaN;

                        using (var ms = new MemoryStream(cmd.CommandData))
                        {
                            ms.Position = 3;
                            parameter = (MeasurePointType)ms.ReadBYTE();
                            probe = ms.ReadBYTE();
                            measuringActive = ms.ReadBool();
                            validTime = ms.ReadDateTime();
                            refValue = ms.ReadFloat();
                            ms.ReadFloat();
                            ms.ReadFloat();
                        }

                        // The constant true is passed alongside the reference value, and the time
                        // read from the data is forwarded.
                        var res = _main.AcquireAdjustDevice(cmd.DeviceId, probe, parameter, measuringActive, refValue, true, validTime);
                        ResponseAdjustCommand(cmd, res);
                    }
                    break;
                case RfAdjustCommand.DeleteUserAdjust:
                    {
                        MeasurePointType parameter = 0;
                        byte probe = 0;
                        bool measuringActive = false;
                        DateTime validTime = DateTime.MinValue;

                        using (var ms = new MemoryStream(cmd.CommandData))
                        {
                            ms.Position = 3;
                            parameter = (MeasurePointType)ms.ReadBYTE();
                            probe = ms.ReadBYTE();
                            measuringActive = ms.ReadBool();
                            validTime = ms.ReadDateTime();
                        }

                        var res = _main.DeleteAdjustDevice(cmd.DeviceId, probe, parameter, measuringActive, validTime);
                        ResponseAdjustCommand(cmd, res);
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// The whole entry is forwarded to the main controller. No answer is sent here.
        /// </summary>
        private void ProcessRFDeviceCommand(RequestCommandEntry cmd)
        {
            CLog.Instance.Write($"Processing RF Command: {cmd.CommandType} [Serial: {cmd.DeviceId} CommandID:{cmd.CommandId}]", LOG_CAT);
            _main.ProcessRfDeviceCommand(cmd);
        }

        private void ResponseCommand(RequestCommandEntry cmd, ResponseStatus status, byte[] data)
        {
            ResponseCommand(cmd.CommandId, cmd.Command, status, data);
        }

        /// <summary>
        /// A null result gives Error with no data. Any other result is sent as OK with its
        /// serialized parameters, even when its own Status reports a failure.
        /// </summary>
        private void ResponseAdjustCommand(RequestCommandEntry cmd, AdjustCommandResult? res)
        {
            if (res != null)
            {
                CLog.Instance.Write($"Adjust Command: {res.Command} Status: {res.Status} [ID:{cmd.CommandId}]", LOG_CAT);
                ResponseCommand(cmd, ResponseStatus.OK, res.SerializeReadParameter());
                return;
            }

            ResponseCommand(cmd, ResponseStatus.Error, []);
        }

        /// <summary>
        /// Every answer passes through here: it is logged and then sent through the current
        /// implementation, so switching implementation affects the next answer. Exceptions
        /// propagate to the caller.
        /// </summary>
        private void ResponseCommand(uint cmdId, byte type, ResponseStatus status, byte[] data)
        {
            var cmdType = (RfCommand)type;

            CLog.Instance.Write($"Responsing Command: {cmdType} [ID:{cmdId}, Status:{status}]", LOG_CAT);
            GetWebServiceImpl().CmdResponseCommand(cmdId, status, data);
        }
    }
}
