/*
 * Holds a device parameter image and exposes its fields as typed properties. The constructor
 * copies a fixed 0x280-byte device block and cuts any further bytes into 32-byte ChannelParameter
 * blocks; properties read and write those arrays in place, multi-byte fields big-endian at fixed
 * offsets. CreateWriteParameters and GetParamBytes put the device block and then the channels back
 * together, in the layout the constructor accepts, as address-tagged hex write commands or as raw
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class to handle and create device parameters at 0x800 to use it on the dedice
  /// </summary>
  public class DeviceParameters
  {
    private readonly static Encoding _UTF = Encoding.UTF8;

    /// <summary>
    /// 0x800 + 0x80 equals START_DEV_PARAM (0x880), so this block lies directly before the device
    /// block.
    /// </summary>
    public static readonly int START_OS_PARAM = 0x800;
    public static readonly int OS_PARAM_LENGTH = 0x80;       
        

    /// <summary>
    /// Wraps one 32-byte channel block without copying it, so setters change the same array that
    /// GetData returns and the owner writes out.
    /// </summary>
    public class ChannelParameter
    {
      private readonly byte[] _data;

      /// <summary>
      /// Sensor codes stored at byte 25 of a channel block; IsTemp, IsHumi and IsCO2 group them.
      /// </summary>
      enum PhysChannelType : byte
      {
        Nothing = 0x00,
        Temp1 = 0x01,
        Temp2 = 0x02,
        RH1 = 0x03,
        Temp3 = 0x98,
        RH2 = 0x99,
        CO21 = 0x9A
      }

      /// <summary>
      /// Offset uses bytes 0–3, AlarmHi 14–17 and AlarmLow 18–21, each as a big-endian float.
      /// </summary>
      public float Offset
      {
        get
        {
          return BitConverter.ToSingle(Tools.SubArray(_data, 0, 4, true), 0);
        }
        set
        {
          byte[] data = BitConverter.GetBytes(value);
          Array.Reverse(data);
          Array.Copy(data, 0, _data, 0, 4);
        }
      }
      public float AlarmHi
      {
        get
        {
          return BitConverter.ToSingle(Tools.SubArray(_data, 14, 4, true), 0);
        }
        set
        {
          byte[] data = BitConverter.GetBytes(value);
          Array.Reverse(data);
          Array.Copy(data, 0, _data, 14, 4);
        }
      }
      public float AlarmLow
      {
        get
        {
          return BitConverter.ToSingle(Tools.SubArray(_data, 18, 4, true), 0);
        }
        set
        {
          byte[] data = BitConverter.GetBytes(value);
          Array.Reverse(data);
          Array.Copy(data, 0, _data, 18, 4);
        }
      }
      public byte Action
      {
        get
        {
          return _data[24];
        }
        set
        {
          _data[24] = value;
        }
      }
      public byte PhysChannel
      {
        get
        {
          return _data[25];
        }
        set
        {
          _data[25] = value;
        }
      }


      public ChannelParameter(byte[] data)
      {
        _data = data;
      }

      public byte[] GetData()
      {
        return _data;
      }

      public bool IsTemp()
      {
        if(PhysChannel == (byte)PhysChannelType.Temp1) return true;
        if (PhysChannel == (byte)PhysChannelType.Temp2) return true;
        if (PhysChannel == (byte)PhysChannelType.Temp3) return true;
        return false;
      }
      public bool IsHumi()
      {
        if (PhysChannel == (byte)PhysChannelType.RH1) return true;
        if (PhysChannel == (byte)PhysChannelType.RH2) return true;
        return false;
      }
      public bool IsCO2()
      {
        if (PhysChannel == (byte)PhysChannelType.CO21) return true;
        return false;
      }
    }
    /// <summary>
    /// Getters reverse the slice for BitConverter and setters reverse BitConverter's bytes before
    /// copying, keeping the block big-endian.
    /// </summary>
    public uint Cookie
    {
      get
      {
        return BitConverter.ToUInt32(Tools.SubArray(_paramData, 0, 4, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 0, 4);
      }
    }
    public ushort LoggerPin
    {
      get
      {
        return BitConverter.ToUInt16(Tools.SubArray(_paramData, 4, 2, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 4, 2);
      }
    }
    /// <summary>
    /// Text at bytes 24–43, read as UTF-8 up to the first 0x00 or 0xFF byte.
    /// </summary>
    public string Description
    {
      get
      {
        List<byte> data = new List<byte>();
        for(int i = 24; i < 44; ++i)
        {
          if(_paramData[i] == 0xFF || _paramData[i] == 0x00)
          {
            break;
          }
          data.Add(_paramData[i]);
        }
        return _UTF.GetString(data.ToArray()).Trim();
      }
      set
      {
        // Text longer than 20 bytes is cut; shorter text is followed by 0x00 and padded with 0xFF.
        // Example: "Lab" fills 24–26, puts 0x00 at 27 and 0xFF at 28–43.
        byte[] data = _UTF.GetBytes(value.Trim());
        for (int i = 0; i < 20; ++i)
        {
          if(data.Length > i)
          {
            _paramData[24 + i] = data[i];
          }
          else
          {
            _paramData[24 + i] = 0xFF;
          }
        }
        if(data.Length < 20)
        {
          _paramData[24 + data.Length] = 0x00;
        }
      }
    }
    public byte HFNet
    {
      get
      {
        return _paramData[9];
      }
      set
      {
        _paramData[9] = value;
      }
    }
    /// <summary>
    /// Tools.CalculateRemainingBatteryLife multiplies this value by 2 to get the cycle in seconds.
    /// </summary>
    public ushort LogPeriode2Sec
    {
      get
      {
        return BitConverter.ToUInt16(Tools.SubArray(_paramData, 10, 2, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 10, 2);
      }
    }
    public byte HkBits
    {
      get
      {
        return _paramData[23];
      }
      set
      {
        _paramData[23] = value;
      }
    }
    public byte HkdReload
    {
      get
      {
        return _paramData[21];
      }
      set
      {
        _paramData[21] = value;
      }
    }
    public byte StopMode
    {
      get
      {
        return _paramData[45];
      }
      set
      {
        _paramData[45] = value;
      }
    }
    public byte LiveMode
    {
      get
      {
        return _paramData[44];
      }
      set
      {
        _paramData[44] = value;
      }
    }
    public uint Battery_Total
    {
      get
      {
        return BitConverter.ToUInt32(Tools.SubArray(_paramData, 128, 4, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 128, 4);
      }
    }
    public ushort Tick_Uas
    {
      get
      {
        return BitConverter.ToUInt16(Tools.SubArray(_paramData, 132, 2, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 132, 2);
      }
    }
    public ushort Sec2_Sleep
    {
      get
      {
        return BitConverter.ToUInt16(Tools.SubArray(_paramData, 134, 2, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 134, 2);
      }
    }
    public ushort Energy_Meas
    {
      get
      {
        return BitConverter.ToUInt16(Tools.SubArray(_paramData, 138, 2, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 138, 2);
      }
    }
    public ushort En3_Zfp
    {
      get
      {
        return BitConverter.ToUInt16(Tools.SubArray(_paramData, 140, 2, true), 0);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(value);
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 140, 2);
      }
    }
    /// <summary>
    /// Whole seconds after the fixed epoch in the code, with zero read as DateTime.MinValue. The
    /// setter clamps earlier dates to zero, which then read back as MinValue, and Convert.ToUInt32
    /// rounds to the nearest second and throws OverflowException beyond the uint range.
    /// </summary>
    public DateTime LastBatteryChange
    {
      get
      {
        uint secs = BitConverter.ToUInt32(Tools.SubArray(_paramData, 154, 4, true) , 0);
        if (secs == 0) return DateTime.MinValue;
        return new DateTime(1998, 1, 1).AddSeconds(secs);
      }
      set
      {
        byte[] data = BitConverter.GetBytes(Convert.ToUInt32(Math.Max((value - new DateTime(1998, 1, 1)).TotalSeconds,0)));
        Array.Reverse(data);
        Array.Copy(data, 0, _paramData, 154, 4);
      }
    }

    /// <summary>
    /// Raw bytes 340–355, not reversed; the setter needs at least 16 bytes.
    /// </summary>
    public byte[] BatBytes
    {
      get
      {
        return Tools.SubArray(_paramData, 340, 16, false);
      }
      set
      {
        Array.Copy(value, 0, _paramData, 340, 16);
      }
    }
    public List<ChannelParameter> Channels { get; set; }

    /// <summary>
    /// Exactly DEV_PARAM_LENGTH bytes after construction, so every fixed offset above is in range.
    /// </summary>
    byte[] _paramData = null;
    public static readonly int START_DEV_PARAM = 0x880;
    public static readonly int DEV_PARAM_LENGTH = 0x280;
    /// <summary>
    /// Input shorter than 0x280 leaves the rest zero and yields no channels; a trailing partial
    /// block is ignored. Example: 704 bytes give (704 − 640) / 32 = 2 channels.
    /// </summary>
    public DeviceParameters(byte[] paramBytes)
    {
      _paramData = new byte[DEV_PARAM_LENGTH];
      Array.Copy(paramBytes, 0, _paramData, 0, Math.Min(DEV_PARAM_LENGTH, paramBytes.Length));
      this.Channels = new List<ChannelParameter>();
      int nrChannels = (paramBytes.Length - 0x280)/ 32;
      for(int i = 0; i < nrChannels; ++i)
      {
        byte[] channelData = new byte[32];
        Array.Copy(paramBytes, 0x280 + (i * 32), channelData, 0, 32);
        this.Channels.Add(new ChannelParameter(channelData));
      }
    }

    /// <summary>
    /// Each command is "w$", the four-digit hex address counted from START_DEV_PARAM, "$", then up
    /// to 128 bytes as hex. Example: 704 bytes give ceil(5.5) = 6 commands at 0x880, 0x900 … 0xB00,
    /// the last with 64 bytes.
    /// </summary>
    public List<string> CreateWriteParameters()
    {
      byte[] allBytes = null;
      using (MemoryStream ms = new MemoryStream(DEV_PARAM_LENGTH + (Channels.Count * 32)))
      {
        ms.Write(_paramData, 0, _paramData.Length);
        foreach(ChannelParameter param in Channels)
        {
          ms.Write(param.GetData(), 0, param.GetData().Length);
        }
        allBytes = ms.ToArray();
      }

      List<string> result = new List<string>();
      double nr128blocks = Math.Ceiling(allBytes.Length / 128.0);

      for (int i = 0; i < nr128blocks; ++i)
      {
        string writeString = string.Format("w${0:X4}$", START_DEV_PARAM + (i * 128));
        for(int j = 0; j < Math.Min(128, allBytes.Length - (i *128) ); ++j)
        {
          writeString += string.Format("{0:X2}", allBytes[i * 128 + j]);
        }
        result.Add(writeString);
      }
      return result;
    }

    /// <summary>
    /// Same layout as the constructor input, so passing the result back rebuilds the device block
    /// and channels; each channel adds exactly 32 bytes.
    /// </summary>
    public byte[] GetParamBytes()
    {
      byte[] result = new byte[_paramData.Length + (Channels.Count * 32)];
      Array.Copy(_paramData, result, _paramData.Length);
      for(int i = 0; i < Channels.Count; ++i)
      {
        Array.Copy(Channels[i].GetData(), 0, result, _paramData.Length + (i * 32), 32);
      }
      return result;
    }
  }
}
