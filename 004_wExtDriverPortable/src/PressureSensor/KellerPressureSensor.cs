/*
 * Reads a pressure transmitter through a binary protocol. Each command is a short byte sequence
 * starting with 0xfa, followed by a CRC16 whose bytes are appended high byte first, and every
 * reply is expected at a fixed length. The read methods run ReadInitialize once before their first
 * command, remembered in _InitDone, then decode the needed bytes from the reply. Tranceive opens
 * the port, sends, performs a single read and closes the port on every call.
 */
using System;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.PressureSensor
{
  public class KellerPressureSensor
  {
    #region Types

    public class InitInfo
    {
      public byte Class { get; set; }
      public byte Group { get; set; }
      public byte Year { get; set; }
      public byte Week { get; set; }
      public byte BUF { get; set; }
      public byte STAT { get; set; }
    }

    #endregion
    #region Fields

    /// <summary>
    /// Set only when ReadInitialize succeeds; until then each read call retries the initialization,
    /// and its outcome does not stop the command that follows.
    /// </summary>
    bool _InitDone = false;

    #endregion

    /// <summary>
    /// SerialPort:TCP:UDP ; 9600,n,8,1
    /// </summary>
    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public KellerPressureSensor(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    #region Interface
    public bool Identify()
    {
      var ret = ReadInitialize();
      return ret != null;
    }

    public InitInfo ReadInitialize()
    {
      byte[] cmd = new byte[4];
      cmd[0] = 0xfa;
      cmd[1] = 0x30;                    //0xfa, 0x30
      var ba = BitConverter.GetBytes(CRC16.CalcCRC16(cmd, 0, 2));
      // ba[1] goes first, which on a little-endian host places the CRC's high byte before its low
      // byte.
      cmd[2] = ba[1];
      cmd[3] = ba[0];
      byte[] answer = Tranceive(cmd, 1000, 10);
      if (answer != null)
      {
        // Bytes 2 to 7 of the ten-byte reply map one-to-one onto the six fields.
        return new InitInfo() { Class = answer[2], Group = answer[3], Year = answer[4], Week = answer[5], BUF = answer[6], STAT = answer[7] };
      }
      else
        return null;
    }

    public uint? ReadSerial()
    {
      if (!_InitDone)
        _InitDone = (ReadInitialize() != null);

      byte[] cmd = new byte[4];
      cmd[0] = 0xfa;
      cmd[1] = 0x45;                        //0xfa, 0x45
      var ba = BitConverter.GetBytes(CRC16.CalcCRC16(cmd, 0, 2));
      cmd[2] = ba[1];
      cmd[3] = ba[0];
      byte[] answer = Tranceive(cmd, 1000, 8);
      if (answer != null)
      {
        byte[] ret = new byte[4];
        // Bytes 2 to 5 arrive high byte first and are reversed for BitConverter on a little-endian host.
        Array.Copy(answer, 2, ret, 0, 4);
        if (BitConverter.IsLittleEndian)
          Array.Reverse(ret);
        return BitConverter.ToUInt32(ret, 0);
      }
      else
        return null;

    }

    public float? ReadPressure()
    {
      if (!_InitDone)
        _InitDone = ReadInitialize() != null;

      byte[] cmd = new byte[5];
      cmd[0] = 0xfa;
      cmd[1] = 0x49;                        //0xfa, 0x49, 0x01
      cmd[2] = 0x01;
      var ba = BitConverter.GetBytes(CRC16.CalcCRC16(cmd, 0, 3));
      cmd[3] = ba[1];
      cmd[4] = ba[0];
      byte[] answer = Tranceive(cmd, 1000, 9);
      if (answer != null)
      {
        byte[] ret = new byte[4];
        Array.Copy(answer, 2, ret, 0, 4);
        // The four float bytes 2 to 5 are put into the opposite order before ToSingle reads them.
        Array.Reverse(ret);
        return BitConverter.ToSingle(ret, 0);
      }
      else
        return null;
    }
    public float? ReadTemperature()
    {
      if (!_InitDone)
        _InitDone = ReadInitialize() != null;

      byte[] cmd = new byte[5];
      cmd[0] = 0xfa;
      cmd[1] = 0x49;                        //0xfa, 0x49, 0x04
      // Same request as ReadPressure except for this channel byte, 0x04 instead of 0x01.
      cmd[2] = 0x04;
      var ba = BitConverter.GetBytes(CRC16.CalcCRC16(cmd, 0, 3));
      cmd[3] = ba[1];
      cmd[4] = ba[0];
      byte[] answer = Tranceive(cmd, 1000, 9);
      if (answer != null)
      {
        byte[] ret = new byte[4];
        Array.Copy(answer, 2, ret, 0, 4);
        Array.Reverse(ret);
        return BitConverter.ToSingle(ret, 0);
      }
      else
        return null;
    }
    #endregion

    #region Intern

    byte[] Tranceive(byte[] cmd, int timeout, int readCount)
    {
      int handle = 0;
      try
      {
        handle = Port.Open(PortType, PortAddress, 200);
        if (handle > 0)
        {
          Port.Config(handle, "9600,n,8,1");
          Port.Write(handle, cmd);
          byte[] buffer = new byte[readCount];
          // The reply must arrive complete in one Read call; a count other than readCount,
          // including a partial reply, yields null.
          if (Port.Read(handle, ref buffer, 1000) == readCount)
          {
            return buffer;
          }
        }
      }
      catch
      {
        // Any exception yields null; the finally block still closes an opened handle.
        return null;
      }
      finally
      {
        if (handle > 0)
          Port.Close(handle);
      }
      return null;
    }
    #endregion

  }
}
