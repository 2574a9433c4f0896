/*
 * Polls a six-channel temperature reader through an ALMO6 driver and publishes each channel as one
 * temperature probe. Update reads all sensors in one request and marks the device available only
 * when that answer arrives. It builds the six probes on the first good read and refreshes their
 * values on every later one. Each Update ends by raising the update-done event, whether or not
 * communication worked. Property, log, adjustment and relay requests get fixed results and never
 * reach the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;
using wExtDriverPortable.ContaminationDetector;
namespace AlleRen.Model.Monitoring.OEMDevices
{
    public class MeasureDeviceAlmo6 : BaseDevice
    {
        /// <summary>
        /// Set once to a constant on the first Update, so availability in practice depends only on
        /// the sensor answer.
        /// </summary>
        private string _readName;
        public ALMO6 Driver { get; }

        public MeasureDeviceAlmo6(int sqlid, int intervall, List<int> usedProbes, string portType, string portAddr, byte modbusAddress) : base(sqlid, intervall, usedProbes)
        {
            // The port type string is mapped to a driver type by ParseDriverName. The driver is
            // built here but not contacted, so the device starts unavailable until an Update
            // succeeds.
            Type driverType = ParseDriverName(portType);
            Driver = new ALMO6(driverType, portAddr, modbusAddress);
            Available = false;
        }

        public override void Update()
        {
            _readName ??= "ALMO6";
            ALMO6.Almo6Response answer = Driver.ReadSensors();

            Available = AllNotNull(_readName, answer);
            if (Available)
            {
                Serial = "0";
                Description = _readName;
                // Probes are created only while the list is empty, so the six probes are built on
                // the first successful read and reused afterwards. A failed read leaves existing
                // probes and their last values untouched.
                if (Probes.Count == 0)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        MeasureProbe probe = new MeasureProbe();
                        probe.Values.Add(new MeasureValue
                        {
                            Type = MeasurePointType.Temperature
                        });
                        Probes.Add(probe);
                    }
                }

                // Expects the answer to carry at least six sensors, matched by index and order to
                // the six probes.
                for (int i = 0; i < 6; i++)
                {
                    var sensor = answer.Sensors[i];
                    // A raw value of -1 marks a sensor with no reading, and such a channel gets
                    // NaN whatever its unit.
                    var valid = sensor.MeasurementValue != -1;
                    Probes[i].Serial = sensor.Type.ToString();
                    // Readings in unit C pass through unchanged, readings in unit K are multiplied
                    // by 1000, and any other unit yields NaN. For example 21.5 in unit C gives
                    // 21.5, while 2 in unit K gives 2000.
                    var val = sensor.Unit switch
                    {
                        ALMO6.SensorUnit.C => sensor.MeasurementValue,
                        ALMO6.SensorUnit.K => sensor.MeasurementValue * 1000,
                        _ => float.NaN
                    };

                    Probes[i].Values[0].Value = valid ? val : float.NaN;
                }
            }

            // Raised on success and failure alike. The status text tells the two apart, and the
            // timestamp is UtcNow passed through RoundDown with a one-second step.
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
        }

        /// <summary>
        /// This device has no readable or writable properties, so both property requests report an
        /// error.
        /// </summary>
        public override PropertyCommandResult ReadProperties()
        {
            return PropertyCommandResult.Error();
        }

        public override PropertyCommandResult WriteProperties(byte[] data)
        {
            return PropertyCommandResult.Error();
        }

        public override List<Value> GetLogData(DateTime from, DateTime to) => new List<Value>();

        /// <summary>
        /// Adjust info is an empty record for the requested measure type, while every command that
        /// would change an adjustment is refused with InvalidArguments.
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
        /// The device has no relays, so switching reports false.
        /// </summary>
        public override bool SwitchRelais(int probeIndex, int value) => false;
    }
}
