/*
 * Static helpers that read properties, queue configuration changes, pull log data and schedule
 * flash clearing and clock checks for a GPFG2 measuring device. Each method first resolves the
 * shared FG2Device through GetAddDevice. Unless that device's identify data and parameters are
 * already loaded, a method does nothing, returns an error or returns null. Only the log read talks
 * to the hardware directly. The other methods only set values and request flags on the FG2Device;
 * the interface's background loop in GPFG2Monitoring writes them to the device on a later pass and
 * then clears them.
 */
using JaldaTro;
using AlleRen.Model.Monitoring.A3000F;
using System;
using System.Collections.Generic;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.Value;
using AlleRen.Tools;
using static AlleRen.Model.Monitoring.GPFG2F.GPFG2Monitoring;
using AlleRen.Model.Monitoring.HygroLogNTF;
using System.IO;
using AlleRen.Model.Database;

namespace AlleRen.Model.Monitoring.GPFG2F
{
    public static class GPFG2Functions
    {
        public static PropertyCommandResult ReadProperties(MeasureDeviceGPFG2 dev)
        {
            // Try to get device instance
            var status = GetAddDevice(dev.InterfaceAddress, dev.GetNumericSerial(), out var devInst);
            if (status != Status.OK) return PropertyCommandResult.Error();

            // Create property object and take device properties
            var prop = new GPFG2WebProperties();
            // GetAddDevice returns OK only once Identify is loaded, so Identify is non-null here.
            prop.TakeDeviceProperties(devInst.Identify);

            // Serialize properties
            var data = prop.SerializeWriteParameter();
            return PropertyCommandResult.Success(data);
        }

        public static PropertyCommandResult WriteProperties(MeasureDeviceGPFG2 dev, FirmwareID fwId, ushort prpId, byte[] data)
        {
            return PropertyCommandResult.Error();
        }

        public static void CheckDeviceSettings(MeasureDeviceGPFG2 dev)
        {
            // Try to get device instance
            var status = GetAddDevice(dev.InterfaceAddress, dev.GetNumericSerial(), out var devInst);
            if (status != Status.OK) return;

            // ParamsChanged may still be true from an earlier call that the background loop has
            // not written yet; remembering it lets the log line below appear only on the
            // transition to changed.
            var old = devInst.ParamsChanged;

            // The interval is halved and rounded down before it is compared with LogPeriode2Sec:
            // 300 s gives 150, 61 s gives 30. Intervals above 131071 s, or negative ones, make
            // Convert.ToUInt16 throw OverflowException.
            ushort exct = Convert.ToUInt16(Math.Floor(dev.Interval.TotalSeconds / 2));
            if(devInst.Parameters.LogPeriode2Sec != exct)
            {
                devInst.Parameters.LogPeriode2Sec = exct;
                // Setting the flag queues a write: WriteDevicesSettings sends the whole Parameters
                // object on its next pass and clears the flag only when the write succeeds.
                devInst.ParamsChanged = true;
            }

            // StopMode and LiveMode are forced to 0 and 2 on every call, so a value changed
            // elsewhere is reset at the next check.
            if (devInst.Parameters.StopMode != 0)
            {
                devInst.Parameters.StopMode = 0;
                devInst.ParamsChanged = true;
            }

            if (devInst.Parameters.LiveMode != 2)
            {
                devInst.Parameters.LiveMode = 2;
                devInst.ParamsChanged = true;
            }

            if(!old && devInst.ParamsChanged)
            {
                CLog.Instance.Write($"Marking GPFG2 [{dev.Serial}] for config change", "GPFG2");
            }
        }

