// Stand-in for the maker's cloud web service: the in-memory state it keeps about converters
// (pairing, key, configuration), the commands queued for them and what they sent back.
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using wDevicePortable.Driver.Enums;

namespace CloudService
{
    public sealed class ConverterInfo
    {
        public uint Serial { get; init; }
        public byte DevType { get; set; }
        public bool Enabled { get; set; }
        public ushort CmdInterval { get; set; } = 5;
        public uint Interval { get; set; } = 60;
        public uint LastCmdId { get; set; }
        public byte RequestFlags { get; set; }
        public DateTime FirstSeen { get; init; } = DateTime.UtcNow;
        public DateTime LastSeen { get; set; } = DateTime.UtcNow;
        public bool LastCallEncrypted { get; set; }
        public uint DeviceId { get; set; }
        public uint Rpc { get; set; }
        public string ConfigXml { get; set; }
        public byte RfNetId { get; set; }
        public byte RfChannel { get; set; }
        public byte RfIndex { get; set; }
        public byte RfCount { get; set; } = 1;

        internal byte[] AesKey;
        public bool HasKey => AesKey != null;
    }

    public sealed class QueuedCommand
    {
        public uint CommandId { get; init; }
        public uint Serial { get; init; }
        public byte GatewayMode { get; init; }
        public uint DeviceId { get; init; }
        public byte Command { get; init; }
        public string CommandName => Enum.GetName(typeof(RfCommand), Enum.ToObject(typeof(RfCommand), Command)) ?? Command.ToString();
        public ushort Timeout { get; init; }
        public string DataHex => Wire.Hex(Data);
        public DateTime Queued { get; init; } = DateTime.UtcNow;
        public DateTime? Delivered { get; set; }
        public bool Received { get; set; }

        internal byte[] Data { get; init; }
        internal X25519PrivateKeyParameters ServerKey { get; init; }
        internal uint NewDeviceId { get; init; }
    }

    public sealed class Measurement
    {
        public uint Converter { get; init; }
        public string Source { get; init; }
        public int DeviceId { get; init; }
        public uint DeviceSerial { get; init; }
        public uint ProbeSerial { get; init; }
        public int Probe { get; init; }
        public byte ValueType { get; init; }
        public string ValueTypeName => Enum.GetName(typeof(MeasurePointType), Enum.ToObject(typeof(MeasurePointType), ValueType));
        public byte ValueFlags { get; init; }
        public float Value { get; init; }
        public DateTime Time { get; init; }
        public byte DeviceFlags { get; init; }
        public byte Battery { get; init; }
        public int Rssi { get; init; }
        /// <summary>RF only: the logger is assigned to the converter; its radio address.</summary>
        public bool? Paired { get; init; }
        public byte? Address { get; init; }
        public DateTime Received { get; init; } = DateTime.UtcNow;
    }

    public sealed class CommandResponse
    {
        public uint CommandId { get; init; }
        public uint Converter { get; init; }
        public string Command { get; init; }
        public byte Status { get; init; }
        public string StatusName => Status switch { 0 => "OK", 128 => "Error", 255 => "ErrorNotAssigned", >= 10 and <= 100 => $"Progress{Status}", _ => Status.ToString() };
        public string DataHex { get; init; }
        public string Xml { get; init; }
        public bool Encrypted { get; init; }
        public DateTime Received { get; init; } = DateTime.UtcNow;
    }

    /// <summary>All state of the stand-in; one instance per running server.</summary>
    public sealed class CloudState
    {
        private readonly object _sync = new();
        private readonly Dictionary<uint, ConverterInfo> _converters = new();
        private readonly List<QueuedCommand> _commands = new();
        private readonly List<Measurement> _measurements = new();
        private readonly List<CommandResponse> _responses = new();
        private uint _nextCommandId = 1;
        private uint _nextDeviceId = 1000;

        /// <summary>Configuration for converters that have none of their own.</summary>
        public string DefaultConfigXml { get; set; }

        public ConverterInfo Touch(uint serial, bool encrypted)
        {
            lock (_sync)
            {
                if (!_converters.TryGetValue(serial, out var c))
                    _converters[serial] = c = new ConverterInfo { Serial = serial };
                c.LastSeen = DateTime.UtcNow;
                c.LastCallEncrypted = encrypted;
                return c;
            }
        }

        public ConverterInfo Find(uint serial)
        {
            lock (_sync) return _converters.GetValueOrDefault(serial);
        }

        public List<ConverterInfo> Converters()
        {
            lock (_sync) return _converters.Values.OrderBy(c => c.Serial).ToList();
        }

