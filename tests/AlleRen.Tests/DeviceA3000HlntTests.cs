/*
 * Drives A3000-family transmitters, HygroLog loggers, a Modbus device and a Datexel8014 device
 * through the calls the monitoring controller uses, against devices described in one JSON file
 * that the static constructor writes and names in RODEVICE_STANDIN_FILE. Most tests build a device
 * object, run Update through a helper that captures the UpdateDone event, then exercise reads,
 * property writes, adjustment, relay switching or log data and assert on what comes back. The bus
 * address picks the described device that answers. Tests that acquire adjustment points delete
 * them again, because a described device keeps its state across tests in the same process.
 */
using System.Buffers.Binary;
using AlleRen.Model.Monitoring;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.HygroLogNTF;
using AlleRen.Model.Monitoring.OEMDevices;
using AlleRen.Model.Monitoring.Probes;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.HygroLog;
using RoDevicePortable.Driver.HygroLog.HygroFlex;
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using wDevicePortable.Driver.Enums;
using Xunit;

namespace AlleRen.Tests
{
    /// <summary>
    /// A3000-family transmitters and HygroLog loggers as the monitoring controller creates and calls them,
    /// answered by the stand-in devices described in one JSON file (RODEVICE_STANDIN_FILE). Each test has its own bus
    /// address, because device state lives as long as the process.
    /// </summary>
    [Collection("Converter")]
    public class DeviceA3000HlntTests
    {
        /// <summary>
        /// Transmitters and loggers both connect to this loopback host; the logger descriptions add
        /// port 2101 to it.
        /// </summary>
        private const string Host = "127.0.0.1";
        /// <summary>
        /// No entry in the description file uses this address, so Update has no device to talk to.
        /// </summary>
        private const int NoDevice = 98;

        /// <summary>
        /// Runs once before the first test of the class, so the file and both environment variables
        /// exist before any driver object is built. The first write holds one JSON array: HP23
        /// transmitters at 11–15, loggers at 21–23, input loggers at 24 and 25, the flex logger at
        /// 26 and the option logger at 27.
        /// </summary>
        static DeviceA3000HlntTests()
        {
            Environment.SetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER", "true");
            var file = Path.Combine(Directory.CreateTempSubdirectory("rodevice-").FullName, "devices.json");
            File.WriteAllText(file, "[" + string.Join(",", new[] { 11, 12, 13, 14, 15 }.Select(Hp23)) + "," +
                                    string.Join(",", new[] { 21, 22, 23 }.Select(Logger)) + "," +
                                    string.Join(",", new[] { 24, 25 }.Select(InputLogger)) + "," + FlexLogger + "," + OptionLogger + "]");
            Environment.SetEnvironmentVariable("RODEVICE_STANDIN_FILE", file);
            // Trimming the closing bracket reopens the array so six single-probe devices at 31–36
            // can be appended before a new bracket. For 36, the Replace inserts a DigitalInputs
            // list with value 1 ahead of its Probe list.
            File.WriteAllText(file, File.ReadAllText(file).TrimEnd(']') + "," + Single(31, "HP23", "TemperatureProbe") + "," +
                                    Single(32, "PF4", "PressureProbe") + "," + Single(33, "PF5", "PressureProbe") + "," +
                                    Single(34, "CRP1", "PressureProbe") + "," + Single(35, "CRP1", "PressureProbe") + "," +
                                    Single(36, "HP23", "TemperatureProbe").Replace("\"Probe\":", "\"DigitalInputs\": [ { \"Value\": 1 } ], \"Probe\":") + "]");
        }

