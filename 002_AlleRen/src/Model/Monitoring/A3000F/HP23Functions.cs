/*
 * Static helpers that talk to an A3000 device running HP23 firmware. They exchange a property
 * block with the web service, switch relays, keep the clock, core settings and logging at fixed
 * values, and pull logged measurements. ReadProperties reads properties, manufacturing data and a
 * measurement, chooses the analog-out or digital layout from the manufacturing data and serializes
 * it. WriteProperties decodes service bytes into the layout named by the property id, accepting
 * them only if that layout matches the device, then merges them into freshly read properties,
 * writes, waits and re-reads. Each Check method reads one object, compares it against required
 * values and writes it back only on a mismatch.
 */
using AlleRen.Attributes;
using RoDevicePortable.Driver.A3000.HP23;
using static RoDevicePortable.PortDriver.AsciiProtocoll;
using AlleRen.Model.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using System.Linq.Expressions;
using System.Reflection;
using AlleRen.Tools;

namespace AlleRen.Model.Monitoring.A3000F
{
    /// <summary>
    /// Holds no state of its own; each method reads what it needs from the device on every call.
    /// </summary>
    public static class HP23Functions
    {
        /// <summary>
        /// All three reads must succeed, or the result is PropertyCommandResult.Error. The layout
        /// is chosen from manufacturing data, so the returned bytes match the device's hardware
        /// variant.
        /// </summary>
        public static PropertyCommandResult ReadProperties(MeasureDeviceA3000 dev)
        {
            var prp = dev.ReadSpecific<HP23Properties>(true);
            var mfg = dev.ReadSpecific<HP23MFG>(true);
            var meas = dev.ReadSpecific<RoDevicePortable.Driver.A3000.DeviceMeasurement>(false);

            if (prp != null && mfg != null && meas != null)
            {
                var ret = ConstructWebServicePropertiesTypeFromDevice(mfg);
                ret.TakeDeviceProperties(prp, mfg, meas);

                return PropertyCommandResult.Success(ret.SerializeWriteParameter());
            }
            return PropertyCommandResult.Error();
        }
        /// <summary>
        /// Only firmware id 0x03EB is accepted, the same value as
        /// HP23WebProperties_Base.FirmwareId. Any other id, a failed read, an unknown property id
        /// or a layout mismatch falls through to Error.
        /// </summary>
        public static PropertyCommandResult WriteProperties(MeasureDeviceA3000 dev, FirmwareID fwId, ushort prpId, byte[] data)
        {
            if (fwId == (FirmwareID)0x03EB)
            {
                var prp = dev.ReadSpecific<HP23Properties>(true);
                var mfg = dev.ReadSpecific<HP23MFG>(true);
                var meas = dev.ReadSpecific<RoDevicePortable.Driver.A3000.DeviceMeasurement>(false);

                if (prp != null && mfg != null && meas != null)
                {
                    // check webserivce and device type
                    var s = ConstructWebServicePropertiesTypeFromDevice(mfg); // Device
                    var d = ConstructWebServicePropertiesTypeFromPropertyId(prpId); // Webservice
                    // The caller's property id must name the same subclass the device's
                    // manufacturing data selects. For example, property id 0x0001 (analog out)
                    // sent to a device without DACs meets a Digital instance built from mfg and is
                    // refused.
                    if (d != null && Equals(s.GetType(), d.GetType()))
                    {
                        // Incoming bytes fill only the chosen subclass's fields.
                        // PutDeviceProperties then copies them onto the freshly read
                        // HP23Properties, so every other setting is written back exactly as it was
                        // read.
                        d.DeserializeReadAnswer(data);
                        d.PutDeviceProperties(prp);

                        // The write must succeed and communication must finish within 15 seconds.
                        // The answer is then a fresh ReadProperties, so the caller sees what the
                        // device now holds rather than the bytes it sent.
                        if (dev.WriteObject(prp) &&
                            dev.WaitForCommunicationOrTimeout(TimeSpan.FromSeconds(15)))
                        {
                            return ReadProperties(dev);
                        }
                    }
                }
            }

            return PropertyCommandResult.Error();
        }
        /// <summary>
        /// The HP23Test number is offset by the probe index: probeIndex 2 gives 29 and probeIndex 3
        /// gives 30. The value is sent as text followed by a semicolon, so 1 becomes "1;". The
        /// result is whatever WriteObject reports.
        /// </summary>
        public static bool SwitchRelais(MeasureDeviceA3000 dev, int probeIndex, int value)
        {
            var cmd = new HP23Test() { Number = 29 + probeIndex - 2, Parameter = string.Format("{0};", value) };
            return dev.WriteObject(cmd);
        }
        public static void CheckStatus(MeasureDeviceA3000 dev)
        {
            var stat = dev.ReadSpecific<HP23Status>(true);
            if (stat != null)
            {
                // The clock is corrected only when device time differs from host UTC by more than
                // 30 seconds. Math.Abs makes a device running ahead count the same as one running
                // behind.
                if (Math.Abs((stat.DeviceTime - DateTime.UtcNow).TotalSeconds) > 30)
                {
                    // No time is written while the host clock reports a year of 2015 or earlier.
                    if (DateTime.UtcNow.Year > 2015)
                    {
                        CLog.Instance.Write(string.Format("Writing HP23 [{0}] Time ({1} -> {2})", dev.Serial, stat.DeviceTime, DateTime.UtcNow), "HP23");
                        dev.WriteObject(new HP23WriteTime() { Time = DateTime.UtcNow });
                    }
                }
            }
        }
        /// <summary>
        /// Enforces that every relay alarm link is off, every probe fixed-value switch is off,
        /// humidity is in percent and temperature is in Celsius. flag stays true only if all of
        /// these already hold, so the device is written only when at least one differs, and then
        /// everything is reset in a single write.
        /// </summary>
        public static void CheckProperties(MeasureDeviceA3000 dev)
        {
            var prp = dev.ReadSpecific<HP23Properties>(false);
            if (prp != null)
            {
                bool flag = true;

                foreach (var r in prp.Relais)
                {
                    flag &= r.OnHumiAlarm1 == false;
                    flag &= r.OnTempAlarm1 == false;
                    flag &= r.OnCalcAlarm1 == false;

                    flag &= r.OnHumiAlarm2 == false;
                    flag &= r.OnTempAlarm2 == false;
                    flag &= r.OnCalcAlarm2 == false;
                }
                foreach (var p in prp.Probes)
                {
                    flag &= p.FixValue1Enable == false;
                    flag &= p.FixValue2Enable == false;
                    flag &= p.FixValueIfNoProbe == false;
                }
                flag &= prp.UnitHumi == HP23Properties.eUnit.Percent;
                flag &= prp.UnitTemp == HP23Properties.eUnit.Celsius;

                if (flag == false)
                {
                    foreach (var r in prp.Relais)
                    {
                        r.OnHumiAlarm1 = false;
                        r.OnTempAlarm1 = false;
                        r.OnCalcAlarm1 = false;

                        r.OnHumiAlarm2 = false;
                        r.OnTempAlarm2 = false;
                        r.OnCalcAlarm2 = false;
                    }
                    foreach (var p in prp.Probes)
                    {
                        flag &= (p.FixValue1Enable = false) == false;
                        flag &= (p.FixValue2Enable = false) == false;
                        flag &= (p.FixValueIfNoProbe = false) == false;
                    }
                    prp.UnitHumi = HP23Properties.eUnit.Percent;
                    prp.UnitTemp = HP23Properties.eUnit.Celsius;

                    CLog.Instance.Write("Writing HP23Properties " + dev.Serial, "HP23");
                    dev.WriteObject(prp);
                }
            }
        }
        /// <summary>
        /// Keeps logging enabled in run mode at the device's own Interval, recording humidity and
        /// temperature for both probes and no calculated value. As in CheckProperties, it writes
        /// only when at least one setting differs.
        /// </summary>
        public static void CheckLogConfig(MeasureDeviceA3000 dev)
        {
            var log = dev.ReadSpecific<HP23LogSettings>(false);
            if (log != null)
            {
                bool flag = true;
                flag &= log.Status == HP23LogSettings.eLogStatus.Enable;
                flag &= log.Mode == HP23LogSettings.eLogMode.Run;
                flag &= log.Intervall == dev.Interval;

                flag &= log.Probe1Humi == true;
                flag &= log.Probe1Temp == true;
                flag &= log.Probe1Calc == false;

                flag &= log.Probe2Humi == true;
                flag &= log.Probe2Temp == true;
                flag &= log.Probe2Calc == false;

                if (flag == false)
                {
                    log.Status = HP23LogSettings.eLogStatus.Enable;
                    log.Mode = HP23LogSettings.eLogMode.Run;
                    log.Intervall = dev.Interval;

                    log.Probe1Humi = true;
                    log.Probe1Temp = true;
                    log.Probe1Calc = false;

                    log.Probe2Humi = true;
                    log.Probe2Temp = true;
                    log.Probe2Calc = false;

                    CLog.Instance.Write("Writing HP23LogConfig " + dev.Serial, "HP23");
                    dev.WriteObject(log);
                }
            }
        }

