/*
 * Maps the settings of a HygroFlex device with two analog inputs, three outputs and an output
 * stage between the device property object FlexProperties, the public properties of this class,
 * and a binary block. TakeDeviceProperties and PutDeviceProperties copy values between
 * FlexProperties and these properties. DeserializeReadAnswer fills the properties from a read
 * answer, and SerializeWriteParameter builds a write block from them. The binary layout is the
 * two-input layout followed by three output blocks and an output stage byte, and reading and
 * writing must keep the same field order.
 */
using System;
using System.Linq;
using System.Text;
using wDevicePortable;
using wDevicePortable.Driver.Enums;
using RoDevicePortable.Driver.HygroLog.HygroFlex;
using RoDevicePortable.PortDriver;
using System.IO;
using static RoDevicePortable.Driver.HygroLog.HygroFlex.FlexProperties;
using AlleRen.Attributes;

namespace AlleRen.Model.Monitoring.HygroLogNTF;

/// <summary>
/// Identifier 1 matches PropertyId and the instance id written in SerializeWriteParameter, so these
/// three values should be changed together.
/// </summary>
[ConverterDeviceIdentify(FirmwareID.HygroFlex, 1)]
public class FlexWebProperties_HTS3 : FlexWebProperties_Base
{
    public const ushort PropertyId = 1;

    /// <summary>
    /// The Range pairs hold the probe voltage limits and the Scale pairs hold the measuring range,
    /// following the mapping in TakeDeviceProperties.
    /// </summary>
    public FlexInputType Input1Type { get; set; }
    public short Input1RangeLow { get; set; }
    public short Input1RangeHigh { get; set; }
    public short Input1ScaleLow { get; set; }
    public short Input1ScaleHigh { get; set; }

    public FlexInputType Input2Type { get; set; }
    public short Input2RangeLow { get; set; }
    public short Input2RangeHigh { get; set; }
    public short Input2ScaleLow { get; set; }
    public short Input2ScaleHigh { get; set; }

    /// <summary>
    /// Each output has a data channel source and a low/high scaling pair, copied one to one from
    /// the Out1 to Out3 fields of FlexProperties.
    /// </summary>
    public eDataChannel Out1Source { get; set; }
    public short Out1Low { get; set; }
    public short Out1High { get; set; }
    public eDataChannel Out2Source { get; set; }
    public short Out2Low { get; set; }
    public short Out2High { get; set; }
    public eDataChannel Out3Source { get; set; }
    public short Out3Low { get; set; }
    public short Out3High { get; set; }

    /// <summary>
    /// Mirrors FlexProperties.Endstufe in both copy directions.
    /// </summary>
    public eOutputType OutputStage { get; set; }

    public override void DeserializeReadAnswer(byte[] data)
    {
        using var stream = new MemoryStream(data);
        // Both header ids are read only to skip past them, and their values are not checked.
        var FlexId = stream.ReadUShort();
        var InstanceId = stream.ReadUShort();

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

        // After the two input blocks come three output blocks, each made of one source byte and
        // two shorts (low, high).
        Out1Source = (eDataChannel)stream.ReadBYTE();
        Out1Low = stream.ReadShort();
        Out1High = stream.ReadShort();

        Out2Source = (eDataChannel)stream.ReadBYTE();
        Out2Low = stream.ReadShort();
        Out2High = stream.ReadShort();

        Out3Source = (eDataChannel)stream.ReadBYTE();
        Out3Low = stream.ReadShort();
        Out3High = stream.ReadShort();

        // The output stage byte is the last field read, so the firmware text appended by
        // SerializeWriteParameter is not read back here.
        OutputStage = (eOutputType)stream.ReadBYTE();
    }