        /// <summary>
        /// Two humidity/temperature probes and two relays that are off. The serial is 6110 followed
        /// by the address, which is the same serial Transmitter passes, and the properties block
        /// gives four DAC, two probe and two relay entries.
        /// </summary>
        private static string Hp23(int address) => $$"""
            { "Port": "{{Host}}", "Address": {{address}}, "Family": "HP23",
              "DeviceMeasurement": { "Serialnumber": "6110{{address}}", "Description": "HP23 bench", "Version": "2.1",
                "Probe": [ { "Type": "A3000Device", "ProbeSerial": "61{{address}}01", "Humi": 45.5, "Temp": 21.25, "HumiUnit": "%rh", "TempUnit": "°C" },
                           { "Type": "A3000Device", "ProbeSerial": "61{{address}}02", "Humi": 50, "Temp": 22, "HumiUnit": "%rh", "TempUnit": "°C" } ],
                "Relais": [ { "Description": "Relay 1", "Value": 0 }, { "Description": "Relay 2", "Value": 0 } ] },
              "HP23Properties": { "DAC": [ {}, {}, {}, {} ], "Probes": [ {}, {} ], "Relais": [ {}, {} ] },
              "HP23MFG": { "ProdID": 7, "DAC": true, "DACCount": 4 } }
            """;

        /// <summary>
        /// One probe of the given type whose Humi field is 21.5 and Temp 0; for the HP23
        /// temperature probe at 31, Update_Probe_IsTypedByWhatItMeasures expects 21.5 as its single
        /// Temperature value.
        /// </summary>
        private static string Single(int address, string family, string probe) => $$"""
            { "Port": "{{Host}}", "Address": {{address}}, "Family": "{{family}}", "DeviceMeasurement": { "Serialnumber": "6110{{address}}",
                "Probe": [ { "Type": "{{probe}}", "Humi": 21.5, "Temp": 0, "HumiUnit": "°C", "TempUnit": "°C" } ] } }
            """;

        /// <summary>
        /// One combined humidity/temperature probe (55.5 and 19.75), two relays that are off and
        /// battery 80. The serial 2030 plus the address matches the serial HygroLog passes.
        /// </summary>
        private static string Logger(int address) => $$"""
            { "Port": "{{Host}}:2101", "Address": {{address}}, "Family": "HygroLogNTF",
              "HygroLogMeasurement": { "SerialNumber": "2030{{address}}", "Description": "NT-F bench",
                "Probes": [ { "Type": "HortHumiTemp", "Value1": 55.5, "Value2": 19.75 } ],
                "Relais": [ { "Name": "R1", "Value": 0 }, { "Name": "R2", "Value": 0 } ] },
              "HLNTStatus": { "Battery": 80, "FirmwareRelease": "V2.10", "OptionType": "None" } }
            """;

        // Ten inputs, the analog input eighth (it takes two places in Probes), and a log file of input 9.
        private static string InputLogger(int address) => $$"""
            { "Port": "{{Host}}:2101", "Address": {{address}}, "Family": "HygroLogNTF",
              "HygroLogMeasurement": { "SerialNumber": "2030{{address}}", "Probes": [ {{string.Join(",",
                  new[] { "Humi10_100", "CTemp", "Analog", "Analog", "Analog", "Analog", "Analog", "AnalogInput", "HortHumiTemp", "PT100" }
                      .Select(t => "{ \"Type\": \"" + t + "\", \"Value1\": 55.5, \"Value2\": 19.75 }"))}} ] },
              "HLNTStatus": { "FirmwareRelease": "V2.10" },
              "LogFiles": [ { "FileName": "P9.log", "ProbeNr": 9, "CreationTime": "2026-03-04T10:00:00Z",
                              "Data": [ { "TimeStamp": "2026-03-04T10:00:00Z", "Values": [ 55.5, 19.75 ] } ] } ] }
            """;

        /// <summary>
        /// A HygroFlex logger with two empty probe settings and no measurement probes, used by the
        /// output-stage write test.
        /// </summary>
        private const string FlexLogger = $$"""
            { "Port": "{{Host}}:2101", "Address": 26, "Family": "HygroFlex", "HygroLogMeasurement": { "SerialNumber": "203026" },
              "FlexProperties": { "FirmwareRelease": "1.0", "SysDACBits": 1, "ProbeSettings": [ {}, {} ] } }
            """;

