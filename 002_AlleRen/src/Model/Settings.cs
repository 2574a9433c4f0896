/*
 * Holds the application's persisted configuration as one lazily created, process-wide object. The
 * first read of Instance runs Load. Load deserializes the compressed file in the application's
 * base directory or, if the file is absent, writes one with the constructor defaults.
 * ApplyExternalSettings then overlays values from an optional settings.json and from prefixed
 * environment variables, which are read once into a shared static. The same overlay picks the
 * software-trial serial, applies license data and passes the OPC UA config file names to the
 * monitoring instance. Save writes the current values and re-runs the overlay.
 */
using Microsoft.Extensions.Configuration;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using wDevicePortable.PlattformImplementations.OSImpl;
using static AlleRen.Controller.MainController;

namespace AlleRen.Model
{
    public sealed class Settings
    {
        /// <summary>
        /// These defaults are used when no file exists or it cannot be read; MaxMeasurePoints stays
        /// 10 until a parsed license replaces it.
        /// </summary>
        public Settings()
        {
            DeviceSerial = 0;
            DeviceId = 0;
            AESKey = null;
            MaxMeasurePoints = 10;
            WebServiceAddress = ROCLOUDSERVER;
            WebServicePath = DEFAULTPATH;
            WebServiceHttps = true;
            DeviceServiceGateway = true;
            CustomNTPServers = string.Empty;
            DefaultUser = "brasatra";
            DefaultPassword = "<default-password>";
            WebUserName = "brasatra";
            WebUserPassword = "<default-password>";
            AutoRespondPairingCommand = false;
            UseConverterPropertiesV2 = false;
        }

        public static readonly string ROCLOUDSERVER = "rms.brasatra.example";
        public static readonly string DEFAULTPATH = "wService/wService3.DeviceService.svc";

        /// <summary>
        /// Bound from settings.json and RMS_CONVERTER_ environment variables; a null flag means the
        /// key was not given, so the current value is kept, while an explicit false still
        /// overrides.
        /// </summary>
        private class ExternalSettings
        {
            public string License { get; init; }
            public string WebServiceAddress { get; init; }
            public string WebServicePath { get; init; }
            public bool? WebServiceHttps { get; init; }
            public bool? DeviceServiceGateway { get; init; }
            public bool? AutoRespondPairingCommand { get; init; }
            public bool? UseConverterPropertiesV2 { get; init; }
            public string OpcUaConfigFile { get; init; }
            public string OpcUaEventConfigFile { get; init; }
        }
        /// <summary>
        /// Static and shared by every Settings object. It is filled once and never reloaded, so
        /// later edits to settings.json or the environment are not seen during this process.
        /// </summary>
        private static ExternalSettings _settingsExternal;

