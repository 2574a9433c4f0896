/*
 * Decodes a hello payload with Decode.DecodeMemory and keeps four housekeeping channels, each left
 * null when its channel is absent.
 */
using System.Collections.Generic;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class to read a hello/identifies file already received over the air
  /// </summary>
  public class HelloEntry
  {
    public uint? AGE_ND { get; set; }
    public uint? Serial { get; set; }
    public uint? Signal { get; set; }
    public uint? NetId { get; set; }

    /// <summary>
    /// Uppercase hex without leading zeros, e.g. 6699 gives "1A2B"; a null Serial formats as an
    /// empty string.
    /// </summary>
    public string SerialString { get { return string.Format("{0:X}", Serial); } }

    public HelloEntry(string hexdata)
    {
      Dictionary<int, Decode.ChannelEntry> decodeResult = Decode.DecodeMemory(hexdata);
      if (decodeResult.ContainsKey(Decode.HK_AGE_ND))
      {
        this.AGE_ND = (uint)decodeResult[Decode.HK_AGE_ND].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_SNO))
      {
        this.Serial = (uint)decodeResult[Decode.HK_SNO].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_SIGNAL))
      {
        this.Signal = (uint)decodeResult[Decode.HK_SIGNAL].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_NET))
      {
        this.NetId = (uint)decodeResult[Decode.HK_NET].ValueInteger.Value;
      }

    }
  }
}
