/*
 * Bridges a HygroLog NT device and the rest of the program. It turns the device's property and
 * status records into serialized web-service property objects, and it applies incoming byte
 * payloads back to the device. It also switches two relays and runs periodic checks that keep the
 * clock, device lock, relay setup, log configuration and stored files in a fixed state. GetLogData
 * reads the device directory, downloads one log file per used probe and maps each logged value
 * onto the program's probe and value slots. The methods keep no state of their own; the only state
 * carried between calls is the cleanup timestamp, which the caller passes by reference.
 */
using AlleRen.Model.Database;
using AlleRen.Tools;
using RoDevicePortable;
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using static RoDevicePortable.PortDriver.AsciiProtocoll;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using wDeviceWin;
using static AlleRen.Model.Monitoring.HygroLogNTF.HLNTWebProperties_OptionDigitalAnalog;

namespace AlleRen.Model.Monitoring.HygroLogNTF
{
    public static class HLNTFunctions
    {

        #region Properties

        /// <summary>
        /// Read properties from the device into a web service object
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static A3000F.PropertyCommandResult ReadProperties(MeasureDeviceHLNT dev)
        {
            // Both records are needed. The status picks which web-service class to build, and the
            // properties plus the status fill it; if either read yields null, the result is an
            // error.
            HLNTProperties? fwProperties = (HLNTProperties?)dev.ReadSpecific<HLNTProperties>(true);
            HLNTStatus? fwStatus =(HLNTStatus?)dev.ReadSpecific<HLNTStatus>(true);
            if (fwProperties != null && fwStatus != null)
            {
                HLNTWebProperties_Base webProperties = ConstructWebServicePropertiesTypeFromDevice(fwStatus);
                webProperties.TakeDeviceProperties(fwProperties, fwStatus);
                return A3000F.PropertyCommandResult.Success(webProperties.SerializeWriteParameter());
            }
            return A3000F.PropertyCommandResult.Error();
        }
        public static A3000F.PropertyCommandResult WriteProperties(MeasureDeviceHLNT dev, FirmwareID fwId, ushort prpId, byte[] data)
        {
            // A payload meant for any other firmware is refused without touching the device.
            if (fwId == HLNTWebProperties_Base.FirmwareId)
            {
                HLNTProperties? fwProperties = (HLNTProperties?)dev.ReadSpecific<HLNTProperties>(true);
                HLNTStatus? fwStatus = (HLNTStatus?)dev.ReadSpecific<HLNTStatus>(true);
                if (fwProperties != null && fwStatus != null)
                {
                    HLNTWebProperties_Base device = ConstructWebServicePropertiesTypeFromDevice(fwStatus);
                    // The property id selects a class by reflection. The write only goes ahead if
                    // that class is the same one the current status option would produce, so a
                    // payload in the other option layout is refused.
                    HLNTWebProperties_Base? web = ConstructWebServicePropertiesTypeFromPropertyId(prpId);
                    if (web != null && Equals(device.GetType(), web.GetType()))
                    {
                        // The order matters: the incoming bytes are decoded first and then applied
                        // onto the freshly read device properties, and those properties are what
                        // gets written back.
                        web.DeserializeReadAnswer(data);                 
                        web.PutDeviceProperties(fwProperties);
                        if (dev.WriteObject(fwProperties))
                        {
                            // After a successful write the device is read again, so the caller
                            // gets the state the device now holds rather than an echo of the
                            // request.
                            return ReadProperties(dev);
                        }
                    }
                }
            }
            return A3000F.PropertyCommandResult.Error();
        }

        /// <summary>
        /// Only probe indexes 9 and 10 with a value of 1 or 0 map to a command code. Any other
        /// combination leaves code at 0 and returns false without sending anything.
        /// </summary>
        public static bool SwitchRelais(MeasureDeviceHLNT dev, int probeIndex, int value)
        {
            // Example: probeIndex 10 and value 0 give r = 1, which selects code 26.
            int r = probeIndex - 9;
            int code = 0;
            if (r == 0 && value == 1) code = 23;
            else if (r == 0 && value == 0) code = 25;
            else if (r == 1 && value == 1) code = 24;
            else if (r == 1 && value == 0) code = 26;
            return (code > 0 && dev.Driver.WriteTest(code,800,1000) == Code.NoError);
        }

#endregion

