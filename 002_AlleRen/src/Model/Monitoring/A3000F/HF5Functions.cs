/*
 * Reads and writes HF5 device properties as byte layouts chosen by the device's hardware, and
 * forces its fixed-value and unit settings to set defaults. ReadProperties picks a view from the
 * manufacturing data, fills it from the device and serializes it. WriteProperties decodes incoming
 * bytes into a view selected by property id and accepts them only when that view matches the
 * device's own. It then writes the result and answers with a fresh read. View classes are found by
 * reflection over their PropertyId constants.
 */
using AlleRen.Attributes;
using AlleRen.Tools;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.CRP;
using RoDevicePortable.Driver.A3000.HF5;
using System;
using System.Linq;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.A3000F
{
    public static class HF5Functions
    {
        public static PropertyCommandResult ReadProperties(MeasureDeviceA3000 dev)
        {
            var prop = dev.ReadSpecific<HF5Properties>(true);
            var mfg = dev.ReadSpecific<HF5MFG>(true);
            var meas = dev.ReadSpecific<DeviceMeasurement>(false);

            // All three reads must return an object; if any is null, the result is an error with
            // no data.
            if (prop != null && mfg != null && meas != null)
            {
                var resultView = ConstructWebServicePropertiesTypeFromDevice(mfg);
                resultView.TakeDeviceProperties(prop, mfg, meas);
                return PropertyCommandResult.Success(resultView.SerializeWriteParameter());
            }

            return PropertyCommandResult.Error();
        }

        public static PropertyCommandResult WriteProperties(MeasureDeviceA3000 dev, FirmwareID fwId, ushort prpId, byte[] data)
        {
            if (fwId == FirmwareID.HF5)
            {
                var prop = dev.ReadSpecific<HF5Properties>(true);
                var mfg = dev.ReadSpecific<HF5MFG>(true);
                var meas = dev.ReadSpecific<DeviceMeasurement>(false);

                if (prop != null && mfg != null && meas != null)
                {
                    var currentDevView = ConstructWebServicePropertiesTypeFromDevice(mfg);
                    var receivedView = ConstructWebServicePropertiesTypeFromPropertyId(prpId);

                    // The received id must name the same view class that the device's hardware
                    // calls for. For example, property id 0x1 is refused on a device whose
                    // DAC1Enable and DAC2Enable are both false, because that device maps to the
                    // digital view.
                    if (receivedView != null && Equals(currentDevView.GetType(), receivedView.GetType()))
                    {
                        receivedView.DeserializeReadAnswer(data);
                        // Only the members that the view sets change; the rest of prop stays as it
                        // was just read from the device.
                        receivedView.PutDeviceProperties(prop);

                        // When the write succeeds and communication completes within 15 seconds,
                        // the answer is a new read, so the caller gets the values the device now
                        // holds.
                        if (dev.WriteObject(prop) && dev.WaitForCommunicationOrTimeout(TimeSpan.FromSeconds(15)))
                        {
                            return ReadProperties(dev);
                        }
                    }
                }
            }

            return PropertyCommandResult.Error();
        }

        public static void CheckProperties(MeasureDeviceA3000 dev)
        {
            var prop = dev.ReadSpecific<HF5Properties>(false);

            // Writes only when some setting differs from the wanted state: all three fixed-value
            // flags off, humidity unit percent and temperature unit degC. A device already set
            // this way gets no write.
            if (prop != null && !(!prop.FixValue1Enable && !prop.FixValue2Enable && !prop.FixValueIfNoProbe &&
                prop.UnitHumi == HF5Properties.eUnit.percent && prop.UnitTemp == HF5Properties.eUnit.degC))
            {
                prop.FixValue1Enable = false;
                prop.FixValue2Enable = false;
                prop.FixValueIfNoProbe = false;
                prop.UnitHumi = HF5Properties.eUnit.percent;
                prop.UnitTemp = HF5Properties.eUnit.degC;

                CLog.Instance.Write("Writing HF5Properties " + dev.Serial, "HF5");
                dev.WriteObject(prop);
            }
        }

        private static HF5WebProperties_Base ConstructWebServicePropertiesTypeFromDevice(HF5MFG mfg)
        {
            // If either DAC is enabled, the analog-out layout (property id 0x1) is chosen;
            // otherwise the digital layout (0x2) is used.
            if (mfg.DAC1Enable || mfg.DAC2Enable)
            {
                return new HF5WebProperties_AnalogOut();
            }

            return new HF5WebProperties_Digital();
        }

        private static HF5WebProperties_Base ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
        {
            // A const field is a public static field, so GetField finds each view's PropertyId.
            // The first class whose value matches is created with its parameterless constructor,
            // and if none matches the method returns null.
            var types = typeof(HF5WebProperties_Base).Assembly
                .GetTypes()
                .Where(t => !t.IsAbstract && typeof(HF5WebProperties_Base).IsAssignableFrom(t) && t.GetField("PropertyId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static) != null)
                .ToList();

            foreach (var type in types)
            {
                var prop = (ushort)type.GetField("PropertyId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).GetValue(null);
                if (prop == propertyId)
                {
                    return Activator.CreateInstance(type) as HF5WebProperties_Base;
                }
            }

            return null;
        }
    }
}