        // Analog voltage on input 4 (behind the digital/analog option), two PT100 inputs and a horticulture humidity input.
        private const string OptionLogger = $$"""
            { "Port": "{{Host}}:2101", "Address": 27, "Family": "HygroLogNTF",
              "HygroLogMeasurement": { "SerialNumber": "203027", "Probes": [ { "Type": "PT100", "Value1": 20 }, { "Type": "PT100", "Value1": 21 },
                                                                           { "Type": "HortHumi", "Value1": 55.5 } ] },
              "HLNTStatus": { "FirmwareRelease": "V2.10", "OptionType": "DigitalAnalog" },
              "HLNTProperties": { "ProbeSettings": [ {}, {}, {}, { "Type": "AnalogVolt" }, {}, {}, {} ] } }
            """;

        /// <summary>
        /// Uses probes 0 and 1 and builds the serial argument the same way as the descriptions, so
        /// each device object finds its own described transmitter.
        /// </summary>
        private static MeasureDeviceA3000 Transmitter(int address, int interval = 60) =>
            new(1, interval, [0, 1], "TCP", Host, 19200, address, " ", false, "6110" + address);

        /// <summary>
        /// Only probe 0 is used; the serial matches the 2030-prefixed logger descriptions.
        /// </summary>
        private static MeasureDeviceHLNT HygroLog(int address, int interval = 60) =>
            new(2, interval, [0], "TCP", Host, 19200, address, " ", false, "2030" + address);

        /// <summary>
        /// Update reports its result through UpdateDone, so the handler keeps the last event args.
        /// If the event is not raised before Update returns, the helper returns null and the first
        /// assertion on it throws.
        /// </summary>
        private static BaseDevice.UpdateDoneEventArgs Update(BaseDevice dev)
        {
            BaseDevice.UpdateDoneEventArgs done = null;
            dev.UpdateDone += (_, e) => done = e;
            dev.Update();
            return done;
        }

        [Fact]
        public void Update_Transmitter_ReadsDescribedFamilyProbesAndRelays()
        {
            // Address 11 is an HP23: probe 0 must carry 45.5 then 21.25 as humidity then
            // temperature, probe 1 the second probe's 50 and 22, and each relay becomes a probe of
            // its own.
            var dev = Transmitter(11);

            var done = Update(dev);

            Assert.True(done.Result);
            Assert.Equal("OK", done.StatusMsg);
            Assert.Equal(DeviceBase.RoDriverType.HP23, dev.Driver.DriverType);
            Assert.Equal(("611011", "HP23 bench"), (dev.Serial, dev.Description));
            Assert.Equal(new[] { 45.5f, 21.25f }, dev.Probes[0].Values.Select(v => v.Value));
            Assert.Equal(new[] { MeasurePointType.Humidity, MeasurePointType.Temperature }, dev.Probes[0].Values.Select(v => v.Type));
            Assert.Equal(new[] { 50f, 22f }, dev.Probes[1].Values.Select(v => v.Value));
            Assert.Equal(2, dev.Probes.OfType<MeasureProbeA3000Relais>().Count());
        }

        [Fact]
        public void Update_Logger_ReadsDescribedMeasurementAndBattery()
        {
            // Address 21 is a plain NT-F logger; the battery value 80 comes from HLNTStatus in its
            // description.
            var dev = HygroLog(21);

            var done = Update(dev);

            Assert.True(done.Result);
            Assert.Equal(HygroLogBase.HygroLogDriverType.HygroLogNTF, dev.Driver.DriverType);
            Assert.Equal("203021", dev.Serial);
            Assert.Equal((byte?)80, dev.Battery);
            Assert.Equal(new[] { 55.5f, 19.75f }, dev.Probes[0].Values.Select(v => v.Value));
            Assert.Equal(2, dev.Probes.OfType<MeasureProbeHLNTRelais>().Count());
        }

