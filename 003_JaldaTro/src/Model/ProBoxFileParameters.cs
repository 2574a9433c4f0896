using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class to handle and create PROBOX parameters
  /// </summary>
  public class ProBoxFileParameters
  {
    private readonly static Encoding _UTF = Encoding.UTF8;   

    /// <summary>
    /// Wraps the caller's array without copying, so setters write straight into it. Fields reach
    /// offset 304, so shorter arrays throw on access.
    /// </summary>
    byte[] _paramData = null;

    public uint Cookie
    {
      get
      {
        // The field is big-endian and reversed for BitConverter.
        return BitConverter.ToUInt32(Tools.SubArray(_paramData, 128, 4, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 128, 4);
      }
    }
    /// <summary>
    /// Get and set the current ip address, fits to the ip mode ( DHCP or static )
    /// </summary>
    public System.Net.IPAddress IP
    {
      get
      {
        return new System.Net.IPAddress(Tools.SubArray(_paramData, 288, 4));
      }
      set
      {
        // Address bytes keep network order with no reversal. Only the first four are copied, so an
        // IPv4 address is expected.
        Array.Copy(value.GetAddressBytes(), 0, _paramData, 288, 4);
      }
    }
    /// <summary>
    /// Get and set the current netmask, fits to ip mode ( DHCP or static )
    /// </summary>
    public System.Net.IPAddress Netmask
    {
      get
      {
        return new System.Net.IPAddress(Tools.SubArray(_paramData, 292, 4));
      }
      set
      {
        Array.Copy(value.GetAddressBytes(), 0, _paramData, 292, 4);
      }
    }
    /// <summary>
    /// Get and set the current gateway address, fits to ip mode ( DHCP or static )
    /// </summary>
    public System.Net.IPAddress Gateway
    {
      get
      {
        return new System.Net.IPAddress(Tools.SubArray(_paramData, 296, 4));
      }
      set
      {
        Array.Copy(value.GetAddressBytes(), 0, _paramData, 296, 4);
      }
    }
    /// <summary>
    /// Get and set the current dns address, fits to ip mode ( DHCP or static )
    /// </summary>
    public System.Net.IPAddress DNS
    {
      get
      {
        return new System.Net.IPAddress(Tools.SubArray(_paramData, 300, 4));
      }
      set
      {
        Array.Copy(value.GetAddressBytes(), 0, _paramData, 300, 4);
      }
    }
    /// <summary>
    /// Get and set the dynamic ip mode 
    /// </summary>
    public bool DHCP
    {
      get
      {
        // Only 0x01 reads as DHCP; any other byte means a static address.
        return _paramData[304] == 0x01;
      }
      set
      {
        _paramData[304] = (byte)(value == true ? 0x01 : 0x00);
      }
    }
    public ProBoxFileParameters(byte[] paramBytes)
    {
      _paramData = paramBytes;
    }

    /// <summary>
    /// Splits the whole array into 128-byte "w :" commands. Unlike DeviceParameters, these carry no
    /// address, so blocks differ only by their order in the list. Example: 320 bytes give three
    /// commands, the last with 64 bytes.
    /// </summary>
    public List<string> CreateWriteParameters()
    {
      List<string> result = new List<string>();

      double nr128blocks = Math.Ceiling(_paramData.Length / 128.0);

      for (int i = 0; i < nr128blocks; ++i)
      {
        string writeString = string.Format("w :");
        for (int j = 0; j < Math.Min(128, _paramData.Length - (i * 128)); ++j)
        {
          writeString += string.Format("{0:X2}", _paramData[i * 128 + j]);
        }
        result.Add(writeString);
      }
      return result;
    }
  }
}