        public static List<Value> GetLogData(MeasureDeviceGPFG2 dev, DateTime from, DateTime to)
        {
            // Try to get device instance
            var status1 = GetAddDevice(dev.InterfaceAddress, dev.GetNumericSerial(), out var devInst);
            if (status1 != Status.OK) return null;

            // Try to get interface instance
            var status2 = GetAddInterface(dev.InterfaceAddress, out var iFaceInst);
            if (status2 != Status.OK) return null;

            // The read returns false when the device is not registered, the connection stays busy
            // for 60 s, or the connect or read fails; null is then returned below.
            var ok = iFaceInst.GetLogDataIncrementalModel(dev.GetNumericSerial(), out JaldaTro.Model.Decode.LogFile lf);

            if (ok)
            {
                // Parse log data and add to measurement results

                var res = new List<Value>();

                // Each pair maps a column of a log entry's Values to a probe value index.
                List<Tuple<int, int>> decItems = new List<Tuple<int, int>>();

                for(int i = 0; i < lf.HeaderItems.Length; i++)
                {
                    string head = lf.HeaderItems[i];
                    // Only headers of the form '#<number>...' are used, and the number before any
                    // '(' is one-based. Example: '#3(x)' at header position 5 gives the pair (3,
                    // 2), so Values[3] becomes probe value index 2. The column is the header
                    // position minus two, so Values is read as offset by two from HeaderItems.
                    if (head.StartsWith("#"))
                    {
                        head = head.Substring(1);

                        head = head.Split('(')[0];

                        if(Int32.TryParse(head, out var saddr)) 
                        {
                            decItems.Add(Tuple.Create(i - 2, saddr - 1));
                        }
                    }
                }

                foreach (var item in lf.LogEntries)
                {
                    foreach (var d in decItems)
                    {
                        var pidx = d.Item1;
                        var vidx = d.Item2;

                        var dv = item.Values[pidx];
                        // Values that FloatExtensions.nDef flags are dropped rather than stored.
                        if (FloatExtensions.nDef(dv)) continue;

                        // Header numbers beyond the first probe's configured values are skipped;
                        // every value goes to probe 0.
                        if (vidx >= dev.Probes[0].Values.Count) continue;

                        var qv = new Value
                        {
                            DeviceSQLID = dev.SQLID,
                            ProbeIdx = 0,
                            Timestamp = item.TimeStamp,
                            ValueIdx = vidx,
                            ValueType = (ushort)dev.Probes[0].Values[vidx].Type,
                            Val = dv
                        };

                        res.Add(qv);
                    }
                }

                // An empty list means the read succeeded but no header matched or every value was
                // dropped.
                return res;
            }

            return null;
        }

        public static void CheckCleanUp(MeasureDeviceGPFG2 dev, ref DateTime lastCleanupTime)
        {
            // Try to get device instance
            var status = GetAddDevice(dev.InterfaceAddress, dev.GetNumericSerial(), out var devInst);
            if (status != Status.OK) return;

            // lastCleanupTime belongs to the caller and advances only when a request is made, so
            // frequent calls yield one clear-flash request per 24 hours; if the device lookup
            // fails the time is left unchanged.
            if((DateTime.UtcNow - lastCleanupTime).TotalHours > 24)
            {
                lastCleanupTime = DateTime.UtcNow;

                devInst.ClearFlashRequest = true;
                CLog.Instance.Write($"Marking GPFG2 [{dev.Serial}] for clear flash", "GPFG2");
            }
        }

        public static void CheckTime(MeasureDeviceGPFG2 dev, ref DateTime lastTimeCheck)
        {
            // Try to get device instance
            var status = GetAddDevice(dev.InterfaceAddress, dev.GetNumericSerial(), out var devInst);
            if (status != Status.OK) return;

            // Same pattern as CheckCleanUp with an 8 hour period; WriteDevicesSettings only
            // rewrites the device clock when it is more than 60 s off.
            if ((DateTime.UtcNow - lastTimeCheck).TotalHours > 8)
            {
                lastTimeCheck = DateTime.UtcNow;

                devInst.CheckUpdateTimeRequest = true;
                CLog.Instance.Write($"Marking GPFG2 [{dev.Serial}] for time check", "GPFG2");
            }
        }
    }
}