        [Fact]
        public void Update_AndLogData_OfLoggerInputs_CarryTheirValueTypes()
        {
            // Built directly rather than through HygroLog so that probe 9 is the used probe,
            // because the input logger at 24 holds a log file only for input 9. Its first two
            // inputs, Humi10_100 and CTemp, are expected to give one value each.
            var dev = new MeasureDeviceHLNT(2, 60, [9], "TCP", Host, 19200, 24, " ", false, "203024");
            Update(dev);
            var t = new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc);

            // The window starts at the single log record's own time stamp and spans an hour, so
            // that record is included; its two values must come back under probe 9, typed humidity
            // then temperature.
            var log = dev.GetLogData(t, t.AddHours(1));

            Assert.Equal(new[] { MeasurePointType.Humidity }, dev.Probes[0].Values.Select(v => v.Type));
            Assert.Equal(new[] { MeasurePointType.Temperature }, dev.Probes[1].Values.Select(v => v.Type));
            Assert.Equal(new[] { (9, (int)MeasurePointType.Humidity), (9, (int)MeasurePointType.Temperature) },
                         log.Select(v => (v.ProbeIdx, v.ValueType)));
        }

        [Fact]
        public void AdjustPT100_BehindTheAnalogInput_AcquiresAndAdjustsThatProbe()
        {
            // Address 25 uses the ten-input layout. The PT100 is the last described input but is
            // addressed as probe 10, because the analog input before it takes two places.
            var dev = HygroLog(25);
            Update(dev);

            var acquired = dev.Acquire(10, MeasurePointType.Temperature, 20f, true);
            // The test expects this second acquisition on the same point to report Error, while
            // the Adjust after it still succeeds.
            var again = dev.Acquire(10, MeasurePointType.Temperature, 21f, true);
            var adjusted = dev.Adjust(10, MeasurePointType.Temperature, true, true, DateTime.UtcNow);

            Assert.Equal((AdjustStatus.Success, AdjustStatus.Error, AdjustStatus.Success), (acquired.Status, again.Status, adjusted.Status));
        }

        [Fact]
        public void AdjustPT100_OnTwoProbes_EachKeepsItsOwnPoint()
        {
            // Address 27 has PT100 inputs at probes 0 and 1.
            var dev = HygroLog(27);
            Update(dev);
            // Probe 1's adjustment info is read before probe 0 is touched, so any spill-over from
            // the acquisition on probe 0 would show as a difference.
            var otherInfo = dev.ReadAdjustInfo(1, MeasurePointType.Temperature).Data;

            var acquired = dev.Acquire(0, MeasurePointType.Temperature, 20f, true);
            Assert.Equal(otherInfo, dev.ReadAdjustInfo(1, MeasurePointType.Temperature).Data);
            // Adjusting and clearing probe 1 must leave probe 0's acquired point exactly as
            // Acquire returned it.
            dev.Adjust(1, MeasurePointType.Temperature, true, true, DateTime.UtcNow);
            dev.DeleteAcquired(1, MeasurePointType.Temperature, 0, false);

            Assert.Equal(acquired.Data, dev.ReadAdjustInfo(0, MeasurePointType.Temperature).Data);
            // Address 27 is shared with other tests and the device keeps its state for the whole
            // process, so the acquired point is removed again.
            dev.DeleteAcquired(0, MeasurePointType.Temperature, 0, false);
        }

        [Fact]
        public void WriteProperties_LoggerAnalogInput_KeepsItsProbeType()
        {
            var dev = HygroLog(27);
            Update(dev);
            // The properties make a round trip through the digital/analog option model with one
            // field changed. Input 4 is ProbeSettings[3], described as AnalogVolt, and writing
            // must not reset that type.
            var web = new HLNTWebProperties_OptionDigitalAnalog { FirmwareVersion = "V2.10" };
            web.DeserializeReadAnswer(dev.ReadProperties().Data);
            web.Input4ScaleHigh = 50f;

            Assert.True(dev.WriteProperties(web.SerializeWriteParameter()).Status);
            Assert.Equal(HygroLogMeasurement.ProbeType.AnalogVolt, dev.ReadSpecific<HLNTProperties>(true).ProbeSettings[3].Type);
        }

