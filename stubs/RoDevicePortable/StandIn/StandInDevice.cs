// Stand-in for the devices behind the maker's driver library: A3000-family transmitters (HP23, PF4, PF5, CRP1, HygroClip, HF5)
// and HygroLog loggers (NT, NT-F, Flex) on serial servers reached over TCP. A device exists only where the JSON file named by
// RODEVICE_STANDIN_FILE describes one at a port address and bus address; its state lives as long as the process.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.HP23;
using RoDevicePortable.Driver.A3000.HygroClip;
using RoDevicePortable.Driver.A3000.PF5;
using RoDevicePortable.Driver.HygroLog;
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using static RoDevicePortable.PortDriver.AsciiProtocoll;

namespace RoDevicePortable.StandIn
{
    internal class StandInDevice
    {
        public const string FileVariable = "RODEVICE_STANDIN_FILE";
        private const int LoggerInputs = 8;
        private static readonly object Sync = new();
        private static readonly Dictionary<string, StandInDevice> Devices = new();
        private static readonly JsonSerializer Json =
            JsonSerializer.Create(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        private static string _loadedFile;

        public class LogFile
        {
            public string FileName;
            public int ProbeNr;
            public DateTime CreationTime, WriteTime;
            public List<HLNTLogFile.HLNTLogFileContent.DataEntry> Data = new();
        }

        public string Family = "HYGROCLIP";
        // One JSON object per record kind; types named "X_Part" are views on the record "X".
        private readonly JObject _state = new();
        private readonly Dictionary<int, StandInDevice> _routes = new();
        private StandInDevice _parent;
        private int _probe;
        private bool _derivedMeasurement;
        private TimeSpan _clockOffset;
        private DateTime? _hp23Next;
        private readonly DateTime?[] _next = new DateTime?[LoggerInputs];
        private readonly LogFile[] _current = new LogFile[LoggerInputs];
        private readonly bool[] _stopped = new bool[LoggerInputs];
        private List<LogFile> _files = new();

        private DateTime Now => DateTime.UtcNow + _clockOffset;
        private bool IsLogger => Family.StartsWith("Hygro");

        /// <summary>A host without port is reached on the serial server's port 2101.</summary>
        public static string PortKey(string port) => string.IsNullOrEmpty(port) || port.Contains(':') ? port ?? string.Empty : port + ":2101";

        /// <summary>Runs one request against the device at the address (or the probe behind it); Timeout where none answers.</summary>
        public static Code Call(string port, int address, bool viaProbe, int probe, Func<StandInDevice, Code> request)
        {
            lock (Sync)
            {
                var file = Environment.GetEnvironmentVariable(FileVariable);
                if (!string.IsNullOrEmpty(file) && file != _loadedFile)
                {
                    foreach (JObject d in JArray.Parse(File.ReadAllText(file)))
                        Devices[PortKey((string)d["Port"]) + "#" + (int)d["Address"]] = FromDescription(d);
                    _loadedFile = file;
                }
                if (!Devices.TryGetValue(PortKey(port) + "#" + address, out var dev) || (viaProbe && (dev = dev.Route(probe)) == null))
                    return Code.Timeout;
                dev.Refresh();
                return request(dev);
            }
        }

        private static StandInDevice FromDescription(JObject d)
        {
            var dev = new StandInDevice { Family = (string)d["Family"] ?? "HYGROCLIP", _files = d["LogFiles"]?.ToObject<List<LogFile>>() ?? new() };
            foreach (var p in d.Properties().Where(p => p.Value is JObject && p.Name != "Routes"))
                dev._state[p.Name] = p.Value.DeepClone();
            foreach (var r in (d["Routes"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var route = FromDescription((JObject)r.Value);
                route._parent = dev;
                route._probe = int.Parse(r.Name);
                route._derivedMeasurement = route._state["DeviceMeasurement"] == null;
                dev._routes[route._probe] = route;
            }
            var clock = (DateTime?)d.SelectToken("HP23Status.DeviceTime") ?? (DateTime?)d.SelectToken("HLNTStatus.Time");
            if (clock != null)
                dev._clockOffset = clock.Value.ToUniversalTime() - DateTime.UtcNow;
            if (dev.IsLogger)
            {
                // A logger always reports all its inputs, used or not; the last one is the digital/analog input.
                dev.Pad("HygroLogMeasurement", "Probes", i => new JObject
                {
                    ["Type"] = i == LoggerInputs - 1 ? "AnalogInput" : "Analog", ["Value1"] = float.NaN, ["Value2"] = float.NaN,
                    ["Value1Status"] = new JObject { ["Value"] = 1 }, ["Value2Status"] = new JObject { ["Value"] = 1 }
                });
                dev.Pad("HLNTLogConfig", "InputLogSettings", _ => new JObject());
                dev.Pad("HLNTStatus", "Probes", _ => new JObject());
            }
            return dev;
        }

        private void Pad(string record, string list, Func<int, JObject> item)
        {
            var items = (JArray)(Record(record)[list] ??= new JArray());
            while (items.Count < LoggerInputs)
                items.Add(item(items.Count));
        }

        /// <summary>A probe reached through the device (HCC or logger) is a device of its own, created when first addressed.</summary>
        private StandInDevice Route(int probe)
        {
            if (!_routes.ContainsKey(probe) && probe < (IsLogger ? Get<HygroLogMeasurement>().Probes.Count : Get<DeviceMeasurement>().Probe.Count))
                _routes[probe] = new StandInDevice { _parent = this, _probe = probe, _derivedMeasurement = true };
            return _routes.GetValueOrDefault(probe);
        }

        private JObject Record(string name) => (JObject)(_state[name] ??= new JObject());
        private JObject Record(Type type) => Record(type.Name.Split('_')[0]);

        private void Fill(object obj)
        {
            using var reader = Record(obj.GetType()).CreateReader();
            Json.Populate(reader, obj);
        }

        private T Get<T>() where T : new()
        {
            var obj = new T();
            Fill(obj);
            return obj;
        }

        private void Put(object obj) => Record(obj.GetType()).Merge(JObject.FromObject(obj, Json),
            new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });

        /// <summary>Brings clock, probe reading and loggers up to the present before the device answers.</summary>
        private void Refresh()
        {
            var now = Now;
            Record("HP23Status")["DeviceTime"] = now;
            Record("HLNTStatus")["Time"] = now;
            if (_derivedMeasurement)
                _state["DeviceMeasurement"] = JObject.FromObject(new DeviceMeasurement { Probe = { _parent.ProbeReading(_probe) } }, Json);
            if (Family == "HP23")
                LogHp23(now);
            if (IsLogger)
                LogInputs(now);
        }

        private DeviceMeasurement.ProbeData ProbeReading(int probe)
        {
            if (!IsLogger)
                return Get<DeviceMeasurement>().Probe[probe];
            var p = Get<HygroLogMeasurement>().Probes[probe];
            return new DeviceMeasurement.ProbeData { Humi = p.Value1, Temp = p.Value2, HumiUnit = "%rh", TempUnit = "°C" };
        }

        private void LogHp23(DateTime now)
        {
            var s = Get<HP23LogSettings>();
            if (s.Status != HP23LogSettings.eLogStatus.Enable || s.Mode != HP23LogSettings.eLogMode.Run || s.Intervall <= TimeSpan.Zero)
            {
                _hp23Next = null;
                return;
            }
            var probes = Get<DeviceMeasurement>().Probe;
            float Value(int p, bool on, bool humi) => on && p < probes.Count ? (humi ? probes[p].Humi : probes[p].Temp) : float.NaN;
            var entries = (JArray)(Record("HP23LogFile")["Entries"] ??= new JArray());
            for (var t = _hp23Next ?? now; t <= now; t += s.Intervall)
            {
                var entry = new HP23LogFile.LogEntry { Timestamp = t };
                entry.Values.AddRange(new[] { Value(0, s.Probe1Humi, true), Value(0, s.Probe1Temp, false), Value(1, s.Probe2Humi, true), Value(1, s.Probe2Temp, false) });
                entries.Add(JObject.FromObject(entry, Json));
                _hp23Next = t + s.Intervall;
            }
        }

        private void LogInputs(DateTime now)
        {
            var config = Get<HLNTLogConfig>();
            var probes = Get<HygroLogMeasurement>().Probes;
            var newFile = false;
            for (var i = 0; i < Math.Min(LoggerInputs, Math.Min(config.InputLogSettings.Count, probes.Count)); i++)
            {
                var c = config.InputLogSettings[i];
                if (_stopped[i] || c.Interval <= TimeSpan.Zero || !(c.SaveHumi || c.SaveTemp) || c.StartTime > now)
                    continue;
                for (var t = _next[i] ?? now; t <= now && t < c.StopTime; t += c.Interval)
                {
                    if (_current[i] == null || t >= c.NextFile)
                    {
                        _files.Add(_current[i] = new LogFile { FileName = $"P{i + 1}_{t:yyyyMMdd_HHmmss}.log", ProbeNr = i + 1, CreationTime = t });
                        newFile |= t >= c.NextFile;
                        c.NextFile = t >= c.NextFile ? t.AddDays(7) : c.NextFile;
                    }
                    var values = new List<float>();
                    if (c.SaveHumi) values.Add(probes[i].Value1);
                    if (c.SaveTemp) values.Add(probes[i].Value2);
                    _current[i].Data.Add(new HLNTLogFile.HLNTLogFileContent.DataEntry { TimeStamp = t, Values = values.ToArray() });
                    _current[i].WriteTime = t;
                    _next[i] = t + c.Interval;
                }
            }
            if (newFile)
                Put(config);
        }

        public Code Read(object obj)
        {
            Fill(obj);
            return Code.NoError;
        }

        public Code Write(object obj)
        {
            if (obj is DeviceAdjust adjust && !Adjust(adjust))
                return Code.Rejected;
            Put(obj);
            if (obj is HP23WriteTime time)
                _clockOffset = time.Time.ToUniversalTime() - DateTime.UtcNow;
            if (obj is HP23LogSettings)
                _hp23Next = Now;
            if (obj is HLNTLogConfig)
            {
                // A new log configuration restarts logging on every input, each in a new file.
                var config = Get<HLNTLogConfig>();
                Array.Clear(_stopped);
                Array.Clear(_current);
                for (var i = 0; i < config.InputLogSettings.Count; i++)
                {
                    var start = config.InputLogSettings[i].StartTime > Now ? config.InputLogSettings[i].StartTime : Now;
                    config.InputLogSettings[i].NextFile = start.AddDays(7);
                    if (i < LoggerInputs)
                        _next[i] = start;
                }
                Put(config);
            }
            return Code.NoError;
        }

        /// <summary>Humidity points are acquired into the sensor data and taken over (count cleared) when saved.</summary>
        private bool Adjust(DeviceAdjust adjust)
        {
            if (adjust.Parameter != DeviceAdjust.eAdjParameter.Humi)
                return true;
            var sensor = Get<HygroClipSensorData>();
            if (adjust.Action == DeviceAdjust.eAdjAction.SaveAcquiredValues)
                sensor.AquireCount = 0;
            else if (adjust.Action == DeviceAdjust.eAdjAction.Acquire)
            {
                var probe = Get<DeviceMeasurement>().Probe.FirstOrDefault();
                if (probe == null || sensor.AquireCount >= sensor.NominalValues.Length)
                    return false;
                sensor.NominalValues[sensor.AquireCount] = (ushort)Math.Round(adjust.RefValue * 100);
                sensor.RawValues[sensor.AquireCount] = (ushort)Math.Round(probe.Humi * 100);
                sensor.TemperatureValues[sensor.AquireCount] = (short)Math.Round(probe.Temp * 100);
                sensor.AquireCount++;
            }
            Put(sensor);
            return true;
        }

        /// <summary>Test commands: 21 switches a relay ("value;" or "relay;value"), 29+n the HP23 relay n, 51-54 the PF5 pressure adjustment.</summary>
        public Code Test(object command)
        {
            var cmd = JObject.FromObject(command);
            var number = (int)cmd["Number"];
            var p = ((string)cmd["Parameter"] ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => float.TryParse(x, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : float.NaN).ToArray();
            if (number == 21 && p.Length > 0)
                return SwitchRelay(p.Length > 1 ? (int)p[0] : 0, p[^1]);
            if (Family == "HP23" && number >= 29 && p.Length > 0)
                return SwitchRelay(number - 29, p[0]);
            if (Family == "PF5" && number is >= 51 and <= 54)
                AdjustPf5(number, p);
            return Code.NoError;
        }

        private Code SwitchRelay(int relay, float value)
        {
            var meas = Get<DeviceMeasurement>();
            if (relay < 0 || relay >= meas.Relais.Count)
                return Code.Rejected;
            meas.Relais[relay].Value = value;
            Put(meas);
            return Code.NoError;
        }

        private void AdjustPf5(int number, float[] p)
        {
            var acquired = Get<PF5AcquiredDataUser>();
            var user = Get<PF5LookUpUserAdjust>();
            var pressure = Get<DeviceMeasurement>().Probe.FirstOrDefault(x => x.Type == DeviceMeasurement.ProbeData.ProbeType.PressureProbe)?.Humi ?? float.NaN;
            if (number == 51 && p.Length > 1)
                acquired.AcquiredPoints.Add(new AcquiredPoint { ReferenceValue = p[1], MeasuredValue = pressure });
            if (number == 52 || (number == 51 && p.Length > 1 && p[0] == 1))
                user.Entries = acquired.AcquiredPoints.Select(a => new LookUpEntry { Value = a.ReferenceValue }).ToList();
            if (number == 52 && p.Length > 0 && p[0] == 1)
                acquired.AcquiredPoints.Clear();
            if (number == 53 && p.Length > 0 && p[0] >= 1 && p[0] <= acquired.AcquiredPoints.Count)
                acquired.AcquiredPoints.RemoveAt((int)p[0] - 1);
            if (number == 53 && p.Length > 0 && p[0] == 256)
                acquired.AcquiredPoints.Clear();
            if (number == 54)
                user.Entries.Clear();
            Put(acquired);
            Put(user);
        }

        public Code SetClock(DateTime time)
        {
            _clockOffset = time.ToUniversalTime() - DateTime.UtcNow;
            return Code.NoError;
        }

        public Code SetLock(bool locked, string password)
        {
            if ((password ?? string.Empty) != Get<HLNTProperties>().DeviceLockPassword)
                return Code.Rejected;
            var status = Get<HLNTStatus>();
            status.DeviceLock = locked;
            Put(status);
            return Code.NoError;
        }

        /// <summary>Logger test commands 23/24 switch relay 1/2 on, 25/26 off.</summary>
        public Code LoggerTest(int number)
        {
            var meas = Get<HygroLogMeasurement>();
            var relay = (number - 23) % 2;
            if (number < 23 || number > 26 || relay >= meas.Relais.Count)
                return Code.Rejected;
            meas.Relais[relay].Value = number < 25 ? 1 : 0;
            Put(meas);
            return Code.NoError;
        }

        public Code StopLogging(int probe)
        {
            if (probe < 0 || probe >= LoggerInputs)
                return Code.Rejected;
            _stopped[probe] = true;
            _current[probe] = null;
            _next[probe] = null;
            return Code.NoError;
        }

        public Code ReadDirectory(List<HLNTDirectoryEntry> entries)
        {
            entries.AddRange(_files.Select(f => new HLNTDirectoryEntry
                { FileName = f.FileName, CreationTime = f.CreationTime, WriteTime = f.WriteTime, Length = Content(f).Length, ProbeNr = f.ProbeNr }));
            return Code.NoError;
        }

        public Code ReadFile(HLNTLogFile file)
        {
            var f = _files.Find(x => x.FileName == file.FileName);
            if (f == null)
                return Code.Rejected;
            file.Content = Content(f);
            file.FileSize = file.Content.Length;
            return Code.NoError;
        }

        public Code DeleteFile(string fileName)
        {
            var f = _files.Find(x => x.FileName == fileName);
            if (f == null)
                return Code.Rejected;
            _files.Remove(f);
            for (var i = 0; i < LoggerInputs; i++)
                _current[i] = _current[i] == f ? null : _current[i];
            return Code.NoError;
        }

        /// <summary>File layout of the stand-in: per entry the time (ticks), the value count and the values (float).</summary>
        private static byte[] Content(LogFile f)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            foreach (var e in f.Data)
            {
                w.Write(e.TimeStamp.Ticks);
                w.Write((byte)e.Values.Length);
                foreach (var v in e.Values)
                    w.Write(v);
            }
            w.Flush();
            return ms.ToArray();
        }

        public static string FamilyAt(string port, int address)
        {
            string family = null;
            Call(port, address, false, 0, d => { family = d.Family; return Code.NoError; });
            return family;
        }
    }
}
