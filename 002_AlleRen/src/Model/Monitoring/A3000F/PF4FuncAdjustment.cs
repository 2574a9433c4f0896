/*
 * Turns measured differential-pressure points into a device adjustment. Points are buffered per
 * port and bus address in a static dictionary, so acquire, delete and adjust calls for one device
 * all share the same list across requests. An adjust sends a PF4Test command chosen from the
 * buffer, then writes the adjust date and the serial from Settings back to the device. Each public
 * method can finish by reading the adjust data again and serializing it, together with the
 * buffered points, through AdjustInfoDataPF4DiffP.
 */
using static RoDevicePortable.PortDriver.AsciiProtocoll;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoDevicePortable.Driver.A3000.PF4;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Interfaces;
using System.Threading.Tasks;

namespace AlleRen.Model.Monitoring.A3000F
{
    /// <summary>
    /// Keeps one buffer of acquired points per device (port and bus address). A buffer is
    /// cleared only after a single-point adjust.
    /// </summary>
    public static class PF4FunctionsAdjust
    {
        /// <summary>
        /// Points stay here between requests. The serialized info has MAXACQ slots, so a buffer
        /// is expected to hold at most that many.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<AcquiredItem>> _acqData = new ConcurrentDictionary<string, List<AcquiredItem>>();

        /// <summary>
        /// The key is "PortAddress/DeviceAddress", so port 3 with bus address 7 uses "3/7";
        /// GetOrAdd creates an empty list on first use.
        /// </summary>
        private static List<AcquiredItem> AcquiredPoints(RoDevicePortable.Driver.A3000.DeviceBase dev) => _acqData.GetOrAdd($"{dev.PortAddress}/{dev.DeviceAddress}", _ => new List<AcquiredItem>());

