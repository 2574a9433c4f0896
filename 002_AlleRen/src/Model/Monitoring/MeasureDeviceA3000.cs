/*
 * Wraps one A3000-family device driver behind BaseDevice and routes monitoring, property, relay,
 * log and adjustment calls to static helper classes chosen by Driver.DriverType. Update
 * force-reads a DeviceMeasurement, rebuilds Serial, Description and the Probes list from it, and
 * then raises OnUpdateDone. ReadSpecific and WriteObject share a per-type object cache and set
 * Available from each transfer result. As a result, every read or write also drives the flag that
 * Update and Check consult. Adjustment calls send humidity and temperature to the HygroClip
 * helpers and differential pressure to the PF4, PF5 or CRP1 helpers, using a driver from
 * GetProbeAdjustDriver.
 */
using System;
using System.Collections.Generic;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using RoDevicePortable.Driver.A3000;
using wDevicePortable.Driver.Enums;
using JaldaTro.Model;

namespace AlleRen.Model.Monitoring
{
    public class MeasureDeviceA3000 : BaseDevice
    {
        /// <summary>
        /// Serial number expected at construction; Update compares it with the serial the device
        /// reports and marks the device unavailable when HasExpectedSerialChanged says they differ.
        /// </summary>
        private readonly string _serialnumber;
        /// <summary>
        /// Cache keyed by the object's runtime type, holding the last instance read or written.
        /// ReadSpecific adds and replaces entries. WriteObject only replaces existing entries on
        /// success and removes them on failure, so it never adds a new type.
        /// </summary>
        private readonly Dictionary<Type, object> _deviceObjects;

        public DeviceBase Driver { get; }

        /// <summary>
        /// Only the first character of deviceId is passed to the driver, so a null or empty
        /// deviceId throws here; a null portAddr becomes an empty string. Available starts false
        /// and becomes true only after a successful read.
        /// </summary>
        public MeasureDeviceA3000(int sqlId, int intervall, List<int> usedProbes, string portType, string portAddr,
            int baud, int devAddr, string deviceId, bool slave, string serial) : base(sqlId, intervall, usedProbes)
        {
            var drvType = ParseDriverName(portType);
            Driver = new DeviceBase(drvType, portAddr ?? string.Empty, deviceId[0], devAddr, slave)
            {
                Baudrate = baud
            };
            _deviceObjects = new Dictionary<Type, object>();
            Available = false;
            _serialnumber = serial;
        }

        /// <summary>
        /// forceRead bypasses the cache so each cycle talks to the device. On a serial mismatch the
        /// measurement is still applied, but Available is cleared afterwards. The event is raised
        /// on every call, including failures, with a UTC timestamp rounded down to the whole
        /// second, e.g. 12:00:05.734 becomes 12:00:05.
        /// </summary>
        public override void Update()
        {
            var meas = ReadSpecific<DeviceMeasurement>(true);
            if (Available && meas != null)
            {
                UpdateMeasure(meas);
                if (HasExpectedSerialChanged(_serialnumber, meas.Serialnumber))
                    Available = false;
            }

            OnUpdateDone(new BaseDevice.UpdateDoneEventArgs
            {
                Result = Available,
                TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
                StatusMsg = Available ? "OK" : "Communication failed"
            });
        }

        /// <summary>
        /// Does nothing while the device is unavailable or for a driver type without a case; HP23
        /// runs its status, property and log-configuration checks in that order.
        /// </summary>
        public override void Check()
        {
            if (!Available)
                return;

            switch (Driver.DriverType)
            {
                case DeviceBase.RoDriverType.HP23:
                    HP23Functions.CheckStatus(this);
                    HP23Functions.CheckProperties(this);
                    HP23Functions.CheckLogConfig(this);
                    break;
                case DeviceBase.RoDriverType.PF4:
                    PF4Functions.CheckProperties(this);
                    break;
                case DeviceBase.RoDriverType.CRP1:
                    CRPFunctions.CheckProperties(this);
                    break;
                case DeviceBase.RoDriverType.HYGROCLIP:
                    HygroClipFunctions.CheckProperties(this);
                    break;
                case DeviceBase.RoDriverType.HF5:
                    HF5Functions.CheckProperties(this);
                    break;
                case DeviceBase.RoDriverType.PF5:
                    PF5Functions.CheckProperties(this);
                    break;
            }
        }

