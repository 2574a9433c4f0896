/*
 * Builds the GPFG2 property block under property ID 1: firmware ID, property ID and an 8-character
 * firmware version taken from the identify entry.
 */
using System;
using System.IO;
using AlleRen.Attributes;
using AlleRen.Tools;
using RoDevicePortable.PortDriver;
using JaldaTro.Model;

namespace AlleRen.Model.Monitoring.GPFG2F;

[ConverterDeviceIdentify(GPFG2WebProperties.FirmwareId, GPFG2WebProperties.PropertyId)]
public class GPFG2WebProperties : GPFG2WebProperties_Base
{
  public const ushort PropertyId = 1;

  public override void DeserializeReadAnswer(byte[] data)
  {
    using (MemoryStream stream = new MemoryStream(data))
    {
      stream.ReadUShort(); // Length
      var fwId = stream.ReadUShort();
    }
  }

  public override byte[] SerializeWriteParameter()
  {
    using (MemoryStream stream = new MemoryStream())
    {
      stream.Write((ushort)FirmwareId);
      stream.Write(PropertyId);
      // The version is cut or space-padded to exactly 8 characters, e.g. "1.2" gains five spaces;
      // a null version throws here.
      var strTemp= FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
      var temp = AsciiProtocoll.ENC.GetBytes(strTemp);
      stream.Write(temp, 0, temp.Length);
      return stream.ToArray();
    }

  }


  public override void TakeDeviceProperties(IdentifyEntry ident)
  {
    // A missing version becomes the default value's text.
    FirmwareVersion = ident.Version.GetValueOrDefault().ToString();
  }

  public override void PutDeviceProperties()
  {
  }
  
}