        #region Programm loop calls

        public static void CheckStatus(MeasureDeviceHLNT dev)
        {
            HLNTStatus? currentStatus = dev.ReadSpecific<HLNTStatus>(true);
            if (currentStatus != null)
            {
                // Drift is measured as an absolute number of seconds, so a device clock running
                // ahead and one running behind are treated alike; more than 15 seconds either way
                // triggers a time write.
                var span = Math.Abs((currentStatus.Time - DateTime.UtcNow).TotalSeconds);
                if (span > 15)
                {
                    // A time write also requires the host year to be past a fixed threshold;
                    // otherwise the drift is left as it is.
                    if (DateTime.UtcNow.Year > 2015)
                    {
                        CLog.Instance.Write($"Writing HLNT [{dev.Serial}] Time ({currentStatus.Time} -> {DateTime.UtcNow})", "HLNT");
                        dev.Driver.UpdateTime(DateTime.UtcNow, 800, 1000);
                    }
                }
                if (currentStatus.DeviceLock == true)
                {
                    // The lock is cleared with the password held in the device's own properties,
                    // so these must be read first; if that read fails, the lock stays on until a
                    // later call.
                    HLNTProperties? currentProperties = dev.ReadSpecific<HLNTProperties>(true);
                    if (currentProperties != null)
                    {
                        CLog.Instance.Write($"Disabling HLNT [{dev.Serial}] DeviceLock", "");
                        dev.Driver.WriteDeviceLock(false, currentProperties.DeviceLockPassword, 800, 1000);
                    }
                }
            }
        }

        public static void CheckProperties(MeasureDeviceHLNT dev)
        {
            HLNTProperties? currentProperties = dev.ReadSpecific<HLNTProperties>(false);
            if (currentProperties != null)
            {
                // ok stays true only if the file mode, the delete setting and all six trigger
                // fields of every relay already match. A single mismatch anywhere causes a
                // rewrite.
                bool ok = true;
                ok &= (currentProperties.LogFileMode == HLNTProperties.FileMode.MeasurementFilesOnly);
                ok &= (currentProperties.DeleteOldFiles == 0);
                foreach (HLNTProperties.HLNTRelaisSettings rels in currentProperties.RelaisSettings)
                {
                    ok &= (rels.OffConfig == 0);
                    ok &= (rels.OnDigitalInput == 0);
                    ok &= (rels.OnHardware == 0);
                    ok &= (rels.OnProbe1 == 0);
                    ok &= (rels.OnProbe2 == 0);
                    ok &= (rels.OnProbe3 == 0);
                }
                // A conforming device gets no write, so the loop does not write on every pass.
                // When a write does happen, every field of every relay is reset, not only the
                // fields that differed.
                if (ok == false)
                {
                    currentProperties.LogFileMode = HLNTProperties.FileMode.MeasurementFilesOnly;
                    currentProperties.DeleteOldFiles = 0;
                    foreach (HLNTProperties.HLNTRelaisSettings rels in currentProperties.RelaisSettings)
                    {
                        rels.OffConfig = 0;
                        rels.OnDigitalInput = 0;
                        rels.OnHardware = 0;
                        rels.OnProbe1 = 0;
                        rels.OnProbe2 = 0;
                        rels.OnProbe3 = 0;
                    }
                    CLog.Instance.Write("Writing HLNTProperties " + dev.Serial, "HLNT");
                    dev.WriteObject(currentProperties);
                }
            }
        }