        /// <summary>
        /// Driver types without a helper get an error result instead of an exception.
        /// </summary>
        public override PropertyCommandResult ReadProperties()
        {
            switch (Driver.DriverType)
            {
                case DeviceBase.RoDriverType.HYGROCLIP:
                    return HygroClipFunctions.ReadProperties(this);
                case DeviceBase.RoDriverType.HF5:
                    return HF5Functions.ReadProperties(this);
                case DeviceBase.RoDriverType.PF5:
                    return PF5Functions.ReadProperties(this);
                case DeviceBase.RoDriverType.HP23:
                    return HP23Functions.ReadProperties(this);
                case DeviceBase.RoDriverType.PF4:
                    return PF4Functions.ReadProperties(this);
                case DeviceBase.RoDriverType.CRP1:
                    return CRPFunctions.ReadProperties(this);
                default:
                    return PropertyCommandResult.Error();
            }
        }

        /// <summary>
        /// The first four bytes are a header: a UInt16 firmware ID at offset 0 and a UInt16 count
        /// at offset 2, read in machine byte order. On a little-endian machine, bytes 03 00 05 00
        /// give fwId 3 and count 5. The whole array, header included, goes to the helper, and data
        /// shorter than four bytes makes BitConverter throw.
        /// </summary>
        public override PropertyCommandResult WriteProperties(byte[] data)
        {
            var fwId = (FirmwareID)BitConverter.ToUInt16(data, 0);
            var count = BitConverter.ToUInt16(data, 2);

            switch (Driver.DriverType)
            {
                case DeviceBase.RoDriverType.HYGROCLIP:
                    return HygroClipFunctions.WriteProperties(this, fwId, count, data);
                case DeviceBase.RoDriverType.HF5:
                    return HF5Functions.WriteProperties(this, fwId, count, data);
                case DeviceBase.RoDriverType.PF5:
                    return PF5Functions.WriteProperties(this, fwId, count, data);
                case DeviceBase.RoDriverType.HP23:
                    return HP23Functions.WriteProperties(this, fwId, count, data);
                case DeviceBase.RoDriverType.PF4:
                    return PF4Functions.WriteProperties(this, fwId, count, data);
                case DeviceBase.RoDriverType.CRP1:
                    return CRPFunctions.WriteProperties(this, fwId, count, data);
                default:
                    return PropertyCommandResult.Error();
            }
        }