        /// <summary>
        /// Returns null when settings, status or the log file cannot be read. Returns an empty list
        /// when the reads succeed but no entry falls in the range, so callers must tell these two
        /// outcomes apart.
        /// </summary>
        public static List<Value> GetLogData(MeasureDeviceA3000 dev, DateTime from, DateTime to)
        {
            var ret = new List<Value>();
            var logsettings = new HP23LogSettings();
            var stat = new HP23Status();

            var retstat = Code.NoError;
            // Each of the two preliminary reads gets one retry before giving up.
            retstat = dev.Driver.Read(logsettings, 1000, 1000);
            if (retstat != Code.NoError)
                retstat = dev.Driver.Read(logsettings, 1000, 1000);

            var retstat1 = Code.NoError;
            retstat1 = dev.Driver.Read(stat, 1000, 1000);
            if (retstat1 != Code.NoError)
                retstat1 = dev.Driver.Read(stat, 1000, 1000);

            if (retstat == Code.NoError && retstat1 == Code.NoError)
            {
                // The log file read is handed the status and settings just read, which is why both
                // must succeed first.
                var hp23logfile = new HP23LogFile() { Status = stat, LogSettings = logsettings };
                if (dev.Driver.Read(hp23logfile, 1000, 1000) == Code.NoError)
                {
                    foreach (var entry in hp23logfile.Entries)
                    {
                        // Entries exactly at from or to are kept, so the range is inclusive at
                        // both ends.
                        if (entry.Timestamp < from) continue;
                        if (entry.Timestamp > to) continue;

                        for (int p = 0; p < 2; p++)
                        {
                            for (int v = 0; v < 2; v++)
                            {
                                // Entry values are stored two per probe. Probe 0 values 0 and 1
                                // sit at indexes 0 and 1, probe 1 value 0 at index 2 and value 1
                                // at index 3.
                                int idx = p * 2 + v;
                                // Indexes past the entry's value count, values reporting nDef, and
                                // probes or values the device model does not define are all
                                // skipped rather than failing.
                                if (idx < entry.Values.Count && entry.Values[idx].nDef() == false)
                                {
                                    if (p < dev.Probes.Count)
                                    {
                                        if (v < dev.Probes[p].Values.Count)
                                        {
                                            var meas = new Value() { DeviceSQLID = dev.SQLID, Timestamp = entry.Timestamp, ProbeIdx = p, ValueIdx = v, ValueType = (UInt16)dev.Probes[p].Values[v].Type, Val = entry.Values[idx] };
                                            ret.Add(meas);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                    return null;
            }
            else
                return null;
            // Sorting by time, then probe, then value groups each timestamp's values in a fixed
            // order.
            return ret.OrderBy(e => e.Timestamp).ThenBy(e => e.ProbeIdx).ThenBy(e => e.ValueIdx).ToList();
        }

        /// <summary>
        /// A device with the DAC flag set and at least one DAC gets the analog-out layout.
        /// Everything else, including DAC true with DACCount 0, gets the digital layout.
        /// </summary>
        static HP23WebProperties_Base ConstructWebServicePropertiesTypeFromDevice(HP23MFG mfg)
        {
            if (mfg.DAC == true && mfg.DACCount > 0)
            {
                return new HP23WebProperties_AnalogOut();
            }
            else
            {
                return new HP23WebProperties_Digital();
            }
        }
        static HP23WebProperties_Base ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
        {
            // Scans the base class's assembly for concrete subclasses exposing a public static
            // PropertyId field. A const qualifies, since reflection sees constants as public
            // static fields. Of the types shown, AnalogOut has 0x0001 and Digital has 0x0002.
            foreach (var t in typeof(HP23WebProperties_Base).Assembly.GetTypes().Where(t => t.IsAbstract == false && typeof(HP23WebProperties_Base).IsAssignableFrom(t) == true && t.GetField("PropertyId", BindingFlags.Static | BindingFlags.Public) != null).ToList())
            {
                // The first type whose value matches is built through its parameterless
                // constructor. No match returns null, which WriteProperties treats as an error.
                if ((ushort)t.GetField("PropertyId", BindingFlags.Static | BindingFlags.Public).GetValue(null) == propertyId)
                {
                    return Activator.CreateInstance(t) as HP23WebProperties_Base;
                }
            }
            return null;
        }
    }
}
