/*
 * Reads a HygroClip probe's properties, manufacturing data and current measurement from an A3000
 * device. It packs them into an analog-output or digital web-property object, picked from the
 * manufacturing flags, and returns that object's serialized bytes. Writing runs the other way: the
 * incoming bytes are deserialized into the class whose static PropertyId matches, the properties
 * are written to the device, and the device is read again. A separate check turns both fix values
 * off and sets Celsius, and writes back only when one of these differed.
 */
using AlleRen.Tools;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.HygroClip;
using System.Reflection;

namespace AlleRen.Model.Monitoring.A3000F
{
    public static class HygroClipFunctions
    {
        public static PropertyCommandResult ReadProperties(MeasureDeviceA3000 dev)
        {
            // The first two reads pass true for the flag that the measurement read names
            // forceRead, where the measurement passes false.
            HygroClipProperties? props = dev.ReadSpecific<HygroClipProperties>(true);
            HygroClipMFG? mfg = dev.ReadSpecific<HygroClipMFG>(true);
            DeviceMeasurement? measurement = dev.ReadSpecific<DeviceMeasurement>(forceRead: false);

            // If any of the three reads returns null, the result is Error, which carries an empty
            // data array.
            if (props != null && mfg != null && measurement != null)
            {
                HygroClipWebProperties_Base props_specific = ConstructWebServicePropertiesTypeFromDevice(mfg);
                props_specific.TakeDeviceProperties(props, mfg, measurement);

                return PropertyCommandResult.Success(props_specific.SerializeWriteParameter());
            }

            return PropertyCommandResult.Error();
        }

        public static PropertyCommandResult WriteProperties(MeasureDeviceA3000 dev, wDevicePortable.Driver.Enums.FirmwareID fwId, ushort prpId, byte[] data)
        {
            if (fwId == wDevicePortable.Driver.Enums.FirmwareID.AHH)
            {
                HygroClipProperties? props = dev.ReadSpecific<HygroClipProperties>(true);
                HygroClipMFG? mfg = dev.ReadSpecific<HygroClipMFG>(true);
                DeviceMeasurement? measurement = dev.ReadSpecific<DeviceMeasurement>(forceRead: false);

                if (props != null && mfg != null && measurement != null)
                {
                    HygroClipWebProperties_Base typeOfDevice = ConstructWebServicePropertiesTypeFromDevice(mfg);
                    HygroClipWebProperties_Base? props_specific = ConstructWebServicePropertiesTypeFromPropertyId(prpId);

                    // The write goes ahead only when the class chosen by prpId is the same class
                    // the device's manufacturing flags select. For example, a device with
                    // AnalogOut1 set gives the analog-output class, so a prpId that maps to the
                    // digital class is refused.
                    if (props_specific != null && typeOfDevice.GetType().Equals(props_specific.GetType()))
                    {
                        props_specific.DeserializeReadAnswer(data);
                        props_specific.PutDeviceProperties(props);

                        // The write must succeed and communication must finish within 15 seconds.
                        // The method then returns a fresh read, so the caller gets the device's
                        // actual state and not the bytes it sent.
                        if (dev.WriteObject(props) && dev.WaitForCommunicationOrTimeout(TimeSpan.FromSeconds(15)))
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
            HygroClipProperties? props = dev.ReadSpecific<HygroClipProperties>(forceRead: false);

            if (props != null)
            {
                bool allCorrect = true;

                // Each check is combined with &=, so any enabled fix value or any non-Celsius unit
                // leaves allCorrect false.
                allCorrect &= !props.FixValue1Enable;
                allCorrect &= !props.FixValue2Enable;
                allCorrect &= props.UnitTemp == HygroClipProperties.eTempUnit.Celsius;

                if (!allCorrect)
                {
                    // All the found options were wrong configured, so set everything to proper measurement setting
                    props.FixValue1Enable = false;
                    props.FixValue2Enable = false;
                    props.UnitTemp = HygroClipProperties.eTempUnit.Celsius;

                    CLog.Instance.Write($"Writing HygroClipProperties {dev.Serial}", "HygroClip");
                    // The result of the write is not checked, and nothing is written when all
                    // three settings were already correct.
                    dev.WriteObject(props);
                }
            }
        }

        private static HygroClipWebProperties_Base ConstructWebServicePropertiesTypeFromDevice(HygroClipMFG mfg)
        {
            // Either analog output flag is enough to pick the analog-output class.
            if (mfg.AnalogOut1 || mfg.AnalogOut2)
            {
                // Analog equipment programmed
                return new HygroClipWebProperties_AnalogOut();
            }

            // Digital Interface
            return new HygroClipWebProperties_Digital();
        }

        private static HygroClipWebProperties_Base? ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
        {
            // Scans the assembly that holds the base class for concrete subclasses that declare a
            // public static field named PropertyId. nameof only supplies the field's name.
            List<Type> allClasses = typeof(HygroClipWebProperties_Base).Assembly.GetTypes()
                .Where(t => t.IsAbstract == false &&
                            typeof(HygroClipWebProperties_Base).IsAssignableFrom(t) &&
                            t.GetField(nameof(HygroClipWebProperties_Digital.PropertyId), BindingFlags.Public | BindingFlags.Static) != null)
                .ToList();

            foreach (Type tyClass in allClasses)
            {
                // The unboxing cast needs the field to hold a ushort, otherwise it throws.
                ushort iPropertyIdOfClass = (ushort)tyClass.GetField(nameof(HygroClipWebProperties_Digital.PropertyId), BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;

                // The first class in GetTypes order whose PropertyId matches is created. If none
                // matches, the method returns null.
                if (propertyId == iPropertyIdOfClass)
                {
                    return Activator.CreateInstance(tyClass) as HygroClipWebProperties_Base;
                }
            }

            return null;
        }

    }
}
