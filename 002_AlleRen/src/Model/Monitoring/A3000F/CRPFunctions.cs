/*
 * Reads and writes CRP device properties in a byte form and sends a few direct CRP commands.
 * ReadProperties gathers the properties, manufacturing and measurement records and serializes them
 * through a CRPWebProperties object. WriteProperties decodes incoming bytes into the class chosen
 * by property ID and copies them into freshly read device properties. It then writes them and
 * answers with a new ReadProperties result. CheckProperties resets relay sources, units and
 * fixed-value switches to neutral values when any of them is set.
 */
using System;
using System.Linq;
using System.Reflection;
using AlleRen.Tools;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.CRP;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.A3000F
{
  public static class CRPFunctions
  {
    public static PropertyCommandResult ReadProperties(MeasureDeviceA3000 dev)
    {
      var crpProperties = dev.ReadSpecific<CRPProperties>(true);
      var crpMfg = dev.ReadSpecific<CRPMFG>(true);

      var deviceMeasurement = dev.ReadSpecific<DeviceMeasurement>(false);

      // Each of the three reads must return an object; any null gives an error result.
      if (crpProperties != null && crpMfg != null && deviceMeasurement != null)
      {
        var ret = ConstructWebServicePropertiesTypeFromDevice();
        ret.TakeDeviceProperties(crpProperties, crpMfg, deviceMeasurement);
        return PropertyCommandResult.Success(ret.SerializeWriteParameter());
      }

      return PropertyCommandResult.Error();
    }

    public static PropertyCommandResult WriteProperties(MeasureDeviceA3000 dev, FirmwareID fwId, UInt16 prpId, byte[] data)
    {
      // Data for any other firmware ID falls through to an error without touching the device.
      if (fwId == CRPWebProperties_Base.FirmwareId)
      {
        var crpProperties = dev.ReadSpecific<CRPProperties>(true);
        var crpMfg = dev.ReadSpecific<CRPMFG>(true);

        var deviceMeasurement = dev.ReadSpecific<DeviceMeasurement>(false);

        if (crpProperties != null && crpMfg != null && deviceMeasurement != null)
        {
          var t1 = ConstructWebServicePropertiesTypeFromDevice();
          var t2 = ConstructWebServicePropertiesTypeFromPropertyId(prpId);

          // The ID-selected class must be exactly the device's type, CRPWebProperties; a subclass
          // or a class registered under another ID is rejected.
          if (t2 != null && t1.GetType().Equals(t2.GetType()))
          {
            t2.DeserializeReadAnswer(data);
            t2.PutDeviceProperties(crpProperties);
            // Waits up to 15 s for device communication after the write. If the write or the wait
            // fails, no re-read happens and an error is returned.
            if (dev.WriteObject(crpProperties) && dev.WaitForCommunicationOrTimeout(TimeSpan.FromSeconds(15)))
              return ReadProperties(dev);
          }
        }
      }
      return PropertyCommandResult.Error();
    }

    public static bool SwitchRelais(MeasureDeviceA3000 dev, int probeIndex, int value)
    {
      // Probe indexes are shifted down by 6, e.g. probe 7 with value 1 sends "1;1".
      var cmd = new CRPTest()
      {
        Number = 21,
        Parameter = $"{probeIndex - 6};{value}"
      };
      return dev.WriteObject(cmd);
    }

    public static void CheckProperties(MeasureDeviceA3000 dev)
    {
      var crpProperties = dev.ReadSpecific<CRPProperties>(false);

      if (crpProperties != null)
      {
        // Writes only when at least one of the 18 settings differs from its neutral value, so
        // calling this on a device that is already neutral sends nothing.
        if (!(crpProperties.Relais1AlarmSource == CRPProperties.eRelaisSource.Undefined
          && crpProperties.Relais2AlarmSource == CRPProperties.eRelaisSource.Undefined
          && crpProperties.Relais3AlarmSource == CRPProperties.eRelaisSource.Undefined
          && crpProperties.Relais4AlarmSource == CRPProperties.eRelaisSource.Undefined
          && crpProperties.Relais5AlarmSource == CRPProperties.eRelaisSource.Undefined
          && crpProperties.Relais6AlarmSource == CRPProperties.eRelaisSource.Undefined
          && crpProperties.UnitHumi == CRPProperties.eHumiUnit.None
          && crpProperties.UnitTemp == CRPProperties.eTempUnit.None
          && crpProperties.UnitDiffPressure == CRPProperties.eDiffPressUnit.None
          && crpProperties.UnitAmbiPressure == CRPProperties.eAmbiPressUnit.None
          && !crpProperties.FixValueHumiEnable
          && !crpProperties.FixValueDPEnable
          && !crpProperties.FixValueTempEnable
          && !crpProperties.FixValueCalcEnable
          && !crpProperties.FixValueAnalogIn1Enable
          && !crpProperties.FixValueAnalogIn2Enable
          && !crpProperties.FixValueDigitalIn1Enable
          && !crpProperties.FixValueDigitalIn2Enable))
        {
          crpProperties.Relais1AlarmSource = CRPProperties.eRelaisSource.Undefined;
          crpProperties.Relais2AlarmSource = CRPProperties.eRelaisSource.Undefined;
          crpProperties.Relais3AlarmSource = CRPProperties.eRelaisSource.Undefined;
          crpProperties.Relais4AlarmSource = CRPProperties.eRelaisSource.Undefined;
          crpProperties.Relais5AlarmSource = CRPProperties.eRelaisSource.Undefined;
          crpProperties.Relais6AlarmSource = CRPProperties.eRelaisSource.Undefined;
          crpProperties.UnitHumi = CRPProperties.eHumiUnit.None;
          crpProperties.UnitTemp = CRPProperties.eTempUnit.None;
          crpProperties.UnitDiffPressure = CRPProperties.eDiffPressUnit.None;
          crpProperties.UnitAmbiPressure = CRPProperties.eAmbiPressUnit.None;
          crpProperties.FixValueHumiEnable = false;
          crpProperties.FixValueDPEnable = false;
          crpProperties.FixValueTempEnable = false;
          crpProperties.FixValueCalcEnable = false;
          crpProperties.FixValueAnalogIn1Enable = false;
          crpProperties.FixValueAnalogIn2Enable = false;
          crpProperties.FixValueDigitalIn1Enable = false;
          crpProperties.FixValueDigitalIn2Enable = false;

          CLog.Instance.Write("Writing CRPProperties " + dev.Serial, "CRP");
          dev.WriteObject(crpProperties);
        }
      }
    }

    private static CRPWebProperties_Base ConstructWebServicePropertiesTypeFromDevice()
    {
      // must be overwritten by particular driver
      return new CRPWebProperties();
    }

    /// <summary>
    /// Scans the assembly of CRPWebProperties_Base for concrete subclasses that have a public
    /// static PropertyId field. It returns a new instance of one whose value equals propertyId, or
    /// null if none matches. The field value is unboxed as ushort, so a PropertyId of another type
    /// throws InvalidCastException.
    /// </summary>
    private static CRPWebProperties_Base ConstructWebServicePropertiesTypeFromPropertyId(UInt16 propertyId)
    {
      foreach (var c in typeof(CRPWebProperties_Base).Assembly.GetTypes().Where(
                 t => !t.IsAbstract &&
                      typeof(CRPWebProperties_Base).IsAssignableFrom(t) &&
                      t.GetField("PropertyId", BindingFlags.Static | BindingFlags.Public) != null).ToList())
      {
        if ((ushort)c.GetField("PropertyId", BindingFlags.Static | BindingFlags.Public).GetValue(null) == propertyId)
        {
          return Activator.CreateInstance(c) as CRPWebProperties_Base;
        }
      }

      return null;
    }
  }
}
