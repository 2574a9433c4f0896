/*
 * Bridges a HygroFlex device's property block and the web service's byte format. Both directions
 * first read the current FlexProperties from the device. The device's SysDACBits then picks which
 * web layout, HTS2 or HTS3, describes it. A write is applied onto that freshly read block and
 * written back. It is answered by a new read, so the caller gets the state the device holds after
 * the write.
 */
using AlleRen.Model.Monitoring.A3000F;
using RoDevicePortable.Driver.HygroLog;
using RoDevicePortable.Driver.HygroLog.HygroFlex;
using System.Reflection;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.HygroLogNTF;

public static class FlexFunctions
{
    /// <summary>
    /// Returns Error when the device read yields null. Otherwise the web object is filled from the
    /// device block and serialized.
    /// </summary>
    public static PropertyCommandResult ReadProperties(MeasureDeviceHLNT dev)
    {
        var props = dev.ReadSpecific<FlexProperties>(true);

        if (props != null)
        {
            var webApiProps = ConstructWebServicePropertiesTypeFromDevice(props);
            webApiProps.TakeDeviceProperties(props);
            return PropertyCommandResult.Success(webApiProps.SerializeWriteParameter());
        }

        return PropertyCommandResult.Error();
    }

    public static PropertyCommandResult WriteProperties(MeasureDeviceHLNT dev, FirmwareID fwId, ushort prpId, byte[] data)
    {
        const FirmwareID allowedFwId = FirmwareID.HygroFlex;

        if (fwId == allowedFwId)
        {
            var props = dev.ReadSpecific<FlexProperties>(true);

            if (props != null)
            {
                var props1 = ConstructWebServicePropertiesTypeFromDevice(props);
                var props2 = ConstructWebServicePropertiesTypeFromPropertyId(prpId);

                // The type built from the id must equal the device's own layout, so data shaped
                // for HTS2 is never put onto an HTS3 device or the reverse. An unknown id gives
                // null and ends in Error.
                if (props2 != null && props1.GetType() == props2.GetType())
                {
                    props2.DeserializeReadAnswer(data);
                    // Putting onto the block just read keeps every field the web type does not
                    // carry at the device's current value.
                    props2.PutDeviceProperties(props);

                    if (dev.WriteObject(props))
                    {
                        return ReadProperties(dev);
                    }
                }
            }
        }

        return PropertyCommandResult.Error();
    }

    private static FlexWebProperties_Base ConstructWebServicePropertiesTypeFromDevice(FlexProperties props)
    {
        // SysDACBits of zero selects HTS2; any other value selects HTS3.
        var webProps = props.SysDACBits == 0 ? new FlexWebProperties_HTS2() : (FlexWebProperties_Base)new FlexWebProperties_HTS3();
        return webProps;
    }

    /// <summary>
    /// Scans the base type's assembly for concrete subclasses with a public static PropertyId
    /// field. It creates the first one whose id matches through its parameterless constructor, and
    /// returns null when none matches.
    /// </summary>
    private static FlexWebProperties_Base ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
    {
        var webServiceType = typeof(FlexWebProperties_Base);
        var assembly = webServiceType.Assembly;
        foreach (var type in assembly.GetTypes().Where(t =>
                     !t.IsAbstract && typeof(FlexWebProperties_Base).IsAssignableFrom(t) && t.GetField("PropertyId", BindingFlags.Public | BindingFlags.Static) != null)
                     .ToList())
        {
            // The boxed field value is unboxed straight to ushort, so each PropertyId must be
            // declared as ushort.
            if ((ushort)type.GetField("PropertyId", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) == propertyId)
            {
                return (FlexWebProperties_Base)Activator.CreateInstance(type);
            }
        }

        return null;
    }
}
