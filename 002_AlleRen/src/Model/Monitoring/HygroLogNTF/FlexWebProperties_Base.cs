/*
 * Abstract base for the web-side views of a HygroFlex property block, which move data between the
 * device's FlexProperties and the byte layout the web service reads and writes. Subclasses
 * implement the four conversion methods. The base maps between the device's probe kinds and the
 * coarser FlexInputType.
 */
using RoDevicePortable.Driver.HygroLog;
using RoDevicePortable.Driver.HygroLog.HygroFlex;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.HygroLogNTF;

/// <summary>
/// Subclasses that FlexFunctions should find by property id also need a public static ushort field
/// named PropertyId.
/// </summary>
public abstract class FlexWebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
{
#pragma warning disable 1591
    public const FirmwareID FirmwareId = FirmwareID.HygroFlex;
#pragma warning restore 1591

    public string FirmwareVersion { get; set; }

    public abstract void DeserializeReadAnswer(byte[] data);

    public abstract byte[] SerializeWriteParameter();

    public abstract void TakeDeviceProperties(FlexProperties prop);

    public abstract void PutDeviceProperties(FlexProperties prop);

    protected FlexInputType ConvertProbeType(HygroLogMeasurement.ProbeType type)
    {
        // Collapses the device's probe kinds into three input types. Both analog kinds become
        // Analog and Pressure stays Pressure. Every other kind, including any not listed, counts
        // as HygroClip.
        switch (type)
        {
            case HygroLogMeasurement.ProbeType.Analog:
            case HygroLogMeasurement.ProbeType.AnalogNew:
                return FlexInputType.Analog;
            case HygroLogMeasurement.ProbeType.Pressure:
                return FlexInputType.Pressure;
            default:
                return FlexInputType.HygroClip;
        }
    }

    /// <summary>
    /// An input whose type is unchanged keeps the device's own probe type. A changed input gets
    /// Analog back as AnalogNew; any other input becomes HygroClip.
    /// </summary>
    protected HygroLogMeasurement.ProbeType ConvertProbeType(FlexInputType type, HygroLogMeasurement.ProbeType current)
    {
        // Example: a device on Analog that is sent Analog again stays Analog rather than becoming
        // AnalogNew, since both map to the same input type.
        if (ConvertProbeType(current) == type) return current;
        switch (type)
        {
            case FlexInputType.Analog:
                return HygroLogMeasurement.ProbeType.AnalogNew;
            case FlexInputType.Pressure:
                return HygroLogMeasurement.ProbeType.Pressure;
            default:
                return HygroLogMeasurement.ProbeType.HygroClip;
        }
    }
}
