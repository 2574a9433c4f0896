/*
 * Connects a logger reached through the HLNT driver to the monitoring base class. It polls
 * measurements and status, maps probe inputs and relays into the base Probes list, and sends
 * property, log, relay and adjustment commands to helpers chosen by driver type. Device reads go
 * through ReadSpecific, which keeps the last good object per type in _deviceObjects and sets
 * Available from every exchange. WriteObject keeps that cache in step with writes. Adjustment
 * commands first check the firmware and probe type. They then either open a driver routed through
 * the logger to one probe or, for PT100 temperature, keep one acquired point per probe in _acqData
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.HygroLogNTF;
using AlleRen.Model.Monitoring.Probes;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.HygroLog;
using RoDevicePortable.Driver.HygroLog.HygroFlex;
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using static RoDevicePortable.PortDriver.AsciiProtocoll;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Driver.Enums;
using wDevicePortable.PlattformImplementations.OSImpl;

namespace AlleRen.Model.Monitoring;

public class MeasureDeviceHLNT : BaseDevice
{
    /// <summary>
    /// Logger driver. Its port settings are copied whenever a per-probe or Flex driver is created.
    /// </summary>
    public HLNT Driver { get; }
    /// <summary>
    /// Serial number the logger is expected to report. Update replaces it only after three
    /// consecutive polls report a different one.
    /// </summary>
    private string _serialnumber;
    /// <summary>
    /// Counts consecutive polls whose serial differs from _serialnumber; any matching poll resets
    /// it to zero.
    /// </summary>
    private int _changedSerialCounter;
    /// <summary>
    /// Probe serial per converted input slot, mirrored in a JSON file named after the logger
    /// serial. It stays null until the first successful status read.
    /// </summary>
    private string[] _probeSerials;
    /// <summary>
    /// Cache of the last object read or written, keyed by its exact runtime type. Non-forced reads
    /// are answered from here.
    /// </summary>
    private readonly Dictionary<System.Type, object> _deviceObjects;
    /// <summary>
    /// Acquired PT100 point per probe index, at most one per index. It lives only in memory, so it
    /// is lost when the object is recreated.
    /// </summary>
    private readonly Dictionary<int, AcquiredItem> _acqData = new();
    /// <summary>
    /// Passed by ref to CheckCleanup, which can update it between calls.
    /// </summary>
    private DateTime _lastCleanup = DateTime.MinValue;

    public MeasureDeviceHLNT(int sqlid, int intervall, List<int> usedProbes, string portType, string portAddr, int baud, int devAddr, string deviceId,
                             bool slave, string serial)
        : base(sqlid, intervall, usedProbes)
    {
        // The port type text is resolved to a System.Type that tells the driver which port
        // implementation to open.
        System.Type tPortType = ParseDriverName(portType);
        // Only the first character of deviceId is used, so an empty deviceId throws
        // IndexOutOfRangeException here.
        HLNT driver = new(tPortType, portAddr, deviceId[0], devAddr, slave) { Baudrate = baud };
        Driver = driver;
        // The device counts as unavailable until the first successful read.
        Available = false;
        _deviceObjects = new Dictionary<System.Type, object>();
        _serialnumber = serial;
        _changedSerialCounter = 0;
    }

    public override void Update()
    {
        // A forced read always queries the device. A failure leaves Available false and skips all
        // processing below.
        HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(true);
        if (Available && meas is not null)
        {
            string ntSerial = meas.SerialNumber;
            // Runs before UpdateMeasure so that _probeSerials is loaded by the time probe serials
            // are copied into Probes.
            UpdateDeviceSpecific(ntSerial);
            UpdateMeasure(meas);
            // A serial change marks the device unavailable for this poll, even though the
            // measurement was already applied above.
            if (HasExpectedSerialChanged(_serialnumber, ntSerial))
            {
                Available = false;
                _changedSerialCounter++;
                // Example: expected "A", then three polls read "B". The counter goes 1, 2, 3. On
                // the third poll "B" becomes the expected serial and the counter is reset, so a
                // fourth "B" poll is reported as available.
                if (_changedSerialCounter == 3)
                {
                    _serialnumber = ntSerial;
                    _changedSerialCounter = 0;
                }
            }
            else
            {
                _changedSerialCounter = 0;
            }
        }

        // The event fires on every call, whether or not communication worked.
        OnUpdateDone(new UpdateDoneEventArgs
            { Result = Available, TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)), StatusMsg = Available ? "OK" : "Communication failed" });
    }

    private void UpdateDeviceSpecific(string deviceSerial)
    {
        // The file sits in the application base directory and is named after the serial that the
        // logger reported in this poll.
        string probesFile = Path.Combine(Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath), deviceSerial + "_probes.json");

        // Status data, battery and probe serials are read only for the NT and NTF logger types.
        if (Driver.DriverType is HygroLogBase.HygroLogDriverType.HygroLogNTF or HygroLogBase.HygroLogDriverType.HygroLogNT)
        {
            HLNTStatus hsta = ReadSpecific<HLNTStatus>(true);
            if (hsta is not null)
            {
                Battery = hsta.Battery;

                // On the first call the serials come from the saved file if one exists. Otherwise
                // the current status is used and written to a new file.
                if (_probeSerials is null)
                {
                    if (File.Exists(probesFile))
                    {
                        _probeSerials = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(File.ReadAllText(probesFile));
                    }
                    else
                    {
                        _probeSerials = hsta.Probes.Select(p => p.Serial).ToArray();
                        File.WriteAllText(probesFile, Newtonsoft.Json.JsonConvert.SerializeObject(_probeSerials));
                    }
                }

                // A slot is overwritten only by a non-null, non-empty serial that differs from the
                // stored one. An input that reports no serial therefore keeps the last serial
                // remembered for it.
                string[] serials = hsta.Probes.Select(p => p.Serial).ToArray();
                for (int i = 0; i < serials.Length; i++)
                {
                    if (serials[i] is not null && serials[i] != _probeSerials[i] && serials[i] != string.Empty)
                    {
                        _probeSerials[i] = serials[i]; // update and save to file if Status does not match the previous one
                        File.WriteAllText(probesFile, Newtonsoft.Json.JsonConvert.SerializeObject(_probeSerials));
                    }
                }
            }
        }
    }

    public override void Check()
    {
        // Nothing is checked while the device is unavailable, and only the NTF type runs checks.
        // They run in this order: status, properties, log config, cleanup.
        if (!Available) return;
        if (Driver.DriverType == HygroLogBase.HygroLogDriverType.HygroLogNTF)
        {
            HLNTFunctions.CheckStatus(this);
            HLNTFunctions.CheckProperties(this);
            HLNTFunctions.CheckLogConfig(this);
            HLNTFunctions.CheckCleanup(this, ref _lastCleanup);
        }
    }

    public override PropertyCommandResult ReadProperties()
    {
        // Only the NTF and Flex driver types support properties; every other type gets an error
        // result.
        switch (Driver.DriverType)
        {
            case HygroLogBase.HygroLogDriverType.HygroLogNTF:
                return HLNTFunctions.ReadProperties(this);
            case HygroLogBase.HygroLogDriverType.HygroFlex:
                return FlexFunctions.ReadProperties(this);
            default:
                return PropertyCommandResult.Error();
        }
    }

    public override PropertyCommandResult WriteProperties(byte[] data)
    {
        // The payload starts with a two-byte firmware ID and a two-byte length, decoded in the
        // machine's byte order. The whole buffer, header included, is passed on. It needs at least
        // four bytes or BitConverter throws.
        FirmwareID fwId = (FirmwareID)BitConverter.ToUInt16(data, 0);
        ushort length = BitConverter.ToUInt16(data, 2);

        switch (Driver.DriverType)
        {
            case HygroLogBase.HygroLogDriverType.HygroLogNTF:
                return HLNTFunctions.WriteProperties(this, fwId, length, data);
            case HygroLogBase.HygroLogDriverType.HygroFlex:
                return FlexFunctions.WriteProperties(this, fwId, length, data);
            default:
                return PropertyCommandResult.Error();
        }
    }

    public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type)
    {
        // When adjustment is not possible, the result is a success carrying empty info for the
        // requested type, not an error.
        if (CanAdjust(probeIndex, type))
        {
            DeviceBase dev = CreateHCCDriver(probeIndex);
            if (type == MeasurePointType.Humidity)
            {
                return HygroClipFunctionsAdjust.ReadAdjustInfoHumi(dev);
            }
            if (type == MeasurePointType.Temperature)
            {
                // The measurement comes from the cache. probeIndex counts positions in the
                // converted list, where an analog input takes two places.
                HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
                if (ConvertProbes(meas.Probes)[probeIndex].Type == HygroLogMeasurement.ProbeType.PT100)
                {
                    // PT100 info is built from _acqData, not read through dev.
                    return ReadAdjustInfoTempPT100(probeIndex);
                }
                return HygroClipFunctionsAdjust.ReadAdjustInfoTemp(dev);
            }
        }

        return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
    }

    public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos)
    {
        if (CanAdjust(probeIndex, type))
        {
            DeviceBase dev = CreateHCCDriver(probeIndex);
            if (type == MeasurePointType.Humidity)
            {
                return HygroClipFunctionsAdjust.AcquireHumi(dev, refValue, returnAdjustInfos);
            }
            if (type == MeasurePointType.Temperature)
            {
                HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
                // The measured value stored for a PT100 point is Value1 from the cached
                // measurement, so it reflects the last read rather than a fresh one.
                var probe = ConvertProbes(meas.Probes)[probeIndex];
                HygroLogMeasurement.ProbeType pType = probe.Type;
                float measValue = probe.Value1;
                if (pType == HygroLogMeasurement.ProbeType.PT100)
                {
                    return AcquireTempPT100(dev, probeIndex, refValue, measValue);
                }

                return HygroClipFunctionsAdjust.AcquireTemp(dev, refValue, returnAdjustInfos);
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.InvalidProbeType);
    }

    public override AdjustCommandResult DeleteAcquired(byte probeIndex, MeasurePointType type, byte ptIdx, bool returnAdjustInfos)
    {
        if (CanAdjust(probeIndex, type))
        {
            DeviceBase dev = CreateHCCDriver(probeIndex);
            if (type == MeasurePointType.Humidity)
            {
                return HygroClipFunctionsAdjust.DeleteAcquiredHumi(dev, ptIdx, returnAdjustInfos);
            }
            if (type == MeasurePointType.Temperature)
            {
                HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
                // For PT100 the point index ptIdx is not used; the single stored point for the
                // probe is removed.
                if (ConvertProbes(meas.Probes)[probeIndex].Type == HygroLogMeasurement.ProbeType.PT100)
                {
                    return DeleteAcquiredTempPT100(dev, probeIndex);
                }

                return HygroClipFunctionsAdjust.DeleteAcquiredTemp(dev, ptIdx, returnAdjustInfos);
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.InvalidProbeType);
    }

    public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints,
                                               DateTime adjustDate)
    {
        if (CanAdjust(probeIndex, type))
        {
            DeviceBase dev = CreateHCCDriver(probeIndex);
            if (type == MeasurePointType.Humidity)
            {
                return HygroClipFunctionsAdjust.AdjustHumi(dev, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
            }
            if (type == MeasurePointType.Temperature)
            {
                HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
                // For PT100 the adjust date and the delete and return flags are not used;
                // AdjustTempPT100 decides from the stored point alone.
                if (ConvertProbes(meas.Probes)[probeIndex].Type == HygroLogMeasurement.ProbeType.PT100)
                {
                    return AdjustTempPT100(dev, probeIndex);
                }

                return HygroClipFunctionsAdjust.AdjustTemp(dev, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.InvalidProbeType);
    }

    public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos,
                                                      bool deleteAcquiredPoints, DateTime adjustDate)
    {
        if (CanAdjust(probeIndex, type))
        {
            DeviceBase dev = CreateHCCDriver(probeIndex);
            if (type == MeasurePointType.Humidity)
            {
                return HygroClipFunctionsAdjust.AcquireAdjustHumi(dev, refValue, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
            }
            if (type == MeasurePointType.Temperature)
            {
                HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
                // For PT100 the reference is written directly, without using the cached measured
                // value.
                if (ConvertProbes(meas.Probes)[probeIndex].Type == HygroLogMeasurement.ProbeType.PT100)
                {
                    return AcquireAdjustTempPT100(dev, probeIndex, refValue);
                }

                return HygroClipFunctionsAdjust.AcquireAdjustTemp(dev, refValue, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.InvalidProbeType);
    }

    public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate)
    {
        if (CanAdjust(probeIndex, type))
        {
            DeviceBase dev = CreateHCCDriver(probeIndex);
            if (type == MeasurePointType.Humidity)
            {
                return HygroClipFunctionsAdjust.DeleteHumiAdjust(dev, deleteDate, returnAdjustInfos);
            }
            if (type == MeasurePointType.Temperature)
            {
                HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
                // For PT100 this removes the probe's stored acquired point and leaves the probe
                // itself untouched. deleteDate is not used.
                if (ConvertProbes(meas.Probes)[probeIndex].Type == HygroLogMeasurement.ProbeType.PT100)
                {
                    return DeleteAcquiredTempPT100(dev, probeIndex);
                }

                return HygroClipFunctionsAdjust.DeleteTempAdjust(dev, deleteDate, returnAdjustInfos);
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.InvalidProbeType);
    }

    public AdjustCommandResult ReadAdjustInfoTempPT100(byte probeIndex)
    {
        // PT100 info is built locally, not read from the probe. It reports one user adjustment
        // with reference 0 and a single acquired slot, which holds this probe's stored point.
        AdjustInfoDataHC2Temp info = new()
        {
            Status = AdjustStatus.Success,
            FactoryAdjustCount = 255,
            FactoryAdjustDate = default(DateTime),
            FactoryAdjustRefs = new float[1],
            UserAdjustCount = 255,
            UserAdjustDate = default(DateTime),
            UserAdjustRefs = new float[1],
            AcquiredCount = (byte)(_acqData.ContainsKey(probeIndex) ? 1 : 0),
            Acquired = Enumerable.Range(0, 1).Select(x => new AcquiredItem()).ToArray()
        };

        info.UserAdjustCount = 1;
        info.UserAdjustRefs[0] = 0.0f;
        // A new item receives only Time, Reference and Measured, so the returned info does not
        // share the stored object.
        if (_acqData.ContainsKey(probeIndex))
        {
            info.Acquired[0] = new AcquiredItem();
            info.Acquired[0].Time = _acqData[probeIndex].Time;
            info.Acquired[0].Reference = _acqData[probeIndex].Reference;
            info.Acquired[0].Measured = _acqData[probeIndex].Measured;
        }

        // The info is serialized into the command data that the caller receives.
        return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, info.SerializeReadParameter());
    }

    public AdjustCommandResult AcquireTempPT100(DeviceBase dev, byte probeIndex, float refValue, float measValue)
    {
        // One acquired point per probe index is allowed. A second acquire for the same probe
        // before delete or adjust is rejected.
        if (!_acqData.TryAdd(probeIndex, new AcquiredItem { Time = DateTime.Now, Reference = refValue, Measured = measValue }))
        {
            return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
        }

        // Returns the rebuilt info, so the caller sees the point that was just stored.
        AdjustCommandResult acqInfo = ReadAdjustInfoTempPT100(probeIndex);
        if (acqInfo is not null)
        {
            return AdjustCommandResult.Success(RfAdjustCommand.Acquire, acqInfo.Data);
        }

        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
    }

    public AdjustCommandResult AdjustTempPT100(DeviceBase dev, byte probeIndex)
    {
        // Adjustment runs only with this probe's stored point. Only its reference is sent, not the
        // stored measured value. Without a point, nothing is written and the current info is
        // returned. A failed write keeps the point and returns an error.
        if (_acqData.TryGetValue(probeIndex, out AcquiredItem acqItem))
        {
            Code code = DoAdjustPT100(dev, acqItem.Reference);
            if (code != Code.NoError)
            {
                return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
            }
            // The point is removed only after the write succeeded, so a failed adjust can be
            // retried with the same reference.
            _acqData.Remove(probeIndex);
        }

        Task.Delay(1000);
        AdjustCommandResult info = ReadAdjustInfoTempPT100(probeIndex);
        if (info is not null)
        {
            return AdjustCommandResult.Success(RfAdjustCommand.Adjust, info.Data);
        }

        return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
    }

    public AdjustCommandResult AcquireAdjustTempPT100(DeviceBase dev, byte probeIndex, float refValue)
    {
        // Adjusts directly with the given reference and discards this probe's stored point. A
        // failed write keeps it and returns an error.
        if (DoAdjustPT100(dev, refValue) != Code.NoError)
        {
            return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
        }
        // Any stored point for this probe is dropped, including one left by a separate Acquire
        // call.
        _acqData.Remove(probeIndex);

        Task.Delay(1000);
        AdjustCommandResult info = ReadAdjustInfoTempPT100(probeIndex);
        if (info is not null)
        {
            return AdjustCommandResult.Success(RfAdjustCommand.Adjust, info.Data);
        }

        return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
    }

    public AdjustCommandResult DeleteAcquiredTempPT100(DeviceBase dev, byte probeIndex)
    {
        // Removing a key that is not present does nothing, so the call succeeds whether or not a
        // point was stored.
        if (_acqData.Count > 0)
        {
            _acqData.Remove(probeIndex);
        }

        // The info reflects the state after removal, with AcquiredCount 0.
        AdjustCommandResult info = ReadAdjustInfoTempPT100(probeIndex);
        if (info is not null)
        {
            return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, info.Data);
        }

        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);
    }

    private static Code DoAdjustPT100(DeviceBase dev, float refValue)
    {
        // The adjust object always names probe 0. The input is chosen by the HCCProbeNumber that
        // CreateHCCDriver set on dev.
        DeviceAdjust adjust = new()
        {
            ProbeNumber = 0, Parameter = DeviceAdjust.eAdjParameter.Temp, Action = DeviceAdjust.eAdjAction.Adjust,
            RefValue = refValue
        };
        // Up to three write attempts, 100 ms apart. The last code decides the result.
        Code code = WriteRetry(dev, adjust);
        return code;
    }

    public override bool SwitchRelais(int probeIndex, int value)
    {
        // Short-circuits: for any type other than NTF the relay helper is not called and the
        // result is false.
        return Driver.DriverType == HygroLogBase.HygroLogDriverType.HygroLogNTF && HLNTFunctions.SwitchRelais(this, probeIndex, value);
    }

    public override List<Value> GetLogData(DateTime from, DateTime to)
    {
        // Only NTF loggers supply log data; other types return an empty list.
        if (Driver.DriverType == HygroLogBase.HygroLogDriverType.HygroLogNTF)
        {
            return HLNTFunctions.GetLogData(this, from, to);
        }

        return new List<Value>();
    }

    private void UpdateMeasure(HygroLogMeasurement meas)
    {
        // The driver type is detected again on each update, so later dispatch by DriverType
        // follows the connected device.
        Driver.AutoDetectDriverType();
        Serial = meas.SerialNumber;
        Description = meas.Description;

        // Probes holds the converted inputs first, then one entry per relay. Example: inputs
        // humidity, analog, PT100 give four probe entries at 0 to 3, and relays start at index 4.
        List<HygroLogMeasurement.HygroLogProbeMeasurement> probes = ConvertProbes(meas.Probes);
        // The list only grows. Entries beyond the current count stay from earlier polls.
        while (Probes.Count < probes.Count)
        {
            MeasureProbe prb = new MeasureProbeHLNT();
            Probes.Add(prb);
        }
        for (int i = 0; i < probes.Count; i++)
        {
            // A slot holding another probe type is replaced before updating, so the cast below
            // finds a MeasureProbeHLNT.
            if (Probes[i] is not MeasureProbeHLNT)
            {
                Probes[i] = new MeasureProbeHLNT();
            }
            (Probes[i] as MeasureProbeHLNT)!.Update(probes[i]);
        }

        // Relay entries are appended after the converted inputs, using the same grow-only rule.
        while (Probes.Count < probes.Count + meas.Relais.Count)
        {
            MeasureProbe prb = new MeasureProbeHLNTRelais();
            Probes.Add(prb);
        }
        for (int i = 0; i < meas.Relais.Count; i++)
        {
            (Probes[probes.Count + i] as MeasureProbeHLNTRelais)!.Update(meas.Relais[i]);
        }

        // Only the first seven converted entries are checked. Serials from _probeSerials are
        // applied only to humidity/temperature and Flex probes, overriding what the update set.
        for (int i = 0; i < 7; i++)
        {
            if (probes[i].Type is HygroLogMeasurement.ProbeType.HumiTempSensor or HygroLogMeasurement.ProbeType.FlexProbe)
            {
                if (_probeSerials?.Length > i)
                {
                    Probes[i].Serial = _probeSerials[i];
                }
            }
        }
    }

    private bool CanAdjust(byte prbIdx, MeasurePointType mpType)
    {
        // All three checks must hold. Each reads cached objects, so they reflect the most recent
        // reads.
        bool devAdj = CanAdjustDevice();
        bool prbAdj = CanAdjustProbe(prbIdx);
        bool mpTypeAdj = mpType == MeasurePointType.Humidity || mpType == MeasurePointType.Temperature;

        return devAdj && prbAdj && mpTypeAdj;
    }

    private bool CanAdjustDevice()
    {
        if (Driver.DriverType == HygroLogBase.HygroLogDriverType.HygroLogNTF)
        {
            HLNTStatus hsta = ReadSpecific<HLNTStatus>(false);
            if (hsta is not null)
            {
                // Only digits and dots are kept from the firmware text before parsing. Example:
                // "V2.1b" becomes "2.1", which parses to 2.1, so adjustment is allowed. "1.9"
                // gives false. "2.1.3" does not parse, so it also gives false.
                string vStr = new(hsta.FirmwareRelease.Where(c => char.IsDigit(c) || c == '.').ToArray());
                float version = float.NaN;
                if (float.TryParse(vStr, NumberStyles.Float, CultureInfo.InvariantCulture, out version))
                {
                    return version >= 2f;
                }
            }
        }

        // Every type other than NTF, and any failed status read, ends here with false.
        return false;
    }

    private bool CanAdjustProbe(byte prbIdx)
    {
        // A cached measurement is used. A failed read gives null and so false.
        HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
        if (meas is not null)
        {
            List<HygroLogMeasurement.HygroLogProbeMeasurement> probes = ConvertProbes(meas.Probes);
            // An index past the end of the converted list is not adjustable.
            if (probes.Count > prbIdx)
            {
                switch (probes[prbIdx].Type)
                {
                    // Only Flex, PT100 and humidity/temperature probes accept adjustment; analog
                    // halves and other types do not.
                    case HygroLogMeasurement.ProbeType.FlexProbe or HygroLogMeasurement.ProbeType.PT100 or HygroLogMeasurement.ProbeType.HumiTempSensor:
                        return true;
                    default:
                        return false;
                }
            }
        }

        return false;
    }

    private DeviceBase CreateHCCDriver(byte prbIdx)
    {
        // A fresh driver on the logger's port settings (baud rate included), routed through the logger to the probe
        // given by HCCProbeNumber. That is the logger's own input number: prbIdx counts in the
        // converted list, where an analog input takes two places.
        HygroLogMeasurement meas = ReadSpecific<HygroLogMeasurement>(false);
        DeviceBase dev = new(Driver.PortType, Driver.PortAddress, Driver.DeviceID, Driver.DeviceAddress, Driver.Slave);
        dev.Baudrate = Driver.Baudrate;
        dev.ComViaHygroLog = true;
        // Example: inputs humidity, analog, PT100 convert to [HT, A1, A2, PT]. With prbIdx 3 the
        // PT100 entry is the same object in both lists, so IndexOf returns its input number 2.
        dev.HCCProbeNumber = (byte)meas.Probes.IndexOf(ConvertProbes(meas.Probes)[prbIdx]);
        return dev;
    }

    /// <summary>
    /// Tries up to retry times with a 100 ms pause after each failure and returns the last code.
    /// With retry 0 no read happens and NoError is returned.
    /// </summary>
    private static Code ReadRetry(DeviceBase dev, IReadObject ro, byte retry = 3, int addTimeout = 0)
    {
        Code code = Code.NoError;
        for (int i = 0; i < retry; i++)
        {
            code = dev.Read(ro, 1000, 1000 + addTimeout);
            if (code == Code.NoError)
            {
                break;
            }
            Thread.Sleep(100);
        }

        return code;
    }

    /// <summary>
    /// Same retry pattern as ReadRetry, but with an 800 ms first timeout for writes.
    /// </summary>
    private static Code WriteRetry(DeviceBase dev, IWriteObject wo, byte retry = 3, int addTimeout = 0)
    {
        Code code = Code.NoError;
        for (int i = 0; i < retry; i++)
        {
            code = dev.Write(wo, 800, 1000 + addTimeout);
            if (code == Code.NoError)
            {
                break;
            }
            Thread.Sleep(100);
        }
        return code;
    }

    private static List<HygroLogMeasurement.HygroLogProbeMeasurement> ConvertProbes(List<HygroLogMeasurement.HygroLogProbeMeasurement> probes)
    {
        // Entries keep the order of the logger's inputs. Each analog input is split in place into
        // two entries.
        List<HygroLogMeasurement.HygroLogProbeMeasurement> retList = new List<HygroLogMeasurement.HygroLogProbeMeasurement>();
        foreach (HygroLogMeasurement.HygroLogProbeMeasurement prb in probes)
        {
            if (prb.Type == HygroLogMeasurement.ProbeType.AnalogInput)
            {
                // Both halves are clones, so each can carry one channel as Value1. Example: Value1
                // 4.0 and Value2 7.5 become entries (4.0, NaN) and (7.5, NaN), each with Value2
                // marked not available.
                HygroLogMeasurement.HygroLogProbeMeasurement prb1 = prb.XMLCloneObject();
                HygroLogMeasurement.HygroLogProbeMeasurement prb2 = prb.XMLCloneObject();

                prb1.Value1 = prb.Value1;
                prb1.Value1Status = prb.Value1Status;
                prb1.Value2 = float.NaN;
                prb1.Value2Status.Value = HygroLogMeasurement.ValueStatus.NotAvailable;

                prb2.Value1 = prb.Value2;
                prb2.Value1Status = prb.Value2Status;
                prb2.Value2 = float.NaN;
                prb2.Value2Status.Value = HygroLogMeasurement.ValueStatus.NotAvailable;

                retList.Add(prb1);
                retList.Add(prb2);
            }
            else
            {
                // Other probe types are added as the same object, which lets IndexOf in
                // CreateHCCDriver find them in the original list.
                retList.Add(prb);
            }
        }

        return retList;
    }

    public T ReadSpecific<T>(bool forceRead) where T : class
    {
        // A non-forced read returns the cached object whenever one exists, however old it is.
        if (!forceRead && _deviceObjects.ContainsKey(typeof(T)))
        {
            return _deviceObjects[typeof(T)] as T;
        }

        T obj = Activator.CreateInstance<T>();

        // The read action is chosen by the runtime type of T. The five supported types are
        // measurement, status, properties, log config and Flex properties.
        Func<Code> exFunc = null;

        if (obj is HygroLogMeasurement)
        {
            exFunc = () =>
            {
                return Driver.ReadMeasurementData(obj as HygroLogMeasurement, 800, 1000);
            };
        }
        if (obj is HLNTStatus)
        {
            exFunc = () =>
            {
                return Driver.ReadStatusData(obj as HLNTStatus, 800, 1000);
            };
        }
        if (obj is HLNTProperties)
        {
            exFunc = () =>
            {
                return Driver.ReadProperties(obj as HLNTProperties, 800, 1000);
            };
        }
        if (obj is HLNTLogConfig)
        {
            exFunc = () =>
            {
                return Driver.ReadLogConfig(obj as HLNTLogConfig, 800, 1000);
            };
        }
        if (obj is FlexProperties fp)
        {
            exFunc = () =>
            {
                return ReadFlexProperties(fp);
            };
        }

        Code ec = exFunc();

        // A second attempt after 500 ms is made only if the device was available before this read.
        // An unavailable device gets a single attempt per call.
        if (ec != Code.NoError && Available)
        {
            Thread.Sleep(500);
            ec = exFunc();
        }

        // Every read, success or failure, sets Available, which Update, Check and the status event
        // rely on.
        Available = ec == Code.NoError;

        if (Available)
        {
            // On success the new object replaces the cache entry. On failure the old entry is kept
            // and null is returned.
            _deviceObjects[typeof(T)] = obj;
            return obj;
        }

        return null;
    }

    public bool WriteObject(object writeObj)
    {
        // A write also sets Available, so a failed write marks the device unavailable until a
        // later read succeeds.
        Available = DoWriteObject(writeObj);
        if (Available)
        {
            System.Type objectType = writeObj.GetType();
            // On success the cache is updated only if an entry for this type already exists; a
            // write never adds a new one.
            if (_deviceObjects.ContainsKey(objectType))
            {
                _deviceObjects[objectType] = writeObj;
            }
        }
        else
        {
            System.Type objectType = writeObj.GetType();
            if (_deviceObjects.ContainsKey(objectType))
            {
                // On failure the cached entry is dropped, so the next non-forced read goes to the
                // device.
                _deviceObjects.Remove(objectType);
            }
        }

        return Available;
    }

    private bool DoWriteObject(object writeObj)
    {
        Func<Code> exFunc = null;
        if (writeObj is HLNTProperties)
        {
            exFunc = () =>
            {
                return Driver.WriteProperties(writeObj as HLNTProperties, 800, 1000);
            };
        }
        if (writeObj is HLNTLogConfig)
        {
            exFunc = () =>
            {
                return Driver.WriteLogConfig(writeObj as HLNTLogConfig, 800, 1000);
            };
        }
        if (writeObj is FlexProperties fp)
        {
            exFunc = () =>
            {
                return WriteFlexProperties(fp);
            };
        }

        Code ec = exFunc();

        // Available here still holds the value from before this write, so the single 500 ms retry
        // follows the same rule as in ReadSpecific.
        if (ec != Code.NoError && Available)
        {
            Thread.Sleep(500);
            ec = exFunc();
        }

        return ec == Code.NoError;
    }

    private Flex CreateFlexDriver()
    {
        // Builds a new Flex driver on the logger's port settings for every Flex property read or
        // write.
        return new Flex(Driver.PortType, Driver.PortAddress, Driver.DeviceID, Driver.DeviceAddress, Driver.Slave);
    }

    private Code ReadFlexProperties(FlexProperties props)
    {
        Flex flexDriver = CreateFlexDriver();
        return flexDriver.ReadProperties(props, 800, 1000);
    }

    private Code WriteFlexProperties(FlexProperties props)
    {
        Flex flexDriver = CreateFlexDriver();
        return flexDriver.WriteProperties(props, 800, 1000);
    }
}