        /// <summary>
        /// Only the PF4FDA read decides the outcome: when it fails, the method returns a
        /// DeviceNoResponse error for ReadAdjustInfo.
        /// </summary>
        public static AdjustCommandResult ReadAdjustInfoDiffP(RoDevicePortable.Driver.A3000.DeviceBase dev)
        {
            var acqData = AcquiredPoints(dev);
            dev.ComViaHCC = false;
            PF4FDA adj = new PF4FDA();
            var ret = dev.Read(adj, 1000, 1000);
            PF4InternalData ica = new PF4InternalData();
            dev.Read(ica, 1000, 1000);
            if (ret == Code.NoError)
            {
                // Both ref arrays are zero-filled with MAXACQ entries, and both counts are set to
                // 0xff; only the two dates come from the device.
                AdjustInfoDataPF4DiffP ai = new AdjustInfoDataPF4DiffP
                {
                    Status = AdjustStatus.AdjusterInit,
                    FactoryAdjustCount = 0xff,                                          // cnt
                    FactoryAdjustDate = adj.OriginalPressureAdjustDate,                 // Datum
                    FactoryAdjustRefs = new float[AdjustInfoDataPF4DiffP.MAXACQ],       // Refs
                    UserAdjustCount = 0xff,                                             // cnt
                    UserAdjustDate = adj.PressureAdjustDate,                            // Datum
                    UserAdjustRefs = new float[AdjustInfoDataPF4DiffP.MAXACQ],          // Refs
                    AcquiredCount = (byte)acqData.Count,
                    Acquired = Enumerable.Range(0, AdjustInfoDataPF4DiffP.MAXACQ).Select(x => new AcquiredItem()).ToArray()
                };
                // Copies field by field into new items, so the serialized array shares no
                // instances with the buffer. With MAXACQ 1 only the first buffered point is sent,
                // and an empty buffer leaves the default items created above.
                for (int i = 0; i < acqData.Count && i < ai.Acquired.Length; i++)
                {
                    ai.Acquired[i] = new AcquiredItem();
                    ai.Acquired[i].Time = acqData[i].Time;
                    ai.Acquired[i].Reference = acqData[i].Reference;
                    ai.Acquired[i].Measured = acqData[i].Measured;
                }
                return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, ai.SerializeReadParameter());
            }
            return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.DeviceNoResponse);
        }

        /// <summary>
        /// Stores the reference with the current probe reading and the local time; nothing is
        /// written to the device. If the following info read fails, the Acquire command reports
        /// DeviceNoResponse, but the point stays buffered.
        /// </summary>
        public static AdjustCommandResult AcquireDiffP(MeasureDeviceA3000 dev, RoDevicePortable.Driver.A3000.DeviceBase baseDev, float refValue, bool returnAdjustInfos)
        {
            var acqData = AcquiredPoints(baseDev);
            float measAct = GetMeasuredDiffPressure(dev);
            acqData.Add(new AcquiredItem()
            {
                Time = DateTime.Now,
                Reference = refValue,
                Measured = measAct
            });
            if (returnAdjustInfos)
            {
                AdjustCommandResult r = ReadAdjustInfoDiffP(baseDev);
                if (r.Status == AdjustStatus.Success)
                    return AdjustCommandResult.Success(RfAdjustCommand.Acquire, r.Data);
                return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.DeviceNoResponse);

            }
            return AdjustCommandResult.Success(RfAdjustCommand.Acquire, new byte[] { });
        }

        /// <summary>
        /// An index at or beyond the buffer count makes RemoveAt throw ArgumentOutOfRangeException
        /// before anything else runs.
        /// </summary>
        public static AdjustCommandResult DeleteAcquiredDiffP(MeasureDeviceA3000 dev, RoDevicePortable.Driver.A3000.DeviceBase baseDev, byte ptIdx, bool returnAdjustInfos)
        {
            var acqData = AcquiredPoints(baseDev);
            acqData.RemoveAt(ptIdx);
            if (returnAdjustInfos)
            {
                AdjustCommandResult r = ReadAdjustInfoDiffP(baseDev);
                if (r.Status == AdjustStatus.Success)
                    return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, r.Data);
                return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.DeviceNoResponse);
            }
            return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, new byte[] { });
            
        }

        /// <summary>
        /// Exactly one buffered point with reference 0 runs a zero-point adjust. Exactly one point
        /// with any other reference, for example 50, sends a gain adjust with "50;" and then resets
        /// the device. With no points or several points, no command is sent, but the date and ID
        /// are still written. A failed command returns SavingError and leaves the buffer as it was.
        /// </summary>
        public static AdjustCommandResult AdjustDiffP(MeasureDeviceA3000 dev, RoDevicePortable.Driver.A3000.DeviceBase baseDev, bool deleteAcquiredPoints, bool returnAdjustInfos)
        {
            var acqData = AcquiredPoints(baseDev);
            baseDev.ComViaHCC = false;
            int cnt = acqData.Count;
            if (cnt == 1 && acqData[0].Reference == 0)
            {
                if (!ZeroPointAdjust(dev))
                    return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.SavingError);
                acqData.Clear();
                
            }
            else if (cnt == 1)
            {
                if (!DoGainAdjust(dev, acqData[0].Reference))
                    return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.SavingError);
                acqData.Clear();
                // Only the gain branch resets the device, and the reset blocks this thread for
                // four seconds.
                ResetPF4(dev);
            }

            // Reads PF4FDA through dev, stamps the local time and the serial from Settings, and
            // writes the whole object back.
            var pfda = dev.ReadSpecific<PF4FDA>(true);
            pfda.PressureAdjustDate = DateTime.Now;
            pfda.PressureAdjustID = (int)Settings.Instance.DeviceSerial;
            dev.WriteObject(pfda);
            if (returnAdjustInfos)
            {
                Task.Delay(1000).Wait();
                AdjustCommandResult r = ReadAdjustInfoDiffP(baseDev);
                if (r.Status == AdjustStatus.Success)
                    return AdjustCommandResult.Success(RfAdjustCommand.Adjust, r.Data);
                return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.DeviceNoResponse);
            }
            return AdjustCommandResult.Success(RfAdjustCommand.Adjust, new byte[] { });
        }

        /// <summary>
        /// Buffers the new point before choosing the branch, so a call on an empty buffer with
        /// reference 0 runs a zero-point adjust at once. Unlike AdjustDiffP, this clears the buffer
        /// even when the command fails. It reads PF4FDA through baseDev, and a failed read gives
        /// DeviceNoResponse.
        /// </summary>
        public static AdjustCommandResult AcquireAdjustDiffP(MeasureDeviceA3000 dev, RoDevicePortable.Driver.A3000.DeviceBase baseDev, float refValue, bool returnAdjustInfos)
        {
            var acqData = AcquiredPoints(baseDev);
            baseDev.ComViaHCC = false;
            float measAct = GetMeasuredDiffPressure(dev);
            acqData.Add(new AcquiredItem()
            {
                Time = DateTime.Now,
                Reference = refValue,
                Measured = measAct
            });
            int cnt = acqData.Count;
            // Stays true when the buffer holds more than one point, so no command is sent and the
            // date update still runs.
            bool adjusted = true;
            if (cnt == 1 && acqData[0].Reference == 0)
            {
                adjusted = ZeroPointAdjust(dev);
                acqData.Clear();

            }
            else if (cnt == 1)
            {
                adjusted = DoGainAdjust(dev, acqData[0].Reference);
                acqData.Clear();
                ResetPF4(dev);
            }
            if (!adjusted)
                return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.SavingError);

            PF4FDA pfda = new PF4FDA();
            if (baseDev.Read(pfda, 1000, 1000) != Code.NoError)
                return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.DeviceNoResponse);
            pfda.PressureAdjustDate = DateTime.Now;
            pfda.PressureAdjustID = (int)Settings.Instance.DeviceSerial;
            dev.WriteObject(pfda);
            if (returnAdjustInfos)
            {
                Task.Delay(1000).Wait();
                AdjustCommandResult r = ReadAdjustInfoDiffP(baseDev);
                if (r.Status == AdjustStatus.Success)
                    return AdjustCommandResult.Success(RfAdjustCommand.AcquireAdjust, r.Data);
                return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.DeviceNoResponse);
            }
            return AdjustCommandResult.Success(RfAdjustCommand.AcquireAdjust, new byte[] { });
        }

        /// <summary>
        /// Sends PF4Test number 22 and leaves the buffer alone. Here a failed info read is reported
        /// as SavingError, not DeviceNoResponse.
        /// </summary>
        public static AdjustCommandResult DeleteDiffPAdjust(MeasureDeviceA3000 dev, RoDevicePortable.Driver.A3000.DeviceBase baseDev, bool returnAdjustInfos)
        {
            PF4Test dp = new PF4Test { Number = 22 };
            if(dev.WriteObject(dp))
            {
                if (returnAdjustInfos)
                {
                    AdjustCommandResult r = ReadAdjustInfoDiffP(baseDev);
                    if (r.Status == AdjustStatus.Success)
                        return AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, r.Data);
                    return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.SavingError);
                }
                return AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, new byte[] { });
            }
                
            return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.SavingError);
        }

        /// <summary>
        /// Sleeps four seconds after the write, whatever its result, then returns that result.
        /// </summary>
        private static bool ResetPF4(MeasureDeviceA3000 dev)
        {
            PF4Test dp = new PF4Test { Number = 1 };
            bool result = dev.WriteObject(dp);            
            System.Threading.Thread.Sleep(4000);
            return result;
        }

        private static bool ZeroPointAdjust(MeasureDeviceA3000 dev)
        {
            PF4Test dp = new PF4Test { Number = 24 };
            bool result = dev.WriteObject(dp);
            return result;
        }

        /// <summary>
        /// Formats the reference with the invariant culture and adds a semicolon, so 12.5 becomes
        /// "12.5;" even where the current culture uses a decimal comma.
        /// </summary>
        private static bool DoGainAdjust(MeasureDeviceA3000 dev, float refValue)
        {
            PF4Test dp = new PF4Test { Number = 26, 
                                        Parameter = $"{refValue.ToString(CultureInfo.InvariantCulture)};" };
            bool result = dev.WriteObject(dp);
            return result;
        }

        /// <summary>
        /// Scans every value of every probe: the last DifferentialPressure value found wins, and 0
        /// is returned when there is none.
        /// </summary>
        private static float GetMeasuredDiffPressure(MeasureDeviceA3000 dev)
        {
            float value = 0f;
            foreach(Probes.MeasureProbe probe in dev.Probes)
            {
                foreach(Values.MeasureValue mv in probe.Values)
                {
                    if(mv.Type == MeasurePointType.DifferentialPressure)
                    {
                        value = mv.Value;
                    }
                }
            }
            return value;
        }
    }    

    /// <summary>
    /// Adjust info for the differential pressure value, with index 0, one acquire slot and a scale
    /// factor of 100; the setters of these fixed properties discard their input.
    /// </summary>
    public class AdjustInfoDataPF4DiffP : AdjustInfoData, ISerializeReadParameter
    {
        public static readonly byte MAXACQ = 1;

        public override MeasurePointType ValueType => MeasurePointType.DifferentialPressure;
        public override byte Index { get { return 0; } set { } }

        public override AdjustStatus Status { get; set; }
        public override byte MaxAcquireCount { get { return MAXACQ; } set { } }

        public override byte FactoryAdjustCount { get; set; }

        public override byte Factor { get { return 100; } set { } }

        public override DateTime FactoryAdjustDate { get; set; }
        public override float[] FactoryAdjustRefs { get; set; }

        public override byte UserAdjustCount { get; set; }
        public override DateTime UserAdjustDate { get; set; }
        public override float[] UserAdjustRefs { get; set; }

        public override byte AcquiredCount { get; set; }

        public override AcquiredItem[] Acquired { get; set; }
        /// <summary>
        /// Writes the header, the factory block, the user block and the acquired block, in that
        /// order. Floats are multiplied by Factor and written as Int16, so 2.5 becomes 250.
        /// Convert.ToInt16 rounds ties to even and throws OverflowException outside about -327.68
        /// to 327.67. The arrays must not be null, and their lengths set how many values are
        /// written.
        /// </summary>
        public byte[] SerializeReadParameter()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                ms.Write(MaxAcquireCount);
                ms.Write(FactoryAdjustCount);
                ms.Write(Factor);
                ms.Write(FactoryAdjustDate);
                foreach (float refVal in FactoryAdjustRefs)
                {
                    short value = Convert.ToInt16(refVal * Factor);
                    ms.Write(value);
                }
                ms.Write(UserAdjustCount);                  // cnt user
                ms.WriteByte(0);                            // spare
                ms.Write(UserAdjustDate);                   // datum us
                foreach (float refVal in UserAdjustRefs)
                {
                    short value = Convert.ToInt16(refVal * Factor);
                    ms.Write(value);
                }
                ms.Write(AcquiredCount);
                ms.WriteByte(0);                            // spare
                // These are declared outside the loop, so a NaN Reference or Measured repeats the
                // previous item's scaled value, or 0 for the first item.
                short valRef = 0;
                short valMeasured = 0;
                foreach (AcquiredItem acq in Acquired)
                {
                    ms.Write(acq.Time);
                    if (!float.IsNaN(acq.Reference))
                        valRef = Convert.ToInt16(acq.Reference * Factor);
                    ms.Write(valRef);
                    if (!float.IsNaN(acq.Measured))
                        valMeasured = Convert.ToInt16(acq.Measured * Factor);
                    ms.Write(valMeasured);
                }
                return ms.ToArray();
            }
        }
    }
}
