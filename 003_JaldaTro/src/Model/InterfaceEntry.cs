/*
 * Decodes an interface payload with Decode.DecodeMemory into serial, firmware version, type and
 * clock. It also keeps the offset between that clock and the local UTC clock, so
 * SWInterfaceTimeLive can carry the interface time forward later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class to read device id/interface from an already received message
  /// </summary>
  public class InterfaceEntry
  {
    public enum EInterfaceFreq
    {
      F433MHz = 0,
      F915MHz = 1
    }

    public enum EInterfaceType
    {
      Unknow = 0,
      USBDongle = 120,
      ProBox = 128, //Gen 1 (NEO)
      ProBox2 = 228 //Gen 2 (5G)
    }
    public uint Serial { get; set; }
    public EInterfaceType Type { get; set; }
    public EInterfaceFreq Frequency { get; set; }
    /// <summary>
    /// Version of firmware
    /// </summary>
    public float Version { get; set; }

    public DateTime InterfaceTime { get; set; }

    /// <summary>
    /// Interface clock minus DateTime.UtcNow at decode time; zero when no clock channel was
    /// decoded, which makes SWInterfaceTimeLive equal UtcNow.
    /// </summary>
    public TimeSpan SWInterfaceTimeDiff { get; set; }
    /// <summary>
    /// Clock of the logger at current moment
    /// </summary>
    public DateTime SWInterfaceTimeLive
    {
      get
      {
        return DateTime.UtcNow + SWInterfaceTimeDiff;
      }
    }
    public InterfaceEntry(string hexdata, string fullInfo)
    {
      // These defaults stay for any channel the payload lacks.
      this.Type = EInterfaceType.Unknow;
      this.Version = float.NaN;
      this.Frequency = EInterfaceFreq.F433MHz;
      this.InterfaceTime = DateTime.MinValue;
      Dictionary<int, Decode.ChannelEntry> decodeResult = Decode.DecodeMemory(hexdata);
      if (decodeResult.ContainsKey(Decode.HK_DONGLESNO))
      {
        this.Serial = (uint)decodeResult[Decode.HK_DONGLESNO].ValueInteger.Value;
      }
      // When both serial channels are present HK_SNO wins, because it is assigned last.
      if (decodeResult.ContainsKey(Decode.HK_SNO))
      {
        this.Serial = (uint)decodeResult[Decode.HK_SNO].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_TYP_SW))
      {
        byte[] typeswData = BitConverter.GetBytes(decodeResult[Decode.HK_TYP_SW].ValueInteger.Value);
        float iVersion;
        // The low byte's hex digits are read as decimal tenths (0x12 gives 1.2). The high byte is
        // the type, e.g. 0x80 gives ProBox and 0xE4 gives ProBox2, and undefined values give
        // Unknow.
        float.TryParse(typeswData[0].ToString("X2"), out iVersion);
        this.Version = iVersion / 10.0f;


        this.Type = Enum.IsDefined(typeof(EInterfaceType), (int)typeswData[1]) ? (EInterfaceType)typeswData[1] : EInterfaceType.Unknow;
      }
      if (decodeResult.ContainsKey(Decode.HK_RTC_2))
      {
        DateTime secDate = new DateTime(1998, 1, 1);
        this.InterfaceTime = secDate.AddSeconds((decodeResult[Decode.HK_RTC_2].ValueInteger.Value) * 2);
        this.SWInterfaceTimeDiff = this.InterfaceTime - DateTime.UtcNow;
      }
    }
  }
}