        [Fact]
        public void WriteProperties_FlexOutputStage_IsStoredOnDevice()
        {
            var dev = HygroLog(26);
            Update(dev);
            var web = new FlexWebProperties_HTS3 { FirmwareVersion = "1.0" };
            web.DeserializeReadAnswer(dev.ReadProperties().Data);
            // The output stage is set from a raw enum value. WriteProperties must return exactly
            // the serialized parameters, and probe 0 must keep its older Analog type.
            web.OutputStage = (FlexProperties.eOutputType)2;

            var written = dev.WriteProperties(web.SerializeWriteParameter());

            Assert.True(written.Status);
            Assert.Equal(web.SerializeWriteParameter(), written.Data);
            Assert.Equal(HygroLogMeasurement.ProbeType.Analog, dev.ReadSpecific<FlexProperties>(true).ProbeSettings[0].Type);   // the older analog type stays
        }

        [Fact]
        public void Update_ModbusDevice_AfterConfigWithMoreMeasurepoints_ReadsAll()
        {
            // The Modbus module supplies the address and is disposed at the end of the test by the
            // using declaration.
            using var module = new ModbusInputModule();
            var config = ModbusDeviceConfig.GetRMS8ADC();
            var dev = new MeasureDeviceModbus(3, 60, [0], "TCP", module.Address, config);
            Update(dev);

            // Appends a copy of the first measurepoint, so the new config has one point more than
            // RMS8ADC; the second Update must still succeed and end with three probes.
            dev.UpdateConfig(new ModbusDeviceConfig { DeviceName = config.DeviceName, Measurepoints = [.. config.Measurepoints, config.Measurepoints[0]] });
            var done = Update(dev);

            Assert.True(done.Result);
            Assert.Equal(3, dev.Probes.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Update_WithoutDescribedDevice_ReportsCommunicationFailed(bool transmitter)
        {
            // Both families are tried at the undescribed address: each must report failure and
            // create no probes.
            BaseDevice dev = transmitter ? Transmitter(NoDevice) : HygroLog(NoDevice);

            var done = Update(dev);

            Assert.False(done.Result);
            Assert.Equal("Communication failed", done.StatusMsg);
            Assert.Empty(dev.Probes);
        }

        [Fact]
        public void WriteProperties_IsStoredOnDeviceAndReadBack()
        {
            // Address 12 serves only this test, so nothing else changes the values written here.
            var dev = Transmitter(12);
            Update(dev);
            var read = dev.ReadProperties();
            Assert.True(read.Status);
            var web = new HP23WebProperties_AnalogOut { FirmwareVersion = "2.1" };
            web.DeserializeReadAnswer(read.Data);
            // The low output value is stored as a short, which is why the read-back compares with
            // (short)-150.
            web.Out2Low = -150;
            web.Input1ScaleHigh = 99.5f;

            var written = dev.WriteProperties(web.SerializeWriteParameter());

            Assert.True(written.Status);
            var other = Transmitter(12);   // a new driver object finds the same device
            Update(other);
            var again = new HP23WebProperties_AnalogOut();
            again.DeserializeReadAnswer(other.ReadProperties().Data);
            Assert.Equal((short)-150, again.Out2Low);
            Assert.Equal(99.5f, again.Input1ScaleHigh);
            // The raw property bytes read through the new object must equal what WriteProperties
            // returned.
            Assert.Equal(written.Data, other.ReadProperties().Data);
        }

        [Fact]
        public void AdjustHumidity_AcquireThenAdjust_ReturnsTheProbesNewAdjustInfo()
        {
            var dev = Transmitter(14);
            Update(dev);
            var date = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

            // Acquire stores the reference 35 beside the probe's measured humidity 45.5, both in
            // hundredths, giving 3500 and 4550.
            var acquired = dev.Acquire(0, MeasurePointType.Humidity, 35f, true);
            var adjusted = dev.Adjust(0, MeasurePointType.Humidity, true, true, date);
            var info = dev.ReadAdjustInfo(0, MeasurePointType.Humidity).Data;

            // Info layout: [max][factory count][factor][date][10 x ref][user count][0][date][10 x ref][acquired count][0][10 x (time, ref, measured)]
            Assert.Equal(AdjustStatus.Success, acquired.Status);
            // By the layout above, with one byte each for max, factory count and factor, four
            // bytes for the date and twenty for ten references, the user count lands at 27, its
            // date at 29 and its first reference at 33. The acquired count sits at 53 and the
            // first acquired entry at 55, so after its four-byte time the reference is at 59 and
            // the measured value at 61.
            Assert.Equal(1, acquired.Data[53]);
            Assert.Equal(3500, BinaryPrimitives.ReadInt16LittleEndian(acquired.Data.AsSpan(59)));   // reference 35 %
            Assert.Equal(4550, BinaryPrimitives.ReadInt16LittleEndian(acquired.Data.AsSpan(61)));   // measured 45.5 %
            Assert.Equal(AdjustStatus.Success, adjusted.Status);
            // Adjust returns the new adjust info, so it must equal a fresh read: the acquired
            // count is back to 0, and the user section holds one point with reference 3500 and the
            // given date in Unix seconds.
            Assert.Equal(adjusted.Data, info);
            Assert.Equal(1, info[27]);
            Assert.Equal((uint)new DateTimeOffset(date).ToUnixTimeSeconds(), BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(29)));
            Assert.Equal(3500, BinaryPrimitives.ReadInt16LittleEndian(info.AsSpan(33)));
            Assert.Equal(0, info[53]);
        }

        [Theory]
        [InlineData(true, 31, 0, MeasurePointType.Temperature, 21.5f)]     // temperature probe
        [InlineData(true, 36, 1, MeasurePointType.DigitalInput, 1f)]       // digital input
        [InlineData(false, 27, 2, MeasurePointType.Humidity, 55.5f)]       // horticulture humidity probe, one value
        public void Update_Probe_IsTypedByWhatItMeasures(bool transmitter, int address, int probeIndex, MeasurePointType type, float value)
        {
            // Address 36 has a temperature probe and a digital input with value 1, expected at
            // probe 1. On logger 27 the horticulture humidity input is the third probe and gives
            // one humidity value.
            BaseDevice dev = transmitter ? Transmitter(address) : HygroLog(address);
            Update(dev);
            Assert.Equal(new[] { (type, value) }, dev.Probes[probeIndex].Values.Select(v => (v.Type, v.Value)));
        }

        [Fact]
        public void AdjustDiffPressure_Crp_EachDeviceKeepsItsOwnPoint()
        {
            // Two CRP1 transmitters at 34 and 35 must each accept an acquisition of their own.
            // Deleting both afterwards clears the state the devices keep for the process.
            var first = Transmitter(34);
            var second = Transmitter(35);
            Update(first);
            Update(second);

            Assert.Equal(AdjustStatus.Success, first.Acquire(0, MeasurePointType.DifferentialPressure, 1f, false).Status);
            Assert.Equal(AdjustStatus.Success, second.Acquire(0, MeasurePointType.DifferentialPressure, 2f, false).Status);
            first.DeleteAcquired(0, MeasurePointType.DifferentialPressure, 0, false);
            second.DeleteAcquired(0, MeasurePointType.DifferentialPressure, 0, false);
        }

        [Fact]
        public void Properties_Datexel8014_WithoutModule_AreAnError()
        {
            string address;
            // The using statement disposes the module at once, so nothing answers at the address
            // when the device is built; reading and writing properties must both fail.
            using (var module = new ModbusInputModule()) address = module.Address;
            var dev = new MeasureDeviceDatexel8014(4, 60, [0], "TCP", address, 1, null);

            Assert.False(dev.ReadProperties().Status);
            Assert.False(dev.WriteProperties(new MeasureDeviceDatexel8014.DatExcel8014Properties().SerializeWriteParameter()).Status);
        }

        [Fact]
        public void AdjustDiffPressure_Pf4_TwoAcquiredPoints_ReadAdjustInfoSucceeds()
        {
            // Two points are acquired on one PF4 probe, so ReadAdjustInfo has to handle more than
            // one acquired entry; both are deleted afterwards.
            var dev = Transmitter(32);
            Update(dev);
            dev.Acquire(0, MeasurePointType.DifferentialPressure, 1f, false);
            dev.Acquire(0, MeasurePointType.DifferentialPressure, 2f, false);

            var info = dev.ReadAdjustInfo(0, MeasurePointType.DifferentialPressure);

            Assert.Equal(AdjustStatus.Success, info.Status);
            dev.DeleteAcquired(0, MeasurePointType.DifferentialPressure, 1, false);
            dev.DeleteAcquired(0, MeasurePointType.DifferentialPressure, 0, false);
        }

        [Fact]
        public void WriteProperties_Pf5_UndeclaredPropertyId_ReturnsError()
        {
            var dev = Transmitter(33);
            Update(dev);
            // The bytes are little-endian: 0xEE,0x03 make 0x03EE, and 0xFF,0xFF form a property id
            // that no PF5 property uses, so the write must be rejected.
            Assert.False(dev.WriteProperties(new byte[] { 0xEE, 0x03, 0xFF, 0xFF }).Status);   // Pf5DiffP (1006), property id 0xFFFF
        }

        [Theory]
        [InlineData(true, 13, 2)]
        [InlineData(false, 22, 9)]
        public void SwitchRelais_SwitchesTheDeviceRelay(bool transmitter, int address, int probeIndex)
        {
            // On the HP23 at 13, index 2 is the first relay after the two measurement probes; on
            // the logger at 22 the relay is switched at index 9. After a new Update the first
            // relay must be on and the second still off.
            BaseDevice dev = transmitter ? Transmitter(address) : HygroLog(address);
            Update(dev);

            Assert.True(dev.SwitchRelais(probeIndex, 1));
            Update(dev);

            var relays = dev.Probes.Where(p => p is MeasureProbeA3000Relais or MeasureProbeHLNTRelais).ToList();
            Assert.Equal(new[] { 1f, 0f }, relays.Select(r => r.Values[0].Value));
        }

        [Theory]
        [InlineData(true, 15, 45.5f, 21.25f)]
        [InlineData(false, 23, 55.5f, 19.75f)]
        public void GetLogData_AfterCheckEnabledLogging_ReturnsRecordedValues(bool transmitter, int address, float humi, float temp)
        {
            // A 1 s interval lets the 2.5 s wait produce at least two records. The window starts
            // one second before Update so the first record falls inside it.
            BaseDevice dev = transmitter ? Transmitter(address, 1) : HygroLog(address, 1);
            var from = DateTime.UtcNow.AddSeconds(-1);
            Update(dev);

            dev.Check();   // writes the log configuration with the 1 s interval
            Thread.Sleep(2500);
            var log = dev.GetLogData(from, DateTime.UtcNow.AddSeconds(1));

            var probe0 = log.Where(v => v.ProbeIdx == 0).ToList();
            Assert.True(probe0.Select(v => v.Timestamp).Distinct().Count() >= 2);
            // ValueIdx 0 is humidity and any other index is temperature, and each value equals the
            // described probe value of that family.
            Assert.All(probe0, v => Assert.Equal(v.ValueIdx == 0 ? humi : temp, v.Val));
            Assert.All(probe0, v => Assert.Equal((int)(v.ValueIdx == 0 ? MeasurePointType.Humidity : MeasurePointType.Temperature), v.ValueType));
        }
    }
}
