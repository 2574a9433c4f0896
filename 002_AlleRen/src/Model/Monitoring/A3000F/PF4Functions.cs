/*
 * Links a PF4 device on the A3000 driver with the PF4 web-property payloads. ReadProperties reads
 * three device objects, chooses the payload class from the manufacturing data and serializes it.
 * WriteProperties requires the incoming property id to resolve to that same class, then applies
 * the payload, writes it to the device, waits for communication and returns a fresh read.
 * CheckProperties forces fifteen relay, fixed-value and unit settings to fixed values, and
 * SwitchRelais sends a test command.
 */
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.PF4;
using wDevicePortable.Driver.Enums;
using AlleRen.Attributes;
using AlleRen.Tools;

namespace AlleRen.Model.Monitoring.A3000F
{
    public static class PF4Functions
    {
        /// <summary>
        /// Compared with the numeric value of the FirmwareID given to WriteProperties; any other id
        /// yields an error result.
        /// </summary>
        private const ushort PF4FirmwareId = 1004;

        /// <summary>
        /// Reads the device properties.
        /// </summary>
        /// <param name="dev">The device.</param>
        /// <returns>PropertiesID and PropertiesValue</returns>
        public static PropertyCommandResult ReadProperties(MeasureDeviceA3000 dev)
        {
            var prop = dev.ReadSpecific<PF4Properties>(true);
            var mfg = dev.ReadSpecific<PF4MFG>(true);
            var meas = dev.ReadSpecific<DeviceMeasurement>();

            // If any of the three reads returns null, the result is an error with no payload.
            if (prop is not null && mfg is not null && meas is not null)
            {
                // The class depends only on mfg.HC2Enable; the other objects are copied into it
                // afterwards.
                var propertyValues = ConstructWebServicePropertiesTypeFromDevice(mfg);
                propertyValues.TakeDeviceProperties(prop, mfg, meas);
                return PropertyCommandResult.Success(propertyValues.SerializeWriteParameter());
            }
            
            return PropertyCommandResult.Error();
        }

        public static PropertyCommandResult WriteProperties(MeasureDeviceA3000 dev, FirmwareID fwId, ushort prpId, byte[] data)
        {
            if ((ushort)fwId == PF4FirmwareId)
            {
                var prop = dev.ReadSpecific<PF4Properties>(true);
                var mfg = dev.ReadSpecific<PF4MFG>(true);
                var meas = dev.ReadSpecific<DeviceMeasurement>();

                if (prop is not null && mfg is not null && meas is not null)
                {
                    var actualPropertyValues = ConstructWebServicePropertiesTypeFromDevice(mfg);
                    // Resolved by reflection from the incoming id; an unknown id gives null and
                    // then an error result.
                    var webPropertieValues = ConstructWebServicePropertiesTypeFromPropertyId(prpId);

                    // Refuses the write unless the requested class is exactly the one the
                    // manufacturing data selects, so a payload for the other variant never reaches
                    // PutDeviceProperties.
                    if (webPropertieValues is not null && object.Equals(actualPropertyValues.GetType(), webPropertieValues.GetType()))
                    {
                        webPropertieValues.DeserializeReadAnswer(data);
                        webPropertieValues.PutDeviceProperties(prop);

                        // A failed write, or no communication within 15 seconds, falls through to
                        // the error result. In the timeout case prop has already been handed to
                        // WriteObject.
                        if (dev.WriteObject(prop))
                        {
                            if (dev.WaitForCommunicationOrTimeout(TimeSpan.FromSeconds(15)))
                            {
                                // Re-reads the device so the reply shows what it now reports
                                // rather than the data that was sent.
                                return ReadProperties(dev);
                            }
                        }
                    }
                }
            }

            return PropertyCommandResult.Error();
        }

        public static bool SwitchRelais(MeasureDeviceA3000 dev, int value)
        {
            // Test number 21, with the value followed by a semicolon as the parameter; a value of
            // 1 gives "1;". The method returns WriteObject's result.
            var test = new PF4Test
            {
                Number = 21,
                Parameter = $"{value};"
            };

            var result = dev.WriteObject(test);
            return result;
        }