        /// <summary>
        /// The caller owns lastCleanupTime and passes it by reference, so the eight-hour spacing
        /// holds across calls.
        /// </summary>
        public static void CheckCleanup(MeasureDeviceHLNT dev, ref DateTime lastCleanupTime)
        {
            if ((DateTime.UtcNow - lastCleanupTime).TotalHours > 8)
            {
                // The timestamp is advanced before the directory is read, so a failed read still
                // waits another eight hours instead of retrying on every call.
                lastCleanupTime = DateTime.UtcNow;
                List<HLNTDirectoryEntry> dirEntrys = new List<HLNTDirectoryEntry>();
                if (dev.Driver.ReadDirectory(dirEntrys,800,2000) == Code.NoError)
                {
                    List<HLNTDirectoryEntry> deleteList = new List<HLNTDirectoryEntry>();
                    foreach (HLNTDirectoryEntry e in dirEntrys)
                    {
                        // Names ending in xls are deleted whatever their age. Names ending in log
                        // are deleted once their write time is at least seven days old; for
                        // example, one written nine days ago goes and one written six days ago
                        // stays.
                        if (e.FileName.EndsWith("xls", StringComparison.OrdinalIgnoreCase))
                        {
                            deleteList.Add(e);
                        }
                        if (e.FileName.EndsWith("log", StringComparison.OrdinalIgnoreCase))
                        {
                            if ((DateTime.UtcNow - e.WriteTime).TotalDays >= 7)
                            {
                                deleteList.Add(e);
                            }
                        }
                    }
                    foreach (HLNTDirectoryEntry e in deleteList)
                    {
                        CLog.Instance.Write($"Deleting file {e.FileName} on {dev.Serial}", "HLNT");
                        dev.Driver.DeleteFile(e, 800, 1000);
                    }
                }
            }
        }

        public static void CheckLogConfig(MeasureDeviceHLNT dev)
        {
            // Returns at once while the host clock is earlier than a fixed cutoff, so no start or
            // config time before that cutoff is ever written.
            if (DateTime.UtcNow < new DateTime(2017, 1, 1))
            {
                return;
            }
            HLNTLogConfig? currentLogConfig = dev.ReadSpecific<HLNTLogConfig>(false);
            // Indexing entry 0 requires at least one input setting. When that input's next-file
            // time has already passed, the record is read again with the flag set to true before
            // the check.
            if (currentLogConfig != null && currentLogConfig.InputLogSettings[0].NextFile < DateTime.UtcNow)
            {
                CLog.Instance.Write("Forced reading of HLNTLogConfig: " + DateTime.UtcNow.ToString(), "HLNT");
                currentLogConfig = dev.ReadSpecific<HLNTLogConfig>(true);
            }
            if (currentLogConfig != null)
            {
                // Every input must have the device interval, weekly new files, humidity and
                // temperature saved, calculated values not saved, a start time not in the future,
                // the fixed stop time, and a next-file time no more than ten minutes in the past.
                bool ok = true;
                foreach (HLNTLogConfig.HLNTInputLogConfig conf in currentLogConfig.InputLogSettings)
                {
                    ok &= conf.Interval == dev.Interval;
                    ok &= conf.NewFileType == HLNTLogConfig.NewFileIntervall.Week;
                    ok &= conf.SaveCalc == false;
                    ok &= conf.SaveHumi == true;
                    ok &= conf.SaveTemp == true;
                    ok &= conf.StartTime <= DateTime.UtcNow;
                    ok &= conf.StopTime == new DateTime(2050, 1, 1);
                    // Example: at 12:00 a NextFile of 11:55 still passes, while 11:45 fails and
                    // forces a rewrite.
                    ok &= conf.NextFile > DateTime.UtcNow.AddMinutes(-10);
                }
                if (ok == false)
                {
                    // On any mismatch every input is rewritten, and StartTime is reset to now for
                    // all inputs, not only for those that failed.
                    foreach (HLNTLogConfig.HLNTInputLogConfig conf in currentLogConfig.InputLogSettings)
                    {
                        conf.Interval = dev.Interval;
                        conf.NewFileType = HLNTLogConfig.NewFileIntervall.Week;
                        conf.SaveCalc = false;
                        conf.SaveHumi = true;
                        conf.SaveTemp = true;
                        conf.StartTime = DateTime.UtcNow;
                        conf.StopTime = new DateTime(2050, 1, 1);
                    }
                    // Logging is stopped for indexes 0 to 7 before the new configuration is
                    // written. This count is fixed and does not follow the number of entries in
                    // InputLogSettings.
                    for (int i = 0; i < 8; i++)
                    {
                        dev.Driver.StopProbeLogging(i, 800, 1000);
                    }
                    foreach (HLNTLogConfig.HLNTInputLogConfig conf in currentLogConfig.InputLogSettings)
                    {
                        conf.ConfigDate = DateTime.UtcNow;
                    }
                    CLog.Instance.Write("Writing HLNTLogConfig " + dev.Serial, "HLNT");
                    dev.WriteObject(currentLogConfig);
                }
            }
        }

        #endregion

        #region Values