        /// <summary>
        /// Humidity and temperature always use the HygroClip helpers once an adjust driver exists,
        /// whatever the driver type. Differential pressure is handled only for PF4, PF5 and CRP1.
        /// Every other combination, or a null adjust driver, ends in a success result carrying
        /// empty adjust info for the requested type rather than an error.
        /// </summary>
        public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type)
        {
            var adjDrv = GetProbeAdjustDriver(probeIndex);
            if (adjDrv != null)
            {
                if (type == MeasurePointType.Humidity)
                    return HygroClipFunctionsAdjust.ReadAdjustInfoHumi(adjDrv);
                if (type == MeasurePointType.Temperature)
                    return HygroClipFunctionsAdjust.ReadAdjustInfoTemp(adjDrv);
                if (type == MeasurePointType.DifferentialPressure)
                {
                    switch (Driver.DriverType)
                    {
                        case DeviceBase.RoDriverType.PF4:
                            return PF4FunctionsAdjust.ReadAdjustInfoDiffP(adjDrv);
                        case DeviceBase.RoDriverType.PF5:
                            return PF5FunctionsAdjust.ReadAdjustInfoDiffP(adjDrv);
                        case DeviceBase.RoDriverType.CRP1:
                            return CRPFunctionsAdjust.ReadAdjustInfoDiffP(adjDrv);
                    }
                }
            }
            // The empty info is built from the requested type, so callers still get a well-formed
            // answer for unsupported probes.
            return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo,
                new AdjustInfoEmpty(type).SerializeReadParameter());
        }

        /// <summary>
        /// The differential-pressure helpers also receive this device, while the HygroClip helpers
        /// get only the adjust driver. Unsupported type and driver combinations, or a null adjust
        /// driver, end in an AccessError result.
        /// </summary>
        public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue,
            bool returnAdjustInfos)
        {
            var adjDrv = GetProbeAdjustDriver(probeIndex);
            if (adjDrv != null)
            {
                if (type == MeasurePointType.Humidity)
                    return HygroClipFunctionsAdjust.AcquireHumi(adjDrv, refValue, returnAdjustInfos);
                if (type == MeasurePointType.Temperature)
                    return HygroClipFunctionsAdjust.AcquireTemp(adjDrv, refValue, returnAdjustInfos);
                if (type == MeasurePointType.DifferentialPressure)
                {
                    switch (Driver.DriverType)
                    {
                        case DeviceBase.RoDriverType.PF4:
                            return PF4FunctionsAdjust.AcquireDiffP(this, adjDrv, refValue, returnAdjustInfos);
                        case DeviceBase.RoDriverType.PF5:
                            return PF5FunctionsAdjust.AcquireDiffP(this, adjDrv, refValue, returnAdjustInfos);
                        case DeviceBase.RoDriverType.CRP1:
                            return CRPFunctionsAdjust.AcquireDiffP(this, adjDrv, refValue, returnAdjustInfos);
                    }
                }
            }
            return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.AccessError);
        }

        /// <summary>
        /// ptIdx selects which acquired point to delete and is passed through unchanged; the
        /// fallback matches Acquire.
        /// </summary>
        public override AdjustCommandResult DeleteAcquired(byte probeIndex, MeasurePointType type, byte ptIdx,
            bool returnAdjustInfos)
        {
            var adjDrv = GetProbeAdjustDriver(probeIndex);
            if (adjDrv != null)
            {
                if (type == MeasurePointType.Humidity)
                    return HygroClipFunctionsAdjust.DeleteAcquiredHumi(adjDrv, ptIdx, returnAdjustInfos);
                if (type == MeasurePointType.Temperature)
                    return HygroClipFunctionsAdjust.DeleteAcquiredTemp(adjDrv, ptIdx, returnAdjustInfos);
                if (type == MeasurePointType.DifferentialPressure)
                {
                    switch (Driver.DriverType)
                    {
                        case DeviceBase.RoDriverType.PF4:
                            return PF4FunctionsAdjust.DeleteAcquiredDiffP(this, adjDrv, ptIdx, returnAdjustInfos);
                        case DeviceBase.RoDriverType.PF5:
                            return PF5FunctionsAdjust.DeleteAcquiredDiffP(this, adjDrv, ptIdx, returnAdjustInfos);
                        case DeviceBase.RoDriverType.CRP1:
                            return CRPFunctionsAdjust.DeleteAcquiredDiffP(this, adjDrv, ptIdx, returnAdjustInfos);
                    }
                }
            }
            return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.AccessError);
        }

        /// <summary>
        /// adjustDate is passed only to the humidity and temperature helpers; the
        /// differential-pressure helpers never receive it.
        /// </summary>
        public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos,
            bool deleteAcquiredPoints, DateTime adjustDate)
        {
            var adjDrv = GetProbeAdjustDriver(probeIndex);
            if (adjDrv != null)
            {
                if (type == MeasurePointType.Humidity)
                    return HygroClipFunctionsAdjust.AdjustHumi(adjDrv, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
                if (type == MeasurePointType.Temperature)
                    return HygroClipFunctionsAdjust.AdjustTemp(adjDrv, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
                if (type == MeasurePointType.DifferentialPressure)
                {
                    switch (Driver.DriverType)
                    {
                        case DeviceBase.RoDriverType.PF4:
                            return PF4FunctionsAdjust.AdjustDiffP(this, adjDrv, deleteAcquiredPoints, returnAdjustInfos);
                        case DeviceBase.RoDriverType.PF5:
                            return PF5FunctionsAdjust.AdjustDiffP(this, adjDrv, deleteAcquiredPoints, returnAdjustInfos);
                        case DeviceBase.RoDriverType.CRP1:
                            return CRPFunctionsAdjust.AdjustDiffP(this, adjDrv, deleteAcquiredPoints, returnAdjustInfos);
                    }
                }
            }
            return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.AccessError);
        }

        /// <summary>
        /// For differential pressure, only refValue and returnAdjustInfos are forwarded;
        /// deleteAcquiredPoints and adjustDate reach only the humidity and temperature helpers.
        /// </summary>
        public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue,
            bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
        {
            var adjDrv = GetProbeAdjustDriver(probeIndex);
            if (adjDrv != null)
            {
                if (type == MeasurePointType.Humidity)
                    return HygroClipFunctionsAdjust.AcquireAdjustHumi(adjDrv, refValue, adjustDate, deleteAcquiredPoints,
                        returnAdjustInfos);
                if (type == MeasurePointType.Temperature)
                    return HygroClipFunctionsAdjust.AcquireAdjustTemp(adjDrv, refValue, adjustDate, deleteAcquiredPoints,
                        returnAdjustInfos);
                if (type == MeasurePointType.DifferentialPressure)
                {
                    switch (Driver.DriverType)
                    {
                        case DeviceBase.RoDriverType.PF4:
                            return PF4FunctionsAdjust.AcquireAdjustDiffP(this, adjDrv, refValue, returnAdjustInfos);
                        case DeviceBase.RoDriverType.PF5:
                            return PF5FunctionsAdjust.AcquireAdjustDiffP(this, adjDrv, refValue, returnAdjustInfos);
                        case DeviceBase.RoDriverType.CRP1:
                            return CRPFunctionsAdjust.AcquireAdjustDiffP(this, adjDrv, refValue, returnAdjustInfos);
                    }
                }
            }
            return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.AccessError);
        }

        /// <summary>
        /// deleteDate is forwarded only for humidity and temperature; the differential-pressure
        /// helpers are called without it.
        /// </summary>
        public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type,
            bool returnAdjustInfos, DateTime deleteDate)
        {
            var adjDrv = GetProbeAdjustDriver(probeIndex);
            if (adjDrv != null)
            {
                if (type == MeasurePointType.Humidity)
                    return HygroClipFunctionsAdjust.DeleteHumiAdjust(adjDrv, deleteDate, returnAdjustInfos);
                if (type == MeasurePointType.Temperature)
                    return HygroClipFunctionsAdjust.DeleteTempAdjust(adjDrv, deleteDate, returnAdjustInfos);
                if (type == MeasurePointType.DifferentialPressure)
                {
                    switch (Driver.DriverType)
                    {
                        case DeviceBase.RoDriverType.PF4:
                            return PF4FunctionsAdjust.DeleteDiffPAdjust(this, adjDrv, returnAdjustInfos);
                        case DeviceBase.RoDriverType.PF5:
                            return PF5FunctionsAdjust.DeleteDiffPAdjust(this, adjDrv, returnAdjustInfos);
                        case DeviceBase.RoDriverType.CRP1:
                            return CRPFunctionsAdjust.DeleteDiffPAdjust(this, adjDrv, returnAdjustInfos);
                    }
                }
            }
            return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.AccessError);
        }

        /// <summary>
        /// PF4 and PF5 switch without a probe index, while HP23 and CRP1 receive it; HYGROCLIP, HF5
        /// and unknown types return false.
        /// </summary>
        public override bool SwitchRelais(int probeIndex, int value)
        {
            switch (Driver.DriverType)
            {
                case DeviceBase.RoDriverType.HP23:
                    return HP23Functions.SwitchRelais(this, probeIndex, value);
                case DeviceBase.RoDriverType.PF4:
                    return PF4Functions.SwitchRelais(this, value);
                case DeviceBase.RoDriverType.PF5:
                    return PF5Functions.SwitchRelais(this, value);
                case DeviceBase.RoDriverType.CRP1:
                    return CRPFunctions.SwitchRelais(this, probeIndex, value);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only HP23 supplies log data; every other type gets an empty list, never null.
        /// </summary>
        public override List<Database.Value> GetLogData(DateTime from, DateTime to)
        {
            if (Driver.DriverType == DeviceBase.RoDriverType.HP23)
                return HP23Functions.GetLogData(this, from, to);
            return new List<Database.Value>();
        }

        /// <summary>
        /// The driver type is auto-detected from the measurement first, so later dispatch on
        /// Driver.DriverType uses the detected type. Probes are laid out as measurement probes,
        /// then digital inputs, then relays. For example, 2 probes, 1 input and 3 relays fill
        /// indices 0–1, 2 and 3–5.
        /// </summary>
        private void UpdateMeasure(DeviceMeasurement meas)
        {
            Driver.AutoDetectDriverType(meas);
            Serial = meas.Serialnumber;
            Description = meas.Description;
            var probeCount = meas.Probe.Count;
            var dInCount = meas.DigitalInputs.Count;
            var relaisCount = meas.Relais.Count;

            // The list only grows, so entries beyond the current counts stay as they were and are
            // not updated. The casts below rely on each index keeping the same class between
            // updates, because new entries are only appended at the end.
            while (Probes.Count < probeCount)
                Probes.Add(new MeasureProbeA3000());
            for (var i = 0; i < probeCount; i++)
                (Probes[i] as MeasureProbeA3000).Update(meas.Probe[i], this);

            while (Probes.Count < probeCount + dInCount)
                Probes.Add(new MeasureProbeA3000DigitalInput());
            for (var i = 0; i < dInCount; i++)
                (Probes[probeCount + i] as MeasureProbeA3000DigitalInput).Update(meas.DigitalInputs[i]);

            while (Probes.Count < probeCount + dInCount + relaisCount)
                Probes.Add(new MeasureProbeA3000Relais());
            for (var i = 0; i < relaisCount; i++)
                (Probes[probeCount + dInCount + i] as MeasureProbeA3000Relais).Update(meas.Relais[i]);
        }

        /// <summary>
        /// HYGROCLIP adjusts through the main driver itself. The other listed types get a new
        /// HCC-routed driver for the given probe on each call. Unknown types return null, which
        /// sends every adjust method to its fallback.
        /// </summary>
        private DeviceBase GetProbeAdjustDriver(byte probeIndex)
        {
            switch (Driver.DriverType)
            {
                case DeviceBase.RoDriverType.HYGROCLIP:
                    return Driver;
                case DeviceBase.RoDriverType.CRP1:
                case DeviceBase.RoDriverType.HF5:
                case DeviceBase.RoDriverType.HP23:
                case DeviceBase.RoDriverType.PF4:
                case DeviceBase.RoDriverType.PF5:
                    return CreateHCCDriver(probeIndex);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Copies port type, address, device id, device address, slave flag and baud rate from the main
        /// driver; the main driver itself is not changed.
        /// </summary>
        private DeviceBase CreateHCCDriver(byte prbIdx)
        {
            return new DeviceBase(Driver.PortType, Driver.PortAddress, Driver.DeviceID, Driver.DeviceAddress,
                Driver.Slave)
            {
                Baudrate = Driver.Baudrate, ComViaHCC = true, HCCProbeNumber = prbIdx
            };
        }

        /// <summary>
        /// A cached instance is returned unless forceRead is set. Otherwise a new T is created
        /// through its parameterless constructor and read, with one retry after 500 ms on a
        /// non-zero code. For example, if the first read fails and the retry returns 0, the device
        /// becomes available and the new object is cached. A failure returns null and clears
        /// Available, but leaves any older cached instance in place.
        /// </summary>
        public T ReadSpecific<T>(bool forceRead = false) where T : class
        {
            if (!forceRead && _deviceObjects.ContainsKey(typeof(T)))
                return _deviceObjects[typeof(T)] as T;

            var t = Activator.CreateInstance<T>();
            var reader = t as IReadObject;
            var code = Driver.Read(reader, 1000, 1000);
            if (code != 0)
            {
                System.Threading.Thread.Sleep(500);
                code = Driver.Read(reader, 1000, 1000);
            }
            Available = code == 0;
            if (Available)
            {
                Available = true;
                _deviceObjects[typeof(T)] = t;
                return t;
            }
            return null;
        }

        /// <summary>
        /// Available becomes the outcome of this write. On success an already cached instance of
        /// the same type is replaced by the written object. On failure that cache entry is dropped,
        /// so the next ReadSpecific has to go to the device.
        /// </summary>
        public bool WriteObject(object writeObj)
        {
            Available = DoWriteObject(writeObj);
            if (Available)
            {
                var t = writeObj.GetType();
                if (_deviceObjects.ContainsKey(t))
                    _deviceObjects[t] = writeObj;
            }
            else
            {
                var t = writeObj.GetType();
                if (_deviceObjects.ContainsKey(t))
                    _deviceObjects.Remove(t);
            }
            return Available;
        }

        /// <summary>
        /// IWriteObject is checked before ITestCommand, so an object implementing both is sent as a
        /// write. The 500 ms retry happens only if the device was available before this call, which
        /// limits an offline device to one attempt. An object that is neither is rejected with
        /// false, which WriteObject then turns into Available = false.
        /// </summary>
        private bool DoWriteObject(object writeObj)
        {
            var writer = writeObj as IWriteObject;
            if (writer != null)
            {
                var code = Driver.Write(writer, 800, 1000);
                if (code != 0 && Available)
                {
                    System.Threading.Thread.Sleep(500);
                    code = Driver.Write(writer, 800, 1000);
                }
                return code == 0;
            }

            var testCmd = writeObj as ITestCommand;
            if (testCmd != null)
            {
                var code = Driver.TestCommand(testCmd, 800, 0);
                if (code != 0 && Available)
                {
                    System.Threading.Thread.Sleep(500);
                    code = Driver.TestCommand(testCmd, 800, 0);
                }
                return code == 0;
            }
            return false;
        }

        /// <summary>
        /// Polls with a fresh DeviceMeasurement that is neither cached nor reflected in Available.
        /// The timeout is checked only after a failed read and the 500 ms pause, so at least one
        /// read always happens even for a zero maxWait. The total wait can therefore exceed maxWait
        /// by up to one read plus the pause.
        /// </summary>
        public bool WaitForCommunicationOrTimeout(TimeSpan maxWait)
        {
            var startTicks = Environment.TickCount;
            var dummy = new DeviceMeasurement();
            do
            {
                if (Driver.Read((IReadObject)dummy, 1000, 1000) == 0)
                    return true;
                System.Threading.Thread.Sleep(500);
            } while (!Ticks.TimedOut(startTicks, maxWait.TotalMilliseconds));
            return false;
        }
    }
}