        public static void CheckProperties(MeasureDeviceA3000 dev)
        {
            var prop = dev.ReadSpecific<PF4Properties>();
            if (prop is not null)
            {
                // Each factor is 1 when a setting already has its expected value and 0 otherwise,
                // so the product drops to 0 as soon as any one differs. For example,
                // RelaisOnHumiAlarm being true alone makes it 0 and triggers the rewrite.
                if (1 * (!prop.RelaisOnPressAlarm ? 1 : 0)
                * (!prop.RelaisOnPT100Alarm ? 1 : 0)
                * (!prop.RelaisOnHumiAlarm ? 1 : 0)
                * (!prop.RelaisOnTempAlarm ? 1 : 0)
                * (!prop.RelaisOnCalcAlarm ? 1 : 0)
                * (!prop.RelaisOnADCAlarm ? 1 : 0)

                * (!prop.FixValue1Enable ? 1 : 0)
                * (!prop.FixValue2Enable ? 1 : 0)
                * (!prop.FixValueADCEnable ? 1 : 0)
                * (!prop.FixValuePEnable ? 1 : 0)
                * (!prop.FixValueTEnable ? 1 : 0)
                * (!prop.FixValueIfNoProbe ? 1 : 0)

                * (prop.UnitHumi == PF4Properties.eUnit.GD_N0 ? 1 : 0)
                * (prop.UnitTemp == PF4Properties.eUnit.GD_N2 ? 1 : 0)
                * (prop.DPressureUnit == PF4Properties.ePressureUnit.PU_MBAR ? 1 : 0)
                   == 0)
                {
                    // All fifteen settings are reset together, not only those that differed, and
                    // the object is written once, with a log line naming the device serial.
                    prop.RelaisOnPressAlarm = false;
                    prop.RelaisOnPT100Alarm = false;
                    prop.RelaisOnHumiAlarm = false;
                    prop.RelaisOnTempAlarm = false;
                    prop.RelaisOnCalcAlarm = false;
                    prop.RelaisOnADCAlarm = false;
                    prop.FixValue1Enable = false;
                    prop.FixValue2Enable = false;
                    prop.FixValueADCEnable = false;
                    prop.FixValuePEnable = false;
                    prop.FixValueTEnable = false;
                    prop.FixValueIfNoProbe = false;
                    prop.UnitHumi = PF4Properties.eUnit.GD_N0;
                    prop.UnitTemp = PF4Properties.eUnit.GD_N2;
                    prop.DPressureUnit = PF4Properties.ePressureUnit.PU_MBAR;
                    CLog.Instance.Write($"Writing PF4Properties {dev.Serial}", "PF4");
                    dev.WriteObject(prop);
                }
            }
        }

        private static PF4WebProperties_Base ConstructWebServicePropertiesTypeFromDevice(PF4MFG mfg)
        {
            if (mfg.HC2Enable)
            {
                return new PF4WebProperties_WithHC2();
            }

            return new PF4WebProperties_PT100_DiffPressOnly();
        }

        private static PF4WebProperties_Base? ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
        {
            // Collects each concrete subclass of PF4WebProperties_Base in the same assembly that
            // has a public static PropertyId field. A const field counts, because it is exposed as
            // a static field.
            var pf4webTypes = typeof(PF4WebProperties_Base).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(PF4WebProperties_Base).IsAssignableFrom(t) &&
                 t.GetField("PropertyId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) != null).ToList();
            foreach (var type in pf4webTypes)
            {
                // The unboxing cast requires the field to be a ushort. The first matching type
                // wins, so a duplicate id resolves to whichever type GetTypes lists first.
                if ((ushort)type.GetField("PropertyId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)!.GetValue(null)! == propertyId)
                {
                    // Requires a public parameterless constructor; the as-cast succeeds because
                    // the type was already filtered as assignable.
                    return Activator.CreateInstance(type) as PF4WebProperties_Base;
                }
            }

            return null;
        }
    }
}
