// Part of the stand-in for the maker's RF radio (AMB8665 USB dongle + AMB8626 module + the RF loggers around it):
// the JSON file, named by the environment variable RF_DONGLE_FILE, that says a dongle is plugged in and which loggers it can hear.
// No variable, no file or no "Port" in it means: no dongle. Example: rf-dongle.example.json next to this file.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using wDevicePortable.Driver.Enums;

[assembly: InternalsVisibleTo("wDeviceWin")]

namespace wDevicePortable.Wireless
{
    internal class RfDongleFile
    {
        internal const string EnvironmentVariable = "RF_DONGLE_FILE";

        public string? Port { get; set; }

        public List<RfLoggerEntry> Loggers { get; set; } = [];

        internal static RfDongleFile? Load()
        {
            var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                var options = new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                options.Converters.Add(new JsonStringEnumConverter());
                var file = JsonSerializer.Deserialize<RfDongleFile>(File.ReadAllText(path), options);
                return string.IsNullOrWhiteSpace(file?.Port) ? null : file;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return null;
            }
        }
    }

    internal class RfLoggerEntry
    {
        public uint Serial { get; set; }

        public DeviceType DeviceType { get; set; }

        /// <summary>Measuring interval in seconds.</summary>
        public double Interval { get; set; } = 60;

        public FirmwareID FirmwareId { get; set; }

        /// <summary>RF address the logger already has from an earlier init; 0 = not assigned, it asks with INIT.</summary>
        public byte Address { get; set; }

        public sbyte Rssi { get; set; } = -60;

        public byte Battery { get; set; } = 100;

        public uint ProbeSerial { get; set; }

        public List<RfLoggerValue> Values { get; set; } = [];
    }

    internal class RfLoggerValue
    {
        public MeasurePointType Type { get; set; }

        public float Value { get; set; }
    }
}
