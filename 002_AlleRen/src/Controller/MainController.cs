/*
 * Coordinates the application's sub-controllers: database, web service, monitoring, discovery, RF
 * gateway and watchdog. They are created fresh before each start, started in a fixed order in the
 * control loop, and stopped once the abort event is set. Most public methods forward a call to the
 * sub-controller that owns the work. The web service, monitoring, RF gateway and watchdog
 * controllers receive this instance, so they reach each other through these methods rather than
 * directly. A configuration-changed event from the web service restarts monitoring. The class also
 * holds device-level actions such as Modbus configuration storage, application update, CA
 * certificate upload, serial and root password change, and logging of uncaught exceptions.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using AlleRen.Controller.Base;
using AlleRen.Model;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.OEMDevices;
using AlleRen.Model.WebService;
using static AlleRen.Model.WebService.RequestCommand;
using AlleRen.Tools;
using wDeviceWin.PortDrivers;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.RfInit;
using wDevicePortable.Wireless.DriverSimple;
using wExtDriverPortable.InputModule;
using wExtDriverPortable.Modbus;

namespace AlleRen.Controller;

public class MainController : BaseController
{
    /// <summary>
    /// Injected once through the constructor and handed to each new web-service controller, so it
    /// outlives stop/start cycles, unlike the sub-controllers below.
    /// </summary>
    private readonly WebServiceHttpClient _webServiceHttpClient;
    /// <summary>
    /// The sub-controller fields are null until OnBeforeStart and are reset to null in OnAfterStop,
    /// so the forwarding methods throw NullReferenceException if called outside a run.
    /// </summary>
    private DatabaseController _db;
    private WebServiceController _webService;
    private MonitoringController _monitoring;
    private DiscoveryServerController _discovery;
    private RFGatewayController _rfGateway;
    private WatchdogController _watchdog;
    protected override string LOG_CAT => "Main";
    /// <summary>
    /// Restarted at the end of every OnBeforeStart, so it measures time since the latest start, not
    /// since process launch.
    /// </summary>
    public Stopwatch StartupTime { get; } = new();

    public MainController(WebServiceHttpClient webServiceHttpClient)
    {
        _webServiceHttpClient = webServiceHttpClient;
    }

    protected override void OnBeforeStart()
    {
        Helper.SetLed("timer");

        // Global Exception Handling
        AppDomain.CurrentDomain.UnhandledException += DomainUnhandledException;
        // These three sources of otherwise lost exceptions all end in OnUncaughtException, which
        // only logs them and does not stop the application.
        TaskScheduler.UnobservedTaskException += UnobservedTaskException;
        IPExecutor.UnhandledException += UnhandledException;

        // New instances on every start mean no sub-controller state carries over from a previous
        // run.
        _db = new DatabaseController();
        _webService = new(this, _webServiceHttpClient);
        _monitoring = new(this);
        _discovery = new();
        _rfGateway = new(this);
        _watchdog = new(this);
        // Paired with the unsubscribe in OnAfterStop, so a controller that has been stopped no
        // longer reacts to configuration changes.
        _webService.IsConfigurationChanged += WebService_IsConfigurationChanged;

        StartupTime.Restart();
    }

    protected override void OnAfterStop()
    {
        // Unsubscribing before the field is cleared drops the handler while the web-service
        // reference still exists.
        _webService.IsConfigurationChanged -= WebService_IsConfigurationChanged;
        _db = null;
        _webService = null;
        _monitoring = null;
        _discovery = null;
        _rfGateway = null;
        _watchdog = null;
        Helper.SetLed("none");
    }

    protected override void ControlLoop()
    {
        CLog.Instance.Write($"Serial: {Settings.Instance.DeviceSerial}", LOG_CAT);

        // Start order runs from the database to the watchdog, and the LED switches to heartbeat
        // only after all six Start calls return.
        _db.Start();
        _webService.Start();
        _monitoring.Start();
        _discovery.Start();
        _rfGateway.Start();
        _watchdog.Start();
        Helper.SetLed("heartbeat");

        //Wait for app exit...
        AbortEvent.Wait();

        // Shutdown runs roughly in reverse start order, except that the watchdog is stopped last,
        // after the database.
        _rfGateway.Stop();
        _discovery.Stop();
        _monitoring.Stop();
        _webService.Stop();
        _db.Stop();
        _watchdog.Stop();
    }

    public bool SyncServerConfig(List<MonitoringConfig> serverConfigs)
    {
        // Returns the database controller's result unchanged, so the meaning of true and false is
        // set by SyncConfig.
        return _db.SyncConfig(serverConfigs);
    }

    public List<Device> LoadDevices() { return _db.LoadDevices(); }
    public void SaveDeviceValues(BaseDevice dev, DateTime timeStamp) { _db.SaveDeviceValues(dev, timeStamp); }
    public void SaveRFDeviceValues(wDevicePortable.Driver.Measurement.MeasurementData_Rf meas) { _db.SaveRFDeviceValues(meas); }
    public void SaveRemoteLogValues(List<Value> remoteData) { _db.SaveRemoteLogValues(remoteData); }
    public void SaveDeviceProperties(uint deviceId, byte[] data) { _db.SaveDevicePropertiees(deviceId, data); }
    public List<Value> GetAllDbValues(int devId, DateTime fromUnix, DateTime toUnix) { return _db.GetAllValues(devId, fromUnix, toUnix); }
    public List<RFValue> GetAllRfDbValues(uint serial, DateTime fromUnix, DateTime toUnix) { return _db.GetAllRfValues(serial, fromUnix, toUnix); }

    #region Modbus
    public List<string> GetModbusDevices() { return _db.GetModbusDevices(); }
    /// <summary>
    /// Looks the name up by position in a freshly read name list. With three stored devices, index
    /// 2 yields the third configuration and index 3 yields null.
    /// </summary>
    public ModbusDeviceConfig GetModbusDeviceConfig(int index)
    {
        var names = _db.GetModbusDevices();
        if (names.Count > index)
        {
            return GetModbusDeviceConfig(names[index]);
        }
        return null;
    }
    public byte[] GetModbusDeviceConfigBytes(string name)
    {
        // The stored JSON text is turned into ASCII bytes, one byte per character.
        var strConfig = _db.ReadModbusDevice(name);
        return Encoding.ASCII.GetBytes(strConfig);
    }
    public ModbusDeviceConfig GetModbusDeviceConfig(string name) { return Newtonsoft.Json.JsonConvert.DeserializeObject<ModbusDeviceConfig>(_db.ReadModbusDevice(name)); }
    /// <summary>
    /// The stored entry is chosen by name: an empty name adds a new entry under config.FileName; a
    /// different name renames the entry and then saves the content only if the rename returned
    /// exactly 1; a matching name overwrites in place. Only that last case pushes the new
    /// configuration into running monitoring. For example, name "A" with FileName "B" renames A to
    /// B, then saves under B.
    /// </summary>
    public bool SaveModbusDeviceConfig(string name, ModbusDeviceConfig config)
    {
        int res;
        var strConfig = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
        if (string.IsNullOrEmpty(name))
        {
            res = _db.AddModbusDevice(config.FileName, strConfig);
        }
        else if (name != config.FileName)
        {
            res = _db.RenameModbusDevice(name, config.FileName);
            if (res == 1) res = _db.SaveModbusDevice(config.FileName, strConfig);
        }
        else
        {
            res = _db.SaveModbusDevice(name, strConfig);
            _monitoring.UpdateModbusDeviceConfig(config);
        }
        // Success means the last database call returned a positive count. A failed rename
        // therefore returns false without any save being attempted.
        return res > 0;
    }
    public bool ImportModbusDeviceConfig(string name, ModbusDeviceConfig config)
    {
        // Unlike SaveModbusDeviceConfig, this stores under the given name regardless of
        // config.FileName and does not update running monitoring.
        var strConfig = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
        var res = _db.AddModbusDevice(name, strConfig);
        return res > 0;
    }
    public void DeleteModbusDeviceConfig(string name) { _db.DeleteModbusDevice(name); }
    public bool TestModbusConnection(string ipAddress)
    {
        // Each test builds a new client per call over the TCP_AutoClose port driver, so nothing
        // stays open between tests.
        var mb = new ModbusTCPClient(typeof(TCP_AutoClose), ipAddress, string.Empty, 1);
        return mb.TestConnection();
    }
    /// <summary>
    /// Reads one numeric input described by the measurepoint config. The string-item overload below
    /// does the same through ReadString.
    /// </summary>
    public float TestModbusDevice(ModbusMeasurepoint config, string ipAddress)
    {
        var mb = new UniversalModbusDevice(typeof(TCP_AutoClose), ipAddress, 1);
        return mb.ReadInput(config);
    }
    public string TestModbusDevice(ModbusDataItem config, string ipAddress)
    {
        var mb = new UniversalModbusDevice(typeof(TCP_AutoClose), ipAddress, 1);
        return mb.ReadString(config);
    }
    #endregion

    public List<DiscoverResult> DoDeviceDiscovery(MonitoringAddress discoveryAddr) { return _monitoring.DiscoveryDevices(discoveryAddr); }
    public bool SwitchDeviceRelais(uint devId, int relIdx, int relSet) { return _monitoring.SwitchRelais(devId, relIdx, relSet); }

    /// <summary>
    /// The result arrives through the callback together with the originating command, not as a
    /// return value.
    /// </summary>
    public void ReadDeviceLogDataAsync(RequestCommandEntry cmd, DateTime from, DateTime to, Action<RequestCommandEntry, List<Value>> callback)
    {
        _monitoring.ReadLogDataAsync(cmd, from, to, callback);
    }

    #region Ambo special : Properties, Adjustments and Camera

    public PropertyCommandResult ReadDeviceProperties(uint devId)
    {
        return _monitoring.ReadProperties(devId);
    }

    public PropertyCommandResult WriteDeviceProperties(uint devId, byte[] data)
    {
        return _monitoring.WriteProperties(devId, data);
    }

    public AdjustCommandResult ReadDeviceAdjustInfos(uint devId, byte prbIdx, MeasurePointType mpType)
    {
        return _monitoring.ReadAdjustInfos(devId, prbIdx, mpType);
    }

    public AdjustCommandResult AcquireDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, float refValue)
    {
        return _monitoring.AcquireDevice(devId, prbIdx, mpType, returnInfos, refValue);
    }

    public AdjustCommandResult DeleteAcquiredDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, byte ptIdx)
    {
        return _monitoring.DeleteAcquiredDevice(devId, prbIdx, mpType, returnInfos, ptIdx);
    }

    public AdjustCommandResult AdjustDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, bool delPoints, DateTime adjDate)
    {
        return _monitoring.AdjustDevice(devId, prbIdx, mpType, returnInfos, delPoints, adjDate);
    }

    public AdjustCommandResult AcquireAdjustDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, float refValue, bool delPoints, DateTime acqAdjDate)
    {
        return _monitoring.AcquireAdjustDevice(devId, prbIdx, mpType, returnInfos, refValue, delPoints, acqAdjDate);
    }

    public AdjustCommandResult DeleteAdjustDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, DateTime delDate)
    {
        return _monitoring.DeleteAdjustDevice(devId, prbIdx, mpType, returnInfos, delDate);
    }

    public byte[] GetWebCamImage(WebCamConfig config)
    {
        return _monitoring.GetWebCamImage(config);
    }

    #endregion
    public List<MonitoringController.IdName> GetSupportedDevices() { return _monitoring.GetSupportedDevices(); }

    /// <summary>
    /// Four entries come first with fixed display names. Every other enum value below 100 is then
    /// appended under its enum member name. A value of 100 or more is left out, and an id already
    /// in the list is not added twice.
    /// </summary>
    public List<MonitoringController.IdName> GetMeasurepointTypes()
    {
        var res = new List<MonitoringController.IdName>()
        {
            new() {Id = (ushort)MeasurePointType.Unknown, Name = "ADC/Unknown"},
            new() {Id = (ushort)MeasurePointType.Humidity, Name = "Humidity"},
            new() {Id = (ushort)MeasurePointType.Temperature, Name = "Temperature"},
            new() {Id = (ushort)MeasurePointType.WaterActivity, Name = "Water Activity"},
        };

        var mpt = Enum.GetValues<MeasurePointType>();
        foreach (var item in mpt)
        {
            // Checks the ids already collected, so the four fixed entries keep their display names
            // instead of being added again under the enum name.
            int cnt = res.Where(x => x.Id == (ushort)item).Count();
            if ((ushort)item < 100 && cnt == 0)
            {
                string name = Enum.GetName(typeof(MeasurePointType), item);
                res.Add(new MonitoringController.IdName() { Id = (ushort)item, Name = name });
            }
        }

        return res;
    }

    public DiscoveryServerController.EthConfig GetNetConfig() { return _discovery.GetNetConfig(); }
    public void SetNetConfig(DiscoveryServerController.EthConfig cfg) { _discovery.SetNetConfig(cfg); }

    public void SetWebInterfacePort(ushort port)
    {
        _webService.SetWebInterfacePort(port);

        //Path to the webservice can have changed... And I think this is the only indicator for user about which address to set in CampR WebService App!
        var addr = GetNetConfig().IPAddress.ToString();
        CLog.Instance.Write($"DeviceService Gateway URL: \"http://{addr}:{port}/wService/wService3.DeviceService.svc\"", LOG_CAT);
    }

    public void SetConnectWebServiceSettings(string ip, string path) { _webService.SetConnectWebService(ip, path); }
    public void ConfirmPairingCommand(uint cmdId) { _webService.ConfirmPairingCommand(cmdId); }
    public void SendUpdateDeviceData(DeviceUpdateCollectorData data) { _webService.SendDeviceDataUpdates(data); }
    public void SendUpdateRFDeviceData(DeviceUpdateRFData data) { _webService.SendRFDeviceDataUpdates(data); }
    public void SendRFCommandResponse(WebServiceCommand.ResponseStatus status, SimplePendingCommand cmd) { _webService.SendRFCommandResponse(status, cmd); }
    /// <summary>
    /// Both checks read the current IsSet state of the web service's flags, so the answer can
    /// change right after it is returned.
    /// </summary>
    public bool WebServiceIsConnected() { return _webService.IsConnected.IsSet; }
    public bool WebServiceIsEnabled() { return _webService.IsEnabled.IsSet; }
    public void SetRequestRFAssignments(bool enable) { _webService.SetRequestRFAssignments(enable); }
    public void SendLocalLoggedRFData(RequestCommandEntry cmd, List<RFValue> validLocalData) { _webService.SendLocalLoggedRFData(cmd, validLocalData); }

    /// <summary>
    /// Only a true argument triggers the stop and start of monitoring. A false argument is ignored.
    /// </summary>
    private void WebService_IsConfigurationChanged(object sender, bool changed)
    {
        if (changed)
        {
            _monitoring.Stop();
            _monitoring.Start();
        }
    }

    #region RFGatewayII
    public void UpdateRFConfig(RFGatewayController.GatewayRfConfig rfCfg) { _rfGateway.SetRFConfig(rfCfg); }
    public void StartRFDeviceInit(uint commandId, bool enabled, int endTimeTicks) { _rfGateway.StartDeviceInit(commandId, enabled, endTimeTicks); }
    public void OnRfDeviceInitRequestReceived(uint openCmdId, RfInitRequestData data) { _webService.SendRfDeviceInitRequestData(openCmdId, data); }
    public bool SendRFDeviceInitData(uint serial, byte addr, ushort interval, byte waitBeforeListen, byte receiveDuration) { return _rfGateway.SendRFDeviceInitData(serial, addr, interval, waitBeforeListen, receiveDuration); }
    public void SetRFAssignment(byte address, uint serial, bool enabled, ushort interval) { _rfGateway.SetAssigment(address, serial, enabled, interval); }
    public void ProcessRfDeviceCommand(RequestCommandEntry cmd)
    {
        // ForwardRF goes through SendDeviceCommand, and both "AtOnce" modes go through
        // SendDeviceCommandAtOnce. Any other mode falls through the switch and nothing is sent.
        switch (cmd.GatewayModeType)
        {
            case RequestCommandEntry.EGatewayModeType.ForwardRF:
                _rfGateway.SendDeviceCommand(cmd);
                break;
            case RequestCommandEntry.EGatewayModeType.ForwardRFAtOnceWithAns:
            case RequestCommandEntry.EGatewayModeType.ForwardRFAtOnceNoAns:
                _rfGateway.SendDeviceCommandAtOnce(cmd);
                break;
        }
    }

    public object GetRFDebugObject() { return _rfGateway.GetDebugObject(); }
    #endregion

    #region Watchdog functionality
    /// <summary>
    /// A controller type that has no watchdog entry is ignored. A known one is marked active and
    /// stamped with the current UTC time.
    /// </summary>
    public void HandleWatchdogUpdate(string controllerType)
    {
        if (_watchdog.ControllerWatchdogs.ContainsKey(controllerType))
        {
            var watchdogInfo = _watchdog.ControllerWatchdogs[controllerType];
            watchdogInfo.IsControllerActive = true;
            watchdogInfo.LastWatchdogTime = DateTime.UtcNow;
        }
    }
    #endregion

    #region Misc
    public bool IsNoDeviceConfigured()
    {
        return (_monitoring.IsNoDeviceConfigured());
    }

    public bool IsDeviceConnected()
    {
        return _monitoring.IsDeviceConnected();
    }

    public void StopMonitoring()
    {
        _monitoring.Stop();
    }

    public void RestartConverter()
    {
        CLog.Instance.Write($"Manual RMS-Converter restart!", LOG_CAT);
        Helper.RestartConverterSoftware();
    }

    /// <summary>
    /// Does nothing outside Linux. The package is written as update.zip next to the executable,
    /// replacing any old one, and extracted with the package password into a tmp_update folder that
    /// is cleared first. The zip is then deleted and update.sh is launched there through /bin/sh.
    /// Any failure is routed to the uncaught-exception logger instead of being rethrown.
    /// </summary>
    public void UpdateApplication(byte[] updateData)
    {
        if (!Helper.IsLinux) return;
        try
        {
            var zipPath = Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
            zipPath = Path.Combine(zipPath, "update.zip");
            if (File.Exists(zipPath)) File.Delete(zipPath);

            File.WriteAllBytes(zipPath, updateData);

            var rootPath = Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
            rootPath = Path.Combine(rootPath, "tmp_update");
            if (Directory.Exists(rootPath)) Directory.Delete(rootPath, true);

            using (var zFile = new Ionic.Zip.ZipFile(zipPath))
            {
                zFile.Password = "<update-package-password>";
                zFile.ExtractAll(rootPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
            }

            File.Delete(zipPath);

            var fileName = Path.Combine(rootPath, @"update.sh");
            var info = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = "/bin/sh",
                Arguments = fileName,
                WorkingDirectory = rootPath,
                UseShellExecute = false
            };

            // Disposing the Process object only releases its handle. The script keeps running, and
            // nothing waits for it to finish.
            using (var p = new Process())
            {
                p.StartInfo = info;
                p.Start();
            }

            // Logged once the script has been launched, before the script's own outcome is known.
            CLog.Instance.Write($"RMS-Converter update successful!", LOG_CAT);
        }
        catch (Exception ex)
        {
            UnhandledException(this, ex);
        }
    }

    /// <summary>
    /// Does nothing outside Linux. The certificate name's extension is forced to .crt, and the file
    /// is written into a fixed CA folder, replacing any file of the same name. After writing, the
    /// update script is run.
    /// </summary>
    public void UploadCertificate(byte[] binaryData, string certName)
    {
        if (!Helper.IsLinux) return;
        try
        {
            var dataFolder = "/usr/share/ca-certificates/alleren";
            if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
            var baseFolder = Path.GetFullPath(dataFolder);
            dataFolder = Path.GetFullPath(Path.Combine(baseFolder, Path.ChangeExtension(certName, ".crt")));
            // The resolved path must lie inside the base folder. For example, "../x" resolves to
            // the parent folder's x.crt, fails the prefix check, and is only logged.
            if (!dataFolder.StartsWith(Path.TrimEndingDirectorySeparator(baseFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                CLog.Instance.Write($"Error copy ca-certificate. Invalid name: {certName}", LOG_CAT);
                return;
            }
            using (var stream = new FileStream(dataFolder, FileMode.Create, FileAccess.Write))
            {
                stream.Write(binaryData, 0, binaryData.Length);
            }
            if (File.Exists(dataFolder))
            {
                CLog.Instance.Write($"CA-certificate copied. File: {dataFolder}", LOG_CAT);
                Helper.StartProcessSilent("/bin/sh", "updateca.sh", false, 0, true);
            }
            else
            {
                CLog.Instance.Write($"Error copy ca-certificate. Dest.: {dataFolder}", LOG_CAT);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the caller gets no signal that the upload
            // failed.
            CLog.Instance.Write($"Error copy ca-certificate -> {ex.Message}", LOG_CAT);
        }
    }

    /// <summary>
    /// The serial must be saved before ChangeRootPW runs, because the password is derived from
    /// Settings.Instance.DeviceSerial. The network configuration is checked last.
    /// </summary>
    public void SetSerial(uint sn)
    {
        Settings.Instance.DeviceSerial = sn;
        Settings.Instance.Save();

        ChangeRootPW();

        _discovery.CheckNetConfig();
    }

    public void CheckNetConfig()
    {
        _discovery.CheckNetConfig();
    }

    public void SetMeasurePointLimit(int mpl)
    {
        Settings.Instance.MaxMeasurePoints = mpl;
        Settings.Instance.Save();
    }

    /// <summary>
    /// MaxMeasurePoints is clamped to 255 before Convert.ToByte, which would otherwise throw
    /// OverflowException. For example, 300 is reported as 255.
    /// </summary>
    public ConverterPropertiesV3 GetConverterProperties()
    {
        var p = new ConverterPropertiesV3()
        {
            MeasurepointLimit = Convert.ToByte(Math.Min(Settings.Instance.MaxMeasurePoints, 255)),
            IP = _discovery.GetNetConfig().IPAddress,
            MAC = Helper.GetMACAddress(),
            FirmwareVersion = Helper.GetFirmwareVersionUShort()
        };
        return p;
    }

    /// <summary>
    /// A running RF controller counts as available without a port lookup. Otherwise exactly one
    /// matching dongle must be found, signalled by a non-null port.
    /// </summary>
    public bool IsAmber8665ModuleAvailable()
    {
        if (_rfGateway.RfControllerRunning) return true;

        var port = GetAmber8665PortAddress();
        return port != null;
    }
    
    public static string GetAmber8665PortAddress()
    {
        // Linux uses the RS232 lookup, other platforms the USB FTDI lookup. Both return null when
        // no single dongle matches.
        return Helper.IsLinux ? RS232.GetExactlyOneAmb8665DongleLinuxBeaglebord() : USB_FTDI.GetExactlyOneAmb8665Dongle();
    }

    /// <summary>
    /// Uses a new client per call with a 60-second timeout and buffers the whole body in memory.
    /// Any failure, including a timeout or an HTTP error, returns null, so callers must check for
    /// null.
    /// </summary>
    public async Task<byte[]> DownloadFile(string addr)
    {
        try
        {
            using var httpClient = WebServiceHttpClient.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(60);
            await using var stream = await httpClient.GetStreamAsync(addr);
            await using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            await stream.FlushAsync();
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }
    #endregion

    #region Helper function for RFConverter
    /// <summary>
    /// Reports the RF-capable converter type only while the RF module check succeeds, so the value
    /// can change between calls.
    /// </summary>
    public byte GetMyDevType()
    {
        return 
            IsAmber8665ModuleAvailable()
            ? ((byte)BasicDeviceType.ConverterWithRF) 
            : ((byte)BasicDeviceType.Converter);
    }

    public static bool IsRfDevTypeConverter(byte devType)
    {
        return devType == (byte)BasicDeviceType.ConverterWithRF;
    }

    /// <summary>
    /// Does nothing outside Linux. The new password is written twice to passwd's standard input,
    /// once as the entry and once as the confirmation, and the method blocks until passwd exits.
    /// </summary>
    private static void ChangeRootPW()
    {
        if (Helper.IsLinux)
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = "passwd",
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true
            };
            proc.Start();
            var newPW = GenRootPW();
            proc.StandardInput.WriteLine(newPW);
            proc.StandardInput.WriteLine(newPW);
            proc.WaitForExit();
        }
    }

    /// <summary>
    /// Joins a fixed prefix with the current serial and reverses the characters, so the serial's
    /// digits come first, backwards. For example, serial 4711 starts the result with "1174".
    /// </summary>
    private static string GenRootPW()
    {
        char[] charArray = $"<root-pw-prefix>{Settings.Instance.DeviceSerial}".ToCharArray();
        Array.Reverse(charArray);
        return new string(charArray);
    }
    #endregion

    #region Exception handling
    private void DomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        OnUncaughtException(e.ExceptionObject);
    }

    private void UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        OnUncaughtException(e.Exception);
    }

    private void UnhandledException(object sender, Exception e)
    {
        OnUncaughtException(e);
    }

    /// <summary>
    /// Only logs. A failure while logging is swallowed so the handler itself never throws from
    /// inside an exception event.
    /// </summary>
    private void OnUncaughtException(object ex)
    {
        try
        {
            var msg = $"Unhandled Exception: ({ex})";
            CLog.Instance.Write(msg, LOG_CAT);
        }
        catch
        {
        }
    }
    #endregion
}