        public static List<Value> GetLogData(MeasureDeviceHLNT dev, DateTime from, DateTime to)
        {
            // if 'from' lies within the last minute of a day, start at the next day
            var span = from.Date.AddDays(1) - from;
            if (span.TotalMinutes <= 1)
            {
                from = from.Date.AddDays(1);
                // If to is earlier than the new from, it is moved forward by the same span.
                // Example: from 23:59:30 and to 23:59:45 become 00:00:00 and 00:00:15 of the next
                // day.
                if (to < from)
                {
                    to = to.Add(span);
                }
            }

            List<Value> retval = new List<Value>();
            // 1. Get directory of all available measurement files on device
            List<HLNTDirectoryEntry> dirEntrys = new List<HLNTDirectoryEntry>();
            // A failed directory read returns null, which differs from the empty list returned
            // when no file matches.
            if (dev.Driver.ReadDirectory(dirEntrys, 800, 2000) == Code.NoError)
            {
                // 2. Filter for files created on the day of the requested start time
                List<HLNTDirectoryEntry> MeasurmentFiles = new List<HLNTDirectoryEntry>();

                foreach (HLNTDirectoryEntry f in dirEntrys)
                {
                    if (f.FileName.EndsWith("log", StringComparison.OrdinalIgnoreCase))
                    {
                        // The match compares the day of the month of the creation time with the
                        // day of the month of from.
                        if (f.CreationTime.Day == from.Day)
                        {
                            MeasurmentFiles.Add(f);
                        }
                    }
                }

                // 3. Get list of files. Group by probe and select oldest filedate for each.
                var dlist = from f in MeasurmentFiles
                            where FileIsUsed(dev.UsedProbes, f)
                            group f by f.ProbeNr into g
                            select new
                            {
                                // The key is the probe number stored in the file, and the value is
                                // that probe's earliest-created matching file, so one file is
                                // downloaded per probe.
                                Item1 = g.Key,
                                Item2 = g.OrderBy(f => f.CreationTime).First()
                            };


                Dictionary<int, HLNTDirectoryEntry> downloadFiles = dlist.ToDictionary(e => e.Item1, e => e.Item2);

                if (downloadFiles.Count > 0)
                {
                    foreach (int probeNr in downloadFiles.Keys)
                    {
                        // File probe numbers start at 1. checkedProb is the zero-based index used
                        // to look up value types and to map values to program slots.
                        int checkedProb = probeNr - 1;

                        // 4. Download file from device
                        HLNTLogFile logFile = new HLNTLogFile()
                        {
                            FileName = downloadFiles[probeNr].FileName,
                            FileSize = downloadFiles[probeNr].Length
                        };

                        // A failed file read abandons the whole call and returns null, dropping
                        // values already gathered from earlier probes. A file that reads but fails
                        // to convert is only skipped.
                        if (dev.Driver.ReadFile(logFile, 800, 1000) == Code.NoError)
                        {
                            // 5. Convert HLNTLogFile to HLNTLogFileContent containg Data
                            HLNTLogFile.HLNTLogFileContent? logFileContent = logFile.ConvertFromBinary();
                            if (logFileContent != null)
                            {
                                // 6. Convert all values to Value. Filter for requested timerange
                                foreach (HLNTLogFile.HLNTLogFileContent.DataEntry entry in logFileContent.Data)
                                {
                                    // Both bounds are inclusive, so entries exactly at from or at
                                    // to are kept.
                                    if (entry.TimeStamp < from)
                                        continue;
                                    if (entry.TimeStamp > to)
                                        continue;
                                    for (int i = 0; i < entry.Values.Length; i++)
                                    {
                                        if (entry.Values[i].nDef())
                                            continue;
                                        int posInVepo = 0;
                                        int checkedValue = 0;
                                        int fwVptt = (ushort)GetValueType(dev, checkedProb, i);

                                        // 7. Determine HLNT value index
                                        if (checkedProb < 7)
                                        {
                                            // Indexes 0 to 6 map straight through: the slot equals
                                            // the file index and the value index is kept.
                                            posInVepo = checkedProb;
                                            checkedValue = i;
                                        }
                                        else if (checkedProb == 7)
                                        {
                                            // Index 7 is split across two slots. Value 0 goes to
                                            // slot 7 and every other value goes to slot 8, each
                                            // with value index 0 and value type 62, whatever type
                                            // the probe is configured with.
                                            posInVepo = i == 0 ? checkedProb : checkedProb + 1;
                                            checkedValue = 0;
                                            fwVptt = 62; // overwrite value type with the digital value type
                                        }
                                        else
                                        {
                                            // Later indexes shift up by one because the split
                                            // takes slot 8. For example, file index 8 (probe
                                            // number 9) lands in slot 9, and its type is looked up
                                            // at that shifted slot.
                                            posInVepo = checkedProb + 1;
                                            checkedValue = i;
                                            fwVptt = (ushort)GetValueType(dev, posInVepo, i);
                                        }

                                        Value t = new Value()
                                        {
                                            DeviceSQLID = dev.SQLID,
                                            ProbeIdx = posInVepo,
                                            Timestamp = entry.TimeStamp,
                                            ValueIdx = checkedValue,
                                            ValueType = fwVptt,                                        
                                            Val = entry.Values[i]
                                        };
                                        retval.Add(t);
                                    }
                                }
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            else
            {
                return null;
            }
            // Values from all probes are merged into one list, ordered by time, then slot, then
            // value index.
            return retval.OrderBy(e => e.Timestamp).ThenBy(e=> e.ProbeIdx).ThenBy(e=>e.ValueIdx).ToList();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Uses the same slot mapping as GetLogData: a file counts as used when any slot it feeds
        /// is in usedProbes, so the split index-7 file counts if either slot 7 or slot 8 is used.
        /// </summary>
        private static bool FileIsUsed(List<int> usedProbes, HLNTDirectoryEntry file)
        {
            int c = file.ProbeNr - 1;
            if (c < 7)
            {
                return usedProbes.Contains(c);
            }
            else if (c == 7)
            {
                return usedProbes.Contains(7) || usedProbes.Contains(8);
            }
            else
            {
                return usedProbes.Contains(c + 1);
            }
        }

        private static MeasurePointType GetValueType(MeasureDeviceHLNT dev, int probe, int value)
        {
            // Falls back to Undefined when the probe or value index lies outside the configured
            // lists, so a value without configuration still produces a row.
            if (dev.Probes.Count > probe && dev.Probes[probe].Values.Count > value)
            {
                return dev.Probes[probe].Values[value].Type;
            }
            return MeasurePointType.Undefined;
        }

        /// <summary>
        /// Construct a web service object with correct inputinfo an relaistype by reading actual device state
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private static HLNTWebProperties_Base ConstructWebServicePropertiesTypeFromDevice(HLNTStatus status)
        {
            // None and Undefined both give the option-less class; DigitalAnalog and any other
            // option value give the digital/analog class.
            switch(status.OptionType)
            {
                case RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.OptionType.None:
                case RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.OptionType.Undefined:
                    return new HLNTWebProperties_OptionNone();
                case RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.OptionType.DigitalAnalog:
                    return new HLNTWebProperties_OptionDigitalAnalog();
            }
            return new HLNTWebProperties_OptionDigitalAnalog();
        }

        /// <summary>
        /// Create instance of web service object corresponding to propertyId. 
        /// Use only for write. Since all WebServiceProperties_X are in the same namespace, all types are checked by finding the class with the target propertyId
        /// </summary>
        /// <param name="propertyId"></param>
        /// <returns></returns>
        private static HLNTWebProperties_Base? ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
        {
            // The candidates are the concrete subclasses of the base type in its own assembly that
            // have a public static PropertyId field. The field's boxed value is unboxed directly
            // to ushort, so the field must be declared as ushort.
            IEnumerable<Type> properties = typeof(HLNTWebProperties_Base).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(HLNTWebProperties_Base).IsAssignableFrom(t) && t.GetField("PropertyId", BindingFlags.Public | BindingFlags.Static) != null);
            foreach (Type t in properties.ToList())
            {
                if (((ushort)(t.GetField("PropertyId", BindingFlags.Public | BindingFlags.Static)?.GetValue(null))) == propertyId)
                {
                    // The first match is built with its parameterless constructor. If no type
                    // carries the id, null is returned and the write is refused.
                    return Activator.CreateInstance(t) as HLNTWebProperties_Base;
                }
            }
            return null;
        }
        #endregion

    }
}