        public ConverterInfo FindByDeviceId(uint deviceId)
        {
            lock (_sync) return _converters.Values.FirstOrDefault(c => c.HasKey && c.DeviceId == deviceId);
        }

        public string ConfigFor(uint serial)
        {
            lock (_sync) return _converters.GetValueOrDefault(serial)?.ConfigXml ?? DefaultConfigXml;
        }

        public QueuedCommand Queue(uint serial, byte gatewayMode, uint deviceId, byte command, ushort timeout, byte[] data)
        {
            lock (_sync)
            {
                X25519PrivateKeyParameters serverKey = null;
                uint newDeviceId = 0;
                if (gatewayMode == 0 && command == (byte)RfCommand.UpdateEncryption && data.Length == 0)
                {
                    // Key exchange: our device id for the converter and our X25519 public key.
                    serverKey = new X25519PrivateKeyParameters(new SecureRandom());
                    newDeviceId = _nextDeviceId++;
                    data = new WireWriter().U32(newDeviceId).Bytes(serverKey.GeneratePublicKey().GetEncoded()).ToArray();
                }
                var cmd = new QueuedCommand
                {
                    CommandId = _nextCommandId++,
                    Serial = serial,
                    GatewayMode = gatewayMode,
                    DeviceId = deviceId,
                    Command = command,
                    Timeout = timeout,
                    Data = data,
                    ServerKey = serverKey,
                    NewDeviceId = newDeviceId,
                };
                _commands.Add(cmd);
                return cmd;
            }
        }

        /// <summary>
        /// Commands still to be delivered to a converter. Those up to the highest id it reports as fetched are done;
        /// the rest are sent (again) with every answer until it reports them.
        /// </summary>
        public List<QueuedCommand> PendingFor(ConverterInfo conv, uint lastCmdId)
        {
            lock (_sync)
            {
                conv.LastCmdId = lastCmdId;
                var mine = _commands.Where(c => c.Serial == conv.Serial && !c.Received).ToList();
                foreach (var c in mine.Where(c => c.CommandId <= lastCmdId)) c.Received = true;
                var pending = mine.Where(c => c.CommandId > lastCmdId).ToList();
                foreach (var c in pending) c.Delivered ??= DateTime.UtcNow;
                return pending;
            }
        }

        public List<QueuedCommand> Commands(uint? serial)
        {
            lock (_sync) return _commands.Where(c => serial == null || c.Serial == serial).ToList();
        }

        public void AddMeasurements(IEnumerable<Measurement> items)
        {
            lock (_sync) _measurements.AddRange(items);
        }

        public List<Measurement> Measurements(uint? serial)
        {
            lock (_sync) return _measurements.Where(m => serial == null || m.Converter == serial).ToList();
        }

        public List<CommandResponse> Responses(uint? serial)
        {
            lock (_sync) return _responses.Where(r => serial == null || r.Converter == serial).ToList();
        }

        /// <summary>Stores a command answer; an OK to a pairing request enables the converter, an OK to a key exchange stores its key.</summary>
        public CommandResponse AddResponse(uint? serialHint, bool encrypted, uint commandId, byte status, byte[] data)
        {
            lock (_sync)
            {
                var cmd = _commands.FirstOrDefault(c => c.CommandId == commandId);
                uint serial = cmd?.Serial ?? serialHint ?? 0;
                var resp = new CommandResponse
                {
                    CommandId = commandId,
                    Converter = serial,
                    Command = cmd?.CommandName,
                    Status = status,
                    DataHex = Wire.Hex(data),
                    Xml = Wire.TryDecompressXml(data),
                    Encrypted = encrypted,
                };
                _responses.Add(resp);

                var conv = _converters.GetValueOrDefault(serial);
                if (cmd != null && conv != null && status == 0 && cmd.GatewayMode == 0)
                {
                    if (cmd.Command == (byte)RfCommand.PairingRequest)
                    {
                        conv.Enabled = true;
                    }
                    else if (cmd.ServerKey != null && data.Length >= 36)
                    {
                        var r = new WireReader(data);
                        uint rpc = r.U32();
                        var shared = new byte[32];
                        var agreement = new X25519Agreement();
                        agreement.Init(cmd.ServerKey);
                        agreement.CalculateAgreement(new X25519PublicKeyParameters(r.Bytes(32)), shared, 0);
                        conv.AesKey = shared[..16];
                        conv.DeviceId = cmd.NewDeviceId;
                        conv.Rpc = rpc;
                    }
                }
                return resp;
            }
        }
    }
}