        public static Settings Instance // singleton pattern: https://csharpindepth.com/articles/singleton
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each running Load.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = Load();
                        }
                    }
                }
                return _instance;
            }
        }

        public uint DeviceSerial { get; set; }
        public uint DeviceId { get; set; }
        public int MaxMeasurePoints { get; set; }

        public bool IsCloudServer
        {
            get
            {
                // A null address yields false through the null-conditional, and a difference in
                // letter case alone still counts as the cloud server.
                return WebServiceAddress?.Equals(ROCLOUDSERVER, StringComparison.OrdinalIgnoreCase) == true;
            }
        }
        public string WebServiceAddress { get; set; }
        public string WebServicePath { get; set; }
        public bool WebServiceHttps { get; set; }
        public string WebServiceScheme { get => WebServiceHttps ? "https" : "http"; }
        public bool DeviceServiceGateway { get; set; }
        public string CustomNTPServers { get; set; }


        public string DefaultUser { get; set; }          // neccesary for RODynamicLineDevice and AmbientSensors
        public string DefaultPassword { get; set; }      // neccesary for RODynamicLineDevice and AmbientSensors

        public string WebUserName { get; set; }          // web dashboard login
        public string WebUserPassword { get; set; }      // web dashboard login

        public byte[] AESKey { get; set; }
        public bool AutoRespondPairingCommand { get; set; }
        public bool UseConverterPropertiesV2 { get; set; }

        public uint RPC { get => GetRPC(); }

        #region internal properties
        [JsonIgnore]
        internal bool IsSoftwareTrial { get; private set; }
        #endregion

        #region private variables
        public static readonly string FILENAME = "alleren.cfg";

        private static readonly object _syncRoot = new();
        private static volatile Settings _instance = null;

        /// <summary>
        /// Keeps one trial serial per object, so each Save, which re-runs ApplyExternalSettings,
        /// reuses it instead of drawing a new random serial.
        /// </summary>
        private uint? _softwareTrialSerial = null;

        private uint _rPCMAC = 0;
        #endregion



        #region Load and Save Members

        private static Settings Load()
        {
            string path = System.IO.Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
            path = System.IO.Path.Combine(path, FILENAME);

            if (!System.IO.File.Exists(path))
            {
                var settings = new Settings();
                // Save also runs ApplyExternalSettings, so the returned defaults already carry the
                // external overrides.
                settings.Save();
                return settings;
            }
            else
            {
                try
                {
                    var settings = XMLSerialization.XMLDeSerialize<Settings>(true, System.IO.File.ReadAllBytes(path));  // compress
                    settings.ApplyExternalSettings();
                    return settings;
                }
                catch
                {
                    // The existing file is left untouched so its stored values are kept.
                    var settings = new Settings();
                    // The overlay still runs, so license, trial and environment values apply even
                    // when the file cannot be read.
                    settings.ApplyExternalSettings();
                    return settings;
                }


            }
        }

        public void Save()
        {
            string path = System.IO.Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
            path = System.IO.Path.Combine(path, FILENAME);

            // By this point overridden values are already on this object, so they are written into
            // the file too.
            System.IO.File.WriteAllBytes(path, XMLSerialization.XMLSerialize(true, (object)this));  // compress

            ApplyExternalSettings();
        }

        private void ApplyExternalSettings()
        {
            // Returning here also skips the trial, license and OPC UA steps below.
            if (Tools.Helper.RunningIntegrationTest)
            {
                return; // Do not use external settings in integration tests
            }

            if (_settingsExternal == null)
            {
                lock (_syncRoot)
                {
                    if(_settingsExternal == null)
                    {
                        // Environment variables are added after the JSON file, so a key present in
                        // both takes the environment value; RMS_CONVERTER_WebServicePath binds to
                        // WebServicePath once the prefix is stripped.
                        IConfigurationRoot config = new ConfigurationBuilder()
                            .AddJsonFile("settings.json", true)
                            .AddEnvironmentVariables("RMS_CONVERTER_")
                            .Build();

                        // Get can return null when no source supplies a matching key, which is why
                        // every read below uses ?.
                        _settingsExternal = config.Get<ExternalSettings>();
                    }
                }
            }

            // A blank or whitespace-only string counts as not set and leaves the stored value
            // unchanged.
            if (!string.IsNullOrWhiteSpace(_settingsExternal?.WebServiceAddress))
            {
                WebServiceAddress = _settingsExternal.WebServiceAddress;
            }
            if (!string.IsNullOrWhiteSpace(_settingsExternal?.WebServicePath))
            {
                WebServicePath = _settingsExternal.WebServicePath;
            }
            if (_settingsExternal?.WebServiceHttps != null)
            {
                WebServiceHttps = _settingsExternal.WebServiceHttps.Value;
            }
            if (_settingsExternal?.AutoRespondPairingCommand != null)
            {
                AutoRespondPairingCommand = _settingsExternal.AutoRespondPairingCommand.Value;
            }
            if (_settingsExternal?.UseConverterPropertiesV2 != null)
            {
                UseConverterPropertiesV2 = _settingsExternal.UseConverterPropertiesV2.Value;
            }

            #region License Application and Software Trial
            IsSoftwareTrial = SoftwareTrial.IsApplicable(Tools.Helper.IsRunningAsSoftware, _settingsExternal?.License);
            if (IsSoftwareTrial)
            {
                // ??= draws a random serial in 99000001–99000099 only on the first trial call.
                _softwareTrialSerial ??= SoftwareTrial.GenerateSerial();
                DeviceSerial = _softwareTrialSerial.Value;
            }
            Model.Monitoring.OpcUa.OpcUaMonitoring.Instance.LoadConfigurationFile(_settingsExternal?.OpcUaConfigFile);
            Model.Monitoring.OpcUa.OpcUaMonitoring.Instance.LoadEventConfigurationFile(_settingsExternal?.OpcUaEventConfigFile);
            // A license that parses overrides the serial and the point limit. The trial applies
            // only when no license string is present, so the trial block and this block never both
            // set DeviceSerial.
            if (!string.IsNullOrWhiteSpace(_settingsExternal?.License))
            {
                Tools.LicenseParser.LicenseData licenseData = Tools.LicenseParser.ParseLicenseKey(_settingsExternal.License);
                if (licenseData != null)
                {
                    DeviceSerial = licenseData.Serial;
                    MaxMeasurePoints = licenseData.MaxMeasurePoints;

                    // The gateway is on only if the license allows it and the external flag is
                    // explicitly true; a missing flag counts as false and overrides the stored
                    // value.
                    DeviceServiceGateway = licenseData.DeviceServiceGateway && (_settingsExternal.DeviceServiceGateway ?? false);
                }
            }
            #endregion
        }


        private uint GetRPC()
        {
            // Zero marks "not yet computed", so a derived value of exactly 0 is recomputed on
            // every read.
            if (_rPCMAC == 0)
            {
                byte[] mac = Tools.Helper.GetMACAddress().GetAddressBytes();

                // ~ promotes the byte to int and the byte cast keeps the low 8 bits; e.g. mac[0] =
                // 0x12 gives ~0x12 = -19, which becomes 0xED.
                byte b3 = (byte)~mac[0];

                // The sum can be negative, and C# % keeps the sign; e.g. mac[1] = 0x10 and mac[2]
                // = 0x05 give -17 + 5 = -12, -12 % 255 = -12, and the cast gives 0xF4.
                byte b2 = (byte)((~mac[1] + mac[2]) % 255);

                byte b1 = (byte)~mac[3];

                byte b0 = (byte)((~mac[2] + mac[5]) % 255);

                // BitConverter uses the machine's byte order, so on little-endian hardware b3
                // becomes the lowest byte; the MAC must supply at least six bytes.
                _rPCMAC = BitConverter.ToUInt32(new byte[] { b3, b2, b1, b0 }, 0);
            }
            return _rPCMAC;

        }
        #endregion
    }
}
