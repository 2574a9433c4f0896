/*
 * Checks the converter's binary records, its settings file and the cleanup of its local value
 * store. WireLayoutTests build byte arrays by hand and compare them with what the converter's
 * serialisers write or what its command-answer parser reads, reaching protected static helpers
 * through a small subclass of the web-service client. SettingsFileTests write the real settings
 * file beside the test binary, read it back through the private static loader by reflection, and
 * put the file's earlier bytes back afterwards. RetentionTests store rows in the converter's
 * database and run its private cleanup by reflection. The last two classes sit in the "Converter"
 * collection, so xUnit runs them one at a time with the other tests of that collection.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using AlleRen.Model;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.WebService;
using AlleRen.Model.WebServiceImpl;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Driver.Enums;
using Xunit;

namespace AlleRen.Tests
{
    /// <summary>
    /// The binary layouts the converter sends and reads (little-endian numbers, 1-byte bool, DateTime as 4 bytes of
    /// UTC Unix seconds), as the converter's own records use them.
    /// </summary>
    public class WireLayoutTests
    {
        public WireLayoutTests()
        {
            // Set in each test class constructor, as the converter fixture also does, before any
            // converter type is used.
            Environment.SetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER", "true");
        }

        /// <summary>Reaches the protected serialisers and the answer parser of the web-service client.</summary>
        private sealed class Wire : BaseWebServiceImpl
        {
            /// <summary>
            /// Each helper only passes its arguments on to the protected static member of the base
            /// class, so tests call them without an instance.
            /// </summary>
            public static RequestCommand Parse(byte devType, byte[] data) => ParseRequestCommandAnswer(devType, data);
            public static byte[] Collector(DeviceUpdateCollectorData d) => ConvertUpdateDataToByteArray(d);
            public static byte[] Rf(DeviceUpdateRFData d) => ConvertRFUpdateDataToByteArray(d);

            /// <summary>
            /// No Wire is ever created here, so none of these overrides is called.
            /// </summary>
            public override DateTime CmdGetTime() => throw new NotSupportedException();
            public override RequestCommand CmdRequestCommand(byte devType, uint lastCmdId, bool initFlag) => throw new NotSupportedException();
            public override List<MonitoringConfig> CmdRequestMonitoringConfig() => throw new NotSupportedException();
            public override void CmdUpdateCollector(List<DeviceUpdateCollectorData> queue) => throw new NotSupportedException();
            public override void CmdUpdateGateway(List<DeviceUpdateRFData> queue) => throw new NotSupportedException();
            public override void CmdResponseCommand(uint cmdId, WebServiceCommand.ResponseStatus status, byte[] data) => throw new NotSupportedException();
        }

        private const byte DevTypeConverter = (byte)BasicDeviceType.Converter;
        private const byte DevTypeConverterWithRF = (byte)BasicDeviceType.ConverterWithRF;

        [Fact]
        public void ConverterPropertiesV3_SerializesLittleEndianHeaderAddressesAndSoftwareFlag()
        {
            var props = new ConverterPropertiesV3
            {
                MeasurepointLimit = 25,
                FirmwareVersion = 0x0203,
                IP = IPAddress.Loopback,
                MAC = PhysicalAddress.Parse("00-11-22-33-44-55"),
            };

            // Two 16-bit little-endian ids (5 and 3), the limit byte 25, firmware 0x0203 as 03 02,
            // four IP bytes, six MAC bytes, and a closing software flag of 1: 18 bytes in all.
            byte[] expected = { 5, 0, 3, 0, 25, 0x03, 0x02, 127, 0, 0, 1, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 1 };
            Assert.Equal(expected, props.Serialize());
        }

        [Fact]
        public void ConverterPropertiesV3_DeserializeTakesTheLimitAfterMatchingIds()
        {
            var props = new ConverterPropertiesV3();
            // The limit is read from byte 4, after both ids match.
            props.Deserialize(new byte[] { 5, 0, 3, 0, 42 });
            Assert.Equal(42, props.MeasurepointLimit);
        }

        [Theory]
        [InlineData(new byte[] { 0, 5, 0, 3, 42 })]   // big-endian ids are not the converter's
        [InlineData(new byte[] { 5, 0, 2, 0, 42 })]   // older property id
        public void ConverterPropertiesV3_DeserializeRejectsOtherIds(byte[] data)
        {
            // A wrong id throws a plain Exception (Assert.Throws checks the exact type) before the
            // limit is touched, so the earlier 9 remains.
            var props = new ConverterPropertiesV3 { MeasurepointLimit = 9 };
            Assert.Throws<Exception>(() => props.Deserialize(data));
            Assert.Equal(9, props.MeasurepointLimit);
        }

        /// <summary>
        /// Builds one 14-byte command entry: id at 0-3, gateway mode at 4, device id at 5-8,
        /// command at 9, timeout at 10-11, data length at 12-13, then the data from 14 on.
        /// </summary>
        private static byte[] Entry(uint commandId, byte mode, uint deviceId, byte command, ushort timeout, byte[] data)
        {
            var b = new byte[14 + data.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(0), commandId);
            b[4] = mode;
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(5), deviceId);
            b[9] = command;
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(10), timeout);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(12), (ushort)data.Length);
            data.CopyTo(b, 14);
            return b;
        }

        [Fact]
        public void RequestCommandAnswer_Format0_ReadsHeaderAndCommandEntries()
        {
            // The 10-byte format-0 header: byte 0, interval at 1-4, Unix time at 5-8, disabled
            // flag at 9.
            var header = new byte[10];
            header[0] = DevTypeConverter;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(1), 600);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(5), 1_700_000_000);
            header[9] = 1;
            var answer = header.Concat(Entry(0x01020304, 3, 770001, 17, 30, new byte[] { 0xAA, 0xBB }))
                               .Concat(Entry(9, 0, 0, 2, 5, Array.Empty<byte>())).ToArray();

            var rc = Wire.Parse(DevTypeConverter, answer);

            Assert.Equal(600u, rc.Interval);
            Assert.Equal(1_700_000_000u, rc.UnixTime);
            Assert.True(rc.Disabled);
            Assert.Equal(5, rc.CmdInterval);
            // A format-0 answer carries no radio configuration.
            Assert.Null(rc.RFConfig);
            Assert.Equal(2, rc.Commands.Count);
            var first = rc.Commands[0];
            Assert.Equal(0x01020304u, first.CommandId);
            // Gateway mode byte 3 maps to this entry type.
            Assert.Equal(RequestCommand.RequestCommandEntry.EGatewayModeType.ForwardRFAtOnceNoAns, first.GatewayModeType);
            Assert.Equal(770001u, first.DeviceId);
            Assert.Equal(17, first.Command);
            Assert.Equal(30, first.Timeout);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, first.CommandData);
            Assert.Equal(9u, rc.Commands[1].CommandId);
            Assert.Empty(rc.Commands[1].CommandData);
        }

        [Theory]
        [InlineData(2, 0)]
        [InlineData(3, 4)]
        public void RequestCommandAnswer_Format2And3_ReadMillisIntervalsAndRfConfig(byte format, byte count)
        {
            // A 17-byte header followed by a 5-byte radio configuration, with the command entries
            // after it.
            var a = new byte[17 + 5];
            a[0] = format;
            a[1] = DevTypeConverterWithRF;
            BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(2), 300);
            BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(6), 1_700_000_123);
            BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(10), 250);
            // Layout: format 0, device type 1, interval 2-5, Unix time 6-9, milliseconds 10-11,
            // disabled flag 12, command interval 13-14, keep-alive 15-16; radio bytes are net id,
            // channel, address, index, count.
            a[12] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(13), 2);
            BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(15), 120);
            a[17] = 0x42; a[18] = 108; a[19] = 7; a[20] = 1; a[21] = count;
            var answer = a.Concat(Entry(77, 1, 20001, 4, 60, new byte[] { 1 })).ToArray();

            var rc = Wire.Parse(DevTypeConverterWithRF, answer);

            Assert.Equal(300u, rc.Interval);
            Assert.Equal(1_700_000_123u, rc.UnixTime);
            Assert.Equal(250, rc.UnixMillis);
            Assert.False(rc.Disabled);
            Assert.Equal(2, rc.CmdInterval);
            Assert.Equal(120, rc.CmdKeepAlive);
            Assert.Equal(0x42, rc.RFConfig.NetId);
            Assert.Equal(108, (int)rc.RFConfig.Channel);
            // The address byte 7 sent at a[19] is not used.
            Assert.Equal(254, rc.RFConfig.Address);   // the converter's own gateway address, whatever the server sends
            Assert.Equal(1, rc.RFConfig.Index);
            // A count of 0 is read as 1, so the format-2 case expects 1 and the format-3 case
            // expects 4.
            Assert.Equal(Math.Max(count, (byte)1), rc.RFConfig.Count);
            Assert.Equal(20001u, Assert.Single(rc.Commands).DeviceId);
        }

        [Fact]
        public void RequestCommandAnswer_ShortAnswerMeansNothingAndUnknownFormatFails()
        {
            // An answer shorter than the 10-byte header yields null, while a full header with
            // unknown format byte 9 throws.
            Assert.Null(Wire.Parse(DevTypeConverter, new byte[9]));
            var unknown = new byte[10];
            unknown[0] = 9;
            Assert.Throws<HttpRequestException>(() => Wire.Parse(DevTypeConverter, unknown));
        }

        [Fact]
        public void RequestCommandAnswer_EntryCutShortFails()
        {
            var header = new byte[10];
            header[0] = DevTypeConverter;
            // Only 7 of the entry's 14 header bytes follow, so the reader runs past the end.
            var answer = header.Concat(Entry(1, 0, 2, 3, 4, Array.Empty<byte>()).Take(7)).ToArray();
            Assert.Throws<EndOfStreamException>(() => Wire.Parse(DevTypeConverter, answer));
        }

        [Fact]
        public void CollectorUpload_ItemLayout()
        {
            var ud = new DeviceUpdateCollectorData
            {
                FormatVersion = 1, RSSI = -70, ID = 0x0A0B0C0D, Type = 0, Serial = 123456, TimeStamp = 1_700_000_000,
                Flags = DeviceStatusFlags.Normal, Battery = 0xFF,
                Probes = new()
                {
                    new() { Serial = 99, Values = new() {
                        new() { ValueType = 2, ValueFlags = 0, Value = 21.5f },
                        new() { ValueType = 3, ValueFlags = 0, Value = float.NaN } } },
                },
            };

            byte[] b = Wire.Collector(ud);

            // 19 header bytes, plus 5 per probe (4-byte serial, 1-byte value count), plus 6 per
            // value (type, flags, 4-byte float): 19 + 5 + 12 = 36.
            Assert.Equal(19 + 5 + 2 * 6, b.Length);
            Assert.Equal(1, b[0]);
            // Offsets: format 0, RSSI as int16 at 1-2, id at 3-6, type 7, serial 8-11, timestamp
            // 12-15, flags 16, battery 17, probe count 18.
            Assert.Equal(-70, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(1)));
            Assert.Equal(new byte[] { 0x0D, 0x0C, 0x0B, 0x0A }, b[3..7]);
            Assert.Equal(123456u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8)));
            Assert.Equal(1_700_000_000u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12)));
            Assert.Equal((byte)DeviceStatusFlags.Normal, b[16]);
            Assert.Equal(0xFF, b[17]);
            Assert.Equal(1, b[18]);
            // The probe: serial at 19-22, value count at 23, then values from 24, each type, flags
            // and float.
            Assert.Equal(99u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(19)));
            Assert.Equal(2, b[23]);
            Assert.Equal(2, b[24]);
            Assert.Equal(21.5f, BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(26)));
            Assert.Equal(3, b[30]);
            // NaN is written as a float bit pattern and read back as NaN.
            Assert.True(float.IsNaN(BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(32))));
        }

        [Fact]
        public void GatewayUpload_ItemLayout()
        {
            var ud = new DeviceUpdateRFData
            {
                Paired = true, Address = 5, RSSI = 200, Type = 1, Serial = 20001, TimeStamp = 1_700_000_060,
                Flags = 0, Battery = 80, ProbeSerial = 20001,
                Values = new() { new() { ValueType = 2, ValueFlags = 1, Value = -4.25f } },
            };

            byte[] b = Wire.Rf(ud);

            // 19 header bytes plus 6 for the one value: 25.
            Assert.Equal(19 + 6, b.Length);
            // Paired flag, address, RSSI and type take one byte each; serial 4-7, timestamp 8-11,
            // flags 12, battery 13, probe serial 14-17, value count 18, then the value.
            Assert.Equal(new byte[] { 1, 5, 200, 1 }, b[0..4]);
            Assert.Equal(20001u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)));
            Assert.Equal(1_700_000_060u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8)));
            Assert.Equal(new byte[] { 0, 80 }, b[12..14]);
            Assert.Equal(20001u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(14)));
            Assert.Equal(new byte[] { 1, 2, 1 }, b[18..21]);
            Assert.Equal(-4.25f, BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(21)));
        }

        [Fact]
        public void AdjustInfo_DatesTravelAsUtcUnixSecondsAndUnsetTimeAsAllOnes()
        {
            var factoryDate = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            var info = new AdjustInfoDataHC2Temp
            {
                FactoryAdjustCount = 1,
                FactoryAdjustDate = factoryDate,
                FactoryAdjustRefs = new[] { 21.5f },
                UserAdjustCount = 0,
                UserAdjustDate = factoryDate.ToLocalTime(),
                UserAdjustRefs = Array.Empty<float>(),
                AcquiredCount = 1,
                Acquired = new[] { new AcquiredItem { Time = DateTimeExtensions.FromUInt(uint.MaxValue), Reference = 1.5f, Measured = -0.25f } },
            };

            // Reference and measured floats travel as int16 hundredths: 21.5 as 2150, 1.5 as 150,
            // -0.25 as -25.
            byte[] b = info.SerializeReadParameter();

            // The UTC factory date as Unix seconds; the user date, given as local time, must come
            // out as the same number.
            uint seconds = (uint)new DateTimeOffset(factoryDate).ToUnixTimeSeconds();
            Assert.Equal(new byte[] { 2, 1, 100 }, b[0..3]);
            Assert.Equal(seconds, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(3)));
            Assert.Equal(2150, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(7)));
            Assert.Equal(new byte[] { 0, 0 }, b[9..11]);
            Assert.Equal(seconds, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(11)));   // a local time is sent as UTC
            // The acquired item's time made from uint.MaxValue goes out as four 0xFF bytes.
            Assert.Equal(new byte[] { 1, 0, 0xFF, 0xFF, 0xFF, 0xFF }, b[15..21]);
            Assert.Equal(150, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(21)));
            Assert.Equal(-25, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(23)));
            Assert.Equal(25, b.Length);
        }
    }

    /// <summary>
    /// The settings file beside the binary: saved as compressed XML and read back by the loader; an unreadable file
    /// gives defaults and is left as it was.
    /// </summary>
    [Collection("Converter")]
    public class SettingsFileTests : IDisposable
    {
        /// <summary>
        /// The settings file name in the directory of the test binary, which the loader also reads.
        /// </summary>
        private static readonly string FilePath =
            Path.Combine(Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath), Settings.FILENAME);
        private readonly byte[] _original;

        public SettingsFileTests()
        {
            Environment.SetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER", "true");
            // Kept so that Dispose can put the file back exactly, or delete it when none existed.
            _original = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        }

        public void Dispose()
        {
            if (_original != null)
                File.WriteAllBytes(FilePath, _original);
            else
                File.Delete(FilePath);
        }

        /// <summary>
        /// Calls the private static loader by reflection, which reads the file anew instead of
        /// going through Settings.Instance.
        /// </summary>
        private static Settings Load() =>
            (Settings)typeof(Settings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        [Fact]
        public void SaveThenLoad_KeepsStoredValues()
        {
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // The password holds XML special characters, so a lossless round trip shows they
            // survive being written and parsed.
            var saved = new Settings
            {
                DeviceId = 4711,
                MaxMeasurePoints = 25,
                CustomNTPServers = "127.0.0.1",
                WebUserName = "tester",
                WebUserPassword = "pw <&> \"x\"",
                AESKey = key,
            };

            saved.Save();
            var loaded = Load();

            // 0x1F 0x8B is the gzip magic number, showing the XML is stored compressed.
            Assert.Equal(new byte[] { 0x1F, 0x8B }, File.ReadAllBytes(FilePath)[0..2]);
            Assert.Equal(4711u, loaded.DeviceId);
            Assert.Equal(25, loaded.MaxMeasurePoints);
            Assert.Equal("127.0.0.1", loaded.CustomNTPServers);
            Assert.Equal("tester", loaded.WebUserName);
            Assert.Equal("pw <&> \"x\"", loaded.WebUserPassword);
            Assert.Equal(key, loaded.AESKey);
        }

        [Fact]
        public void UnreadableFile_GivesDefaultsAndIsKept()
        {
            // Plain XML without the gzip header, which the loader cannot read.
            File.WriteAllBytes(FilePath, "<Settings>"u8.ToArray());   // XML, but not compressed

            var loaded = Load();

            // Default values: device id 0, 10 measure points, no key.
            Assert.Equal(0u, loaded.DeviceId);
            Assert.Equal(10, loaded.MaxMeasurePoints);
            Assert.Null(loaded.AESKey);
            // The loader leaves the unreadable file byte for byte as it was.
            Assert.Equal("<Settings>"u8.ToArray(), File.ReadAllBytes(FilePath));
        }
    }

    /// <summary>
    /// The cleanup of the local store removes the values older than KEEPTIME (7 days) and keeps the
    /// fresh ones, stored as the converter stores them.
    /// </summary>
    [Collection("Converter")]
    public class RetentionTests
    {
        [Fact]
        public void Cleanup_RemovesOldValuesAndKeepsFreshOnes()
        {
            const int devId = 9003;
            // Rows 9 and 8 days old hold 1, rows 6 days and 1 minute old hold 2, so the values
            // left show which side of the 7-day limit was kept.
            var now = DateTime.UtcNow;
            AlleRen.Model.Database.Value Row(DateTime ts, float val) => new() { DeviceSQLID = devId, Timestamp = ts, Val = val };
            var db = new AlleRen.Controller.DatabaseController();
            db.Start();
            try
            {
                db.SaveRemoteLogValues([Row(now.AddDays(-9), 1), Row(now.AddDays(-8), 1), Row(now.AddDays(-6), 2), Row(now.AddMinutes(-1), 2)]);

                // The private cleanup is invoked directly by reflection, so the test does not wait
                // for it to run on its own.
                typeof(AlleRen.Controller.DatabaseController).GetMethod("CleanDb", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(db, null);

                // The window from 30 days back to a day ahead covers all four rows.
                var left = db.GetAllValues(devId, now.AddDays(-30), now.AddDays(1));
                Assert.Equal(new[] { 2f, 2f }, left.Select(v => v.Val));
            }
            finally
            {
                // In finally, so the database controller is stopped even when an assert fails.
                db.Stop();
            }
        }
    }
}
