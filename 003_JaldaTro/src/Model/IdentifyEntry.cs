/*
 * Decodes an identify payload with Decode.DecodeMemory into device properties, each left null when
 * its channel is absent. HK_TYP_SW packs firmware version and device type into one 16-bit word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class to read device information from an already received identify packet
  /// </summary>
  public class IdentifyEntry
  {
    /// <summary>
    /// Values are matched against the high byte of HK_TYP_SW; anything undefined becomes Unkown.
    /// </summary>
    public enum DeviceType
    {
      Unkown = 0,
      NEO_PROBOX = 100,
      HLRCB = 109,
      HLRCT = 110,
      NEO_MINI_RHT = 111,
      NEO_MINI_T = 112, 
      NEO_MIDI = 115,
      // Classes by serial prefix (GPFG2Monitoring.GetDeviceTypeBySerial), kept outside the 8-bit range above
      GPFG2_AMB = 0x1C1, GPFG2_EXT = 0x1C3, GPFG2_INT = 0x1CA, GPFG2_PM = 0x1DA, GPFG2_Socket = 0x1FA, GPFG2_Converter = 0x1FB
    }

    public uint? Cookie { get; set; }

    public DateTime? DeviceTime { get; set; }
    public DeviceType? Type { get; set; }

    public float? Version { get; set; }

    public uint? MemMax { get; set; }
    public uint? MemPos { get; set; }
    public uint? EnergyCounter { get; set; }

    public IdentifyEntry(string hexdata)
    {
      Dictionary<int, Decode.ChannelEntry> decodeResult = Decode.DecodeMemory(hexdata);
      if (decodeResult.ContainsKey(Decode.HK_COOKIE))
      {
        this.Cookie = (uint)decodeResult[Decode.HK_COOKIE].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_RTC_2))
      {
        DateTime secDate = new DateTime(1998, 1, 1);
        // The clock counts 2-second steps after the fixed epoch in the code, e.g. 100 gives 200
        // seconds after it.
        this.DeviceTime = secDate.AddSeconds((decodeResult[Decode.HK_RTC_2].ValueInteger.Value)*2);
      }
      if (decodeResult.ContainsKey(Decode.HK_TYP_SW))
      {
        // GetBytes puts the low byte first. Its two hex digits are read as a decimal number and
        // divided by 10, so 0x23 gives "23" and 2.3, while a digit A–F fails TryParse and leaves
        // 0. The high byte is the type, e.g. 0x64 = 100 gives NEO_PROBOX.
        byte[] typeswData = BitConverter.GetBytes(decodeResult[Decode.HK_TYP_SW].ValueInteger.Value);
        float iVersion;
        float.TryParse(typeswData[0].ToString("X2"), out iVersion);
        this.Version = iVersion / 10.0f;

        int type = typeswData[1];
        if (Enum.IsDefined(typeof(DeviceType), type))
        { this.Type = (DeviceType)type; }
        else
        { this.Type = DeviceType.Unkown; }
      }
      if (decodeResult.ContainsKey(Decode.HK_SAPOS_MEM))
      {
        this.MemPos = (uint)decodeResult[Decode.HK_SAPOS_MEM].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_MAX_MEM))
      {
        this.MemMax = (uint)decodeResult[Decode.HK_MAX_MEM].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_ENERGY_CNT))
      {
        this.EnergyCounter = (uint)decodeResult[Decode.HK_ENERGY_CNT].ValueInteger.Value;
      }
    }
  }
}
