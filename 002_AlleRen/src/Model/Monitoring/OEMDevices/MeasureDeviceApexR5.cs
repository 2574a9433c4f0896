/*
 * Polls a four-channel particle counter through a LighthouseApexR5 driver and exposes each count
 * channel as its own probe. Update caches the model name and serial after their first successful
 * read and fetches a fresh data record every time. It then writes the four counts, or NaN for all
 * of them when any status flag is raised. Check runs separately and uses the availability left by
 * the last Update. It restarts counting if stopped, clears the hold time and aligns the sample
 * time with the polling interval.
 */
using System;
using System.Collections.Generic;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;
using wExtDriverPortable.ParticleCounter;

namespace AlleRen.Model.Monitoring.OEMDevices
{
    public class MeasureDeviceApexR5 : BaseDevice
    {
        private string _readModel;
        private uint? _readSerial;
        public LighthouseApexR5 Driver { get; }

        public MeasureDeviceApexR5(int sqlId, int intervall, List<int> usedProbes, string portType, string portAddr) : base(sqlId, intervall, usedProbes)
        {
            Type type = ParseDriverName(portType);
            Driver = new LighthouseApexR5(type, portAddr);
            Available = false;
        }

        public override void Update()
        {
            // Model and serial are cached with ??=, so each is re-read on every Update only until
            // a read returns a value. After that, only the data record is requested.
            _readModel ??= Driver.ReadModelName();
            _readSerial ??= Driver.ReadSerial();
            LighthouseApexR5.Data data = Driver.ReadData();

            // Availability needs the cached model, the cached serial and this call's data record
            // together. A missing data record on a later call marks the device unavailable even
            // though model and serial are kept.
            Available = AllNotNull(_readModel, _readSerial, data);
            if (Available)
            {
                Serial = _readSerial.ToString();
                Description = _readModel;
                // The four probes are built on the first available read only. Each gets one
                // particle-counter value and the device serial, and probe index n carries channel
                // n+1.
                if (Probes.Count == 0)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        MeasureProbe probe = new MeasureProbe();
                        probe.Values.Add(new MeasureValue
                        {
                            Type = MeasurePointType.ParticleCounter
                        });
                        probe.Serial = Serial;
                        Probes.Add(probe);
                    }
                }

                // One status check covers all channels, so a single raised flag turns all four
                // counts into NaN for this cycle.
                bool valid = StatusOkay(data.SampleStatus);
                Probes[0].Values[0].Value = valid ? data.Channel1Count : float.NaN;
                Probes[1].Values[0].Value = valid ? data.Channel2Count : float.NaN;
                Probes[2].Values[0].Value = valid ? data.Channel3Count : float.NaN;
                Probes[3].Values[0].Value = valid ? data.Channel4Count : float.NaN;
            }

            OnUpdateDone(new UpdateDoneEventArgs
            {
                Result = Available,
                TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
                StatusMsg = Available ? "OK" : "Communication failed"
            });
        }

        public override void Check()
        {
            if (!Available)
            {
                return;
            }

            // A null status counts as not running, so counting is started again whenever the
            // status can't be read.
            var status = Driver.ReadStatus();
            if (!(status?.Running ?? false))
            {
                Driver.StartCounting();
            }

            // A null hold time reads as 0 and triggers no write; any other nonzero value is reset
            // to 0.
            var holdTime = Driver.ReadHoldTime();
            if (holdTime.GetValueOrDefault() != 0)
            {
                Driver.WriteHoldTime(0);
            }

            // A null sample time reads as 0, so with a nonzero interval it is rewritten. With a
            // 60-second interval and a reported 30, 60 is written, while a reported 60 writes
            // nothing. Convert.ToUInt32 rounds a fractional interval to a whole number of seconds.
            var sampleTime = Driver.ReadSampleTime();
            if (sampleTime.GetValueOrDefault() != Interval.TotalSeconds)
            {
                Driver.WriteSampleTime(Convert.ToUInt32(Interval.TotalSeconds));
            }
        }

        /// <summary>
        /// Returns false as soon as any service, flow, overflow, threshold or sampler flag is set,
        /// and true only when all are clear. The two threshold flags are tested together, so either
        /// one alone invalidates the sample.
        /// </summary>
        private static bool StatusOkay(LighthouseApexR5.SampleStatus status)
        {
            if (status.ServiceLaserStatus)
            {
                return false;
            }

            if (status.BadFlowStatus)
            {
                return false;
            }

            if (status.ParticleOverflowStatus)
            {
                return false;
            }

            if (status.InstrumentServiceStatus)
            {
                return false;
            }

            if (status.ThresholdLowStatus | status.ThresholdHighStatus)
            {
                return false;
            }

            if (status.InstrumentSamplerStatus)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// No stored log is fetched from this instrument, so a request for any time range returns
        /// an empty list.
        /// </summary>
        public override List<Value> GetLogData(DateTime from, DateTime to) => new List<Value>();

        /// <summary>
        /// Properties are not supported here, so both reading and writing report an error without
        /// contacting the device.
        /// </summary>
        public override PropertyCommandResult ReadProperties()
        {
            return PropertyCommandResult.Error();
        }

        public override PropertyCommandResult WriteProperties(byte[] data)
        {
            return PropertyCommandResult.Error();
        }

        /// <summary>
        /// Adjust info is an empty record for the given type, and every command that would change
        /// an adjustment is refused with InvalidArguments.
        /// </summary>
        public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type) =>
            AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());

        public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos) =>
            AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx, bool returnInfos) =>
            AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate) =>
            AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate) =>
            AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate) =>
            AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.InvalidArguments);

        /// <summary>
        /// The instrument has no relays, so switching reports false.
        /// </summary>
        public override bool SwitchRelais(int probeIndex, int value) => false;
    }
}