    public override byte[] SerializeWriteParameter()
    {
        using var stream = new MemoryStream();

        // FlexId muss immer 1008 sein
        stream.Write((ushort)FirmwareID.HygroFlex);
        // InstanceId ist immer 1
        stream.Write((ushort)1);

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

        // The output blocks and then the stage byte are written in the same order that
        // DeserializeReadAnswer reads them.
        stream.Write((byte)Out1Source);
        stream.Write(Out1Low);
        stream.Write(Out1High);
        stream.Write((byte)Out2Source);
        stream.Write(Out2Low);
        stream.Write(Out2High);
        stream.Write((byte)Out3Source);
        stream.Write(Out3Low);
        stream.Write(Out3High);

        stream.Write((byte)OutputStage);

        // The firmware text is fixed at eight characters, so "V1.23.456b" is cut to "V1.23.45" and
        // "1.2" gets five trailing spaces. FirmwareVersion must be non-null because its Length is
        // read.
        var txtFirmwareVersion = FirmwareVersion[..Math.Min(8, FirmwareVersion.Length)].PadRight(8);
        var bytesFirmwareVersion = AsciiProtocoll.ENC.GetBytes(txtFirmwareVersion);
        stream.Write(bytesFirmwareVersion, 0, bytesFirmwareVersion.Length);

        return stream.ToArray();
    }

    /// <summary>
    /// Copies every setting out of prop, including the firmware release, and ProbeSettings needs at
    /// least two entries.
    /// </summary>
    public override void TakeDeviceProperties(FlexProperties prop)
    {
        // lesen Source Properties
        Input1Type = ConvertProbeType(prop.ProbeSettings[0].Type);
        Input1RangeLow = prop.ProbeSettings[0].LowVoltage;
        Input1RangeHigh = prop.ProbeSettings[0].HighVoltage;
        Input1ScaleLow = prop.ProbeSettings[0].LowRange;
        Input1ScaleHigh = prop.ProbeSettings[0].HighRange;

        Input2Type = ConvertProbeType(prop.ProbeSettings[1].Type);
        Input2RangeLow = prop.ProbeSettings[1].LowVoltage;
        Input2RangeHigh = prop.ProbeSettings[1].HighVoltage;
        Input2ScaleLow = prop.ProbeSettings[1].LowRange;
        Input2ScaleHigh = prop.ProbeSettings[1].HighRange;

        // Output sources and scaling limits are taken over as they are, and only the probe types
        // go through a conversion.
        Out1Source = prop.Out1DataChannel;
        Out1Low = prop.Out1ScaleLow;
        Out1High = prop.Out1ScaleHigh;
        Out2Source = prop.Out2DataChannel;
        Out2Low = prop.Out2ScaleLow;
        Out2High = prop.Out2ScaleHigh;
        Out3Source = prop.Out3DataChannel;
        Out3Low = prop.Out3ScaleLow;
        Out3High = prop.Out3ScaleHigh;

        OutputStage = prop.Endstufe;

        // Firmware Version
        FirmwareVersion = prop.FirmwareRelease;
    }

    /// <summary>
    /// Writes the inputs, outputs and output stage back into prop, while leaving prop's firmware
    /// release untouched.
    /// </summary>
    public override void PutDeviceProperties(FlexProperties prop)
    {
        // write Source Properties
        prop.ProbeSettings[0].Type = ConvertProbeType(Input1Type, prop.ProbeSettings[0].Type);
        // The probe type conversion gets the probe's current type as its second argument, and the
        // limits return with the voltage/range mapping used in TakeDeviceProperties.
        prop.ProbeSettings[0].LowVoltage = Input1RangeLow;
        prop.ProbeSettings[0].HighVoltage = Input1RangeHigh;
        prop.ProbeSettings[0].LowRange = Input1ScaleLow;
        prop.ProbeSettings[0].HighRange = Input1ScaleHigh;

        prop.ProbeSettings[1].Type = ConvertProbeType(Input2Type, prop.ProbeSettings[1].Type);
        prop.ProbeSettings[1].LowVoltage = Input2RangeLow;
        prop.ProbeSettings[1].HighVoltage = Input2RangeHigh;
        prop.ProbeSettings[1].LowRange = Input2ScaleLow;
        prop.ProbeSettings[1].HighRange = Input2ScaleHigh;

        // write Output Properties
        prop.Out1DataChannel = Out1Source;
        // Output source and scaling values are copied back unchanged, mirroring
        // TakeDeviceProperties.
        prop.Out1ScaleLow = Out1Low;
        prop.Out1ScaleHigh = Out1High;
        prop.Out2DataChannel = Out2Source;
        prop.Out2ScaleLow = Out2Low;
        prop.Out2ScaleHigh = Out2High;
        prop.Out3DataChannel = Out3Source;
        prop.Out3ScaleLow = Out3Low;
        prop.Out3ScaleHigh = Out3High;

        prop.Endstufe = OutputStage;
    }
}
