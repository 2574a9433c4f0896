/*
 * Maps the two analog input settings of a HygroFlex device between three forms: the device
 * property object FlexProperties, the public properties of this class, and a binary block.
 * TakeDeviceProperties and PutDeviceProperties copy values between FlexProperties and these
 * properties. DeserializeReadAnswer fills the properties from a read answer, and
 * SerializeWriteParameter builds the write block from them. Both binary methods share the same
 * field order, so any change to one order has to be made in the other.
 */
using System;
using System.Linq;
using System.Text;
using wDevicePortable;
using RoDevicePortable.Driver.HygroLog.HygroFlex;
using wDevicePortable.Driver.Enums;
using RoDevicePortable.PortDriver;
using System.IO;
using AlleRen.Attributes;

namespace AlleRen.Model.Monitoring.HygroLogNTF;

/// <summary>
/// Registers the class for HygroFlex with identifier 2, the same value as PropertyId and as the
/// instance id written in SerializeWriteParameter, so these three values should be changed
/// together.
/// </summary>
[ConverterDeviceIdentify(FirmwareID.HygroFlex, 2)]
public class FlexWebProperties_HTS2 : FlexWebProperties_Base
{
    public const ushort PropertyId = 2;

    /// <summary>
    /// The Range pair of input 1 holds the probe voltage limits and the Scale pair holds its
    /// measuring range, as TakeDeviceProperties maps them.
    /// </summary>
    public FlexInputType Input1Type { get; set; }
    public short Input1RangeLow { get; set; }
    public short Input1RangeHigh { get; set; }
    public short Input1ScaleLow { get; set; }
    public short Input1ScaleHigh { get; set; }

    /// <summary>
    /// Input 2 is laid out like input 1 and comes from the second probe entry.
    /// </summary>
    public FlexInputType Input2Type { get; set; }
    public short Input2RangeLow { get; set; }
    public short Input2RangeHigh { get; set; }
    public short Input2ScaleLow { get; set; }
    public short Input2ScaleHigh { get; set; }

    public override void DeserializeReadAnswer(byte[] data)
    {
        using var stream = new MemoryStream(data);

        // Both header ids are read only to move the stream past them, and their values are not
        // compared with anything.
        var FlexId = stream.ReadUShort();
        var InstanceId = stream.ReadUShort();

        // Each input block is one type byte followed by four shorts in the order range low, range
        // high, scale low, scale high, and SerializeWriteParameter writes them the same way.
        Input1Type = (FlexInputType)stream.ReadBYTE();
        Input1RangeLow = stream.ReadShort();
        Input1RangeHigh = stream.ReadShort();
        Input1ScaleLow = stream.ReadShort();
        Input1ScaleHigh = stream.ReadShort();

        Input2Type = (FlexInputType)stream.ReadBYTE();
        Input2RangeLow = stream.ReadShort();
        Input2RangeHigh = stream.ReadShort();
        Input2ScaleLow = stream.ReadShort();
        Input2ScaleHigh = stream.ReadShort();
    }

    public override byte[] SerializeWriteParameter()
    {
        using var stream = new MemoryStream();

        // FlexId muss immer 1008 sein
        stream.Write((ushort)FirmwareID.HygroFlex);
        // InstanceId ist immer 2
        stream.Write((ushort)2);

        // The input blocks are written in exactly the order DeserializeReadAnswer reads them.
        stream.Write((byte)Input1Type);
        stream.Write(Input1RangeLow);
        stream.Write(Input1RangeHigh);
        stream.Write(Input1ScaleLow);
        stream.Write(Input1ScaleHigh);

        stream.Write((byte)Input2Type);
        stream.Write(Input2RangeLow);
        stream.Write(Input2RangeHigh);
        stream.Write(Input2ScaleLow);
        stream.Write(Input2ScaleHigh);

        // The firmware text always takes eight characters, so longer text is cut after eight and
        // shorter text is padded with spaces; for example "1.2" becomes "1.2" plus five spaces.
        // FirmwareVersion must not be null here because its Length is read.
        var txtFirmwareVersion = FirmwareVersion[..Math.Min(8, FirmwareVersion.Length)].PadRight(8);
        var bytesFirmwareVersion = AsciiProtocoll.ENC.GetBytes(txtFirmwareVersion);
        stream.Write(bytesFirmwareVersion, 0, bytesFirmwareVersion.Length);

        return stream.ToArray();
    }

    public override void TakeDeviceProperties(FlexProperties prop)
    {
        // Firmware Version
        FirmwareVersion = prop.FirmwareRelease;

        // lesen Source Properties
        Input1Type = ConvertProbeType(prop.ProbeSettings[0].Type);
        // ProbeSettings needs at least two entries, with entry 0 feeding input 1; voltages go into
        // the Range properties and ranges into the Scale properties.
        Input1RangeLow = prop.ProbeSettings[0].LowVoltage;
        Input1RangeHigh = prop.ProbeSettings[0].HighVoltage;
        Input1ScaleLow = prop.ProbeSettings[0].LowRange;
        Input1ScaleHigh = prop.ProbeSettings[0].HighRange;

        Input2Type = ConvertProbeType(prop.ProbeSettings[1].Type);
        Input2RangeLow = prop.ProbeSettings[1].LowVoltage;
        Input2RangeHigh = prop.ProbeSettings[1].HighVoltage;
        Input2ScaleLow = prop.ProbeSettings[1].LowRange;
        Input2ScaleHigh = prop.ProbeSettings[1].HighRange;
    }

    /// <summary>
    /// Reverses TakeDeviceProperties for the two inputs, but FirmwareVersion is not written back
    /// into prop.
    /// </summary>
    public override void PutDeviceProperties(FlexProperties prop)
    {
        // write Source Properties
        prop.ProbeSettings[0].Type = ConvertProbeType(Input1Type, prop.ProbeSettings[0].Type);
        // The type conversion also receives the probe's current type, and the four limits go back
        // with the same voltage/range mapping that TakeDeviceProperties uses.
        prop.ProbeSettings[0].LowVoltage = Input1RangeLow;
        prop.ProbeSettings[0].HighVoltage = Input1RangeHigh;
        prop.ProbeSettings[0].LowRange = Input1ScaleLow;
        prop.ProbeSettings[0].HighRange = Input1ScaleHigh;

        prop.ProbeSettings[1].Type = ConvertProbeType(Input2Type, prop.ProbeSettings[1].Type);
        prop.ProbeSettings[1].LowVoltage = Input2RangeLow;
        prop.ProbeSettings[1].HighVoltage = Input2RangeHigh;
        prop.ProbeSettings[1].LowRange = Input2ScaleLow;
        prop.ProbeSettings[1].HighRange = Input2ScaleHigh;
    }
}
