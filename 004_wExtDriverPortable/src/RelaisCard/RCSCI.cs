using System;
using System.Text;
using wDevicePortable.PortDriver;
using System.Linq;

namespace wExtDriverPortable.RelaisCard
{
  /// <summary>
  /// Driver for a board that speaks 5-byte frames: address, command, two parameters and an XOR
  /// checksum. Every call opens the port at 19200,n,8,1, sends one frame, waits for exactly 5 bytes
  /// and closes the port again.
  /// </summary>
  public class RCSCI
  {
    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public byte BoardAddress { get; set; }

    /// <summary>
    /// 19200,n,8,1
    /// </summary>
    /// <param name="portType"></param>
    /// <param name="portAddress"></param>
    public RCSCI(Type portType, string portAddress, byte boardAddr = 0)
    {
      PortType = portType;
      PortAddress = portAddress;
      BoardAddress = boardAddr;
    }

    private Type type;

    public RCSCI(Type type)
    {
      this.type = type;
      PortType = type;
    }

    #region Interface

    /// <summary>
    /// Identify Device: Answer with Ack and serial
    /// </summary>
    /// <param name="ansAddr">Address for identify command responded from found board</param>
    /// <returns></returns>
    public bool Identify(ref byte ansAddr)
    {
      // The board counts as found only if the reply carries 42 in both parameter bytes.
      BoardCommand request = new BoardCommand(BoardAddress, Command.Ack, 0, 0);
      byte[] ret = Tranceive(request, 5, 200);
      // CheckChecksum runs first, so a null or short reply is rejected before ret[2] or ret[3] is
      // indexed.
      bool retVal = (CheckChecksum(ret) && ret[2] == 42 && ret[3] == 42);
      // The address is reported even when the checksum or the 42/42 test failed; 0 means no reply
      // at all.
      ansAddr = ret != null ? ret[0] : (byte)0;
      return retVal;
    }

    /// <summary>
    /// Read the status of all relais
    /// </summary>
    /// <returns></returns>
    public bool[] ReadRelais()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetRelaisStatus, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // Values come back high byte first: ret[2] = 0x01 and ret[3] = 0x02 give 258.
        ushort val = (ushort)(ret[3] + (256 * ret[2]));
        bool[] map = new bool[16];
        for (int i = 0; i < 16; i++)
        {
          // map[i] holds bit i, so val = 0x0005 sets map[0] and map[2]. SetMultipleRelais uses the
          // same layout, so this array can be written back unchanged.
          map[i] = (val & (1 << i)) != 0;
        }
        return map;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Read the status of a single digital input
    /// </summary>
    /// <param name="addr"></param>
    /// <returns></returns>
    public bool? ReadDigitalInput(byte addr)
    {
      // Only ports 1 to 3 exist. An out-of-range port and a failed exchange both return null, and
      // the out-of-range case never touches the port.
      if (addr < 1 || addr > 3)
        return null;
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetSingleDigitalStatus, addr, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        return (ret[3] != 0);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Read the mode of a single digital threestate port
    /// </summary>
    /// <param name="addr"></param>
    /// <returns></returns>
    public Tristate? ReadDigitalTristate(byte addr)
    {
      if (addr < 1 || addr > 3)
        return null;
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetSingleTristate, addr, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // The byte is cast without a range check, so anything other than 0 or 1 comes back as an
        // unnamed Tristate value.
        return (Tristate)ret[3];
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Read shunt voltage of first port
    /// </summary>
    /// <returns>Voltage in volts + 2,5 system voltage</returns>
    public float? ReadShuntVoltage1()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetShuntVolt1, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // Signed 16-bit count at 2.5 µV each: 0x03E8 (1000) gives 0.0025 V, and 0xFFFF (-1) gives
        // -0.0000025 V.
        return (((short)(ret[3] + (256 * ret[2]))) * 0.0000025f);
      }
      else
      {
        return null;
      }
    }

    public short? ReadCurrent1()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetCurrent1, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // Raw signed count with no scaling; raw values above 0x7FFF come back negative.
        return (short)(ret[3] + (256 * ret[2]));
      }
      else
      {
        return null;
      }
    }

    public float? ReadVoltage1()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetVoltage1, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // Unsigned count at 1.25 mV each: 0x0FA0 (4000) gives 5.0 V.
        return ((ushort)(ret[3] + (256 * ret[2]))) * 0.00125f;
      }
      else
      {
        return null;
      }
    }
    
    public short? ReadPower1()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetPower1, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // Raw signed count with no scaling; raw values above 0x7FFF come back negative.
        return (short)(ret[3] + (256 * ret[2]));
      }
      else
      {
        return null;
      }
    }

    public float? ReadShuntVoltage2()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetShuntVolt2, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        return (((short)(ret[3] + (256 * ret[2]))) * 0.0000025f);
      }
      else
      {
        return null;
      }
    }

    public short? ReadCurrent2()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetCurrent2, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        return (short)(ret[3] + (256 * ret[2]));
      }
      else
      {
        return null;
      }
    }

    public float? ReadVoltage2()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetVoltage2, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        return ((ushort)(ret[3] + (256 * ret[2]))) * 0.00125f;
      }
      else
      {
        return null;
      }
    }

    public short? ReadPower2()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetPower2, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        return (short)(ret[3] + (256 * ret[2]));
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Read the ID of the wiring
    /// </summary>
    /// <returns></returns>
    public ushort? ReadWiringId()
    {
      BoardCommand command = new BoardCommand(BoardAddress, Command.GetWiringId, 0, 0);
      byte[] ret = Tranceive(command, 5, 200);
      if (ret != null && CheckChecksum(ret))
      {
        // Unlike the other reads, on a little-endian host this takes ret[2] as the low byte: 0x34,
        // 0x12 give 0x1234. This matches SetWiringId, which sends the low byte in the first
        // parameter.
        return BitConverter.ToUInt16(ret, 2);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Switch a single relais
    /// </summary>
    /// <param name="relais">Relais number (1-16)</param>
    /// <param name="state">on/off</param>
    /// <returns></returns>
    public bool SetSingleRelais(byte relais, bool state)
    {
      // Relays are numbered 1 to 16. Any other number returns false without sending anything.
      if (relais < 1 || relais > 16)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetSingleRelais, relais, (byte)(state ? 1 : 0));
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Set the level of on of the digital output ports
    /// </summary>
    /// <param name="digOut">Port number (1-3)</param>
    /// <param name="state">High (true), Low (false)</param>
    /// <returns></returns>
    public bool SetSingleDigitalOutput(byte digOut, bool state)
    {
      if (digOut < 1 || digOut > 3)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetSingleDigital, digOut, (byte)(state ? 1 : 0));
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Switch all relais at once
    /// </summary>
    /// <param name="relais"></param>
    /// <returns></returns>
    public bool SetMultipleRelais(bool[] relais)
    {
      if (relais == null || relais.Length != 16)
        return false;
      ushort val = 0;
      // Element i sets bit i, the same layout ReadRelais returns.
      for (int i = 0; i < relais.Length; i++)
      {
        if (relais[i])
          val += (ushort)(1 << i);
      }
      byte[] d = BitConverter.GetBytes(val);
      // On a little-endian host d[1] is the high byte, so the word goes out high byte first, as
      // ReadRelais decodes it. Relays 1 and 16 on gives 0x8001, sent as 0x80, 0x01.
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetMultipleRelais, d[1], d[0]);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));

    }

    /// <summary>
    /// Set direction (input or output) of digital tri-state port
    /// </summary>
    /// <param name="digOut">Port number (1-3)</param>
    /// <returns></returns>
    public bool SetSingleDigitalTristate(byte digOut, Tristate triState)
    {
      if (digOut < 1 || digOut > 3)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetSingleDigitalTristate, digOut, (byte)triState);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Set register for internal calculation in power chip
    /// </summary>
    /// <param name="calReg"></param>
    /// <returns></returns>
    public bool SetCalReg1(ushort calReg)
    {
      byte[] d = BitConverter.GetBytes(calReg);
      // High byte first, like SetMultipleRelais.
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetCalReg1, d[1], d[0]);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Setup averaging of power chip
    /// </summary>
    /// <param name="averaging">number of values to average: "1", "4", "16", "32", "64", "128", "256", "512"</param>
    /// <returns></returns>
    public bool SetAveraging1(int averaging)
    {
      // The argument is an index 0 to 7 into the list above, not the count itself: 2 selects 16
      // samples.
      if (averaging < 0 || averaging > 7)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetAveraging1, 0, (byte)averaging);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Setup conversion time for bus voltage
    /// </summary>
    /// <param name="ct">conversion cycles: "140 µs", "204 µs", "332 µs", "588 µs", "1100 µs", "2116 µs", "4156 µs", "8244 µs"</param>
    /// <returns></returns>
    public bool SetBusVoltageConvTime1(int ct)
    {
      // Index 0 to 7 into the list of conversion times, not microseconds: 4 selects 1100 µs.
      if (ct < 0 || ct > 7)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetBusVoltageConvTime1, 0, (byte)ct);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Setup conversion time for shunt voltage
    /// </summary>
    /// <param name="ct">onversion cycles: "140 µs", "204 µs", "332 µs", "588 µs", "1100 µs", "2116 µs", "4156 µs", "8244 µs"</param>
    /// <returns></returns>
    public bool SetShuntVoltageConvTime1(int ct)
    {
      if (ct < 0 || ct > 7)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetShuntVoltageConvTime1, 0, (byte)ct);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Set register for internal calculation in power chip
    /// </summary>
    /// <param name="calReg"></param>
    /// <returns></returns>
    public bool SetCalReg2(ushort calReg)
    {
      byte[] d = BitConverter.GetBytes(calReg);
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetCalReg2, d[1], d[0]);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Setup averaging of power chip
    /// </summary>
    /// <param name="averaging">number of values to average: "1", "4", "16", "32", "64", "128", "256", "512"</param>
    /// <returns></returns>
    public bool SetAveraging2(int averaging)
    {
      if (averaging < 0 || averaging > 7)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetAveraging2, 0, (byte)averaging);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Setup conversion time for bus voltage
    /// </summary>
    /// <param name="ct">onversion cycles: "140 µs", "204 µs", "332 µs", "588 µs", "1100 µs", "2116 µs", "4156 µs", "8244 µs"</param>
    /// <returns></returns>
    public bool SetBusVoltageConvTime2(int ct)
    {
      if (ct < 0 || ct > 7)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetBusVoltageConvTime2, 0, (byte)ct);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Setup conversion time for shunt voltage
    /// </summary>
    /// <param name="ct">Conversion cycles: "140 µs", "204 µs", "332 µs", "588 µs", "1100 µs", "2116 µs", "4156 µs", "8244 µs"</param>
    /// <returns></returns>
    public bool SetShuntVoltageConvTime2(int ct)
    {
      if (ct < 0 || ct > 7)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetShuntVoltageConvTime2, 0, (byte)ct);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Get new address for future use of board
    /// Address on board will be stored in EEROM
    /// </summary>
    /// <param name="addr"></param>
    /// <returns></returns>
    public bool SetNewAddress(byte addr)
    {
      // 0 is refused. BoardAddress is not changed here, so later calls keep using the old address
      // until the caller updates it.
      if (addr < 1 || addr > 255)
        return false;
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetNewAddress, 0, addr);
      byte[] ret = Tranceive(command, 5, 200);

      return (ret != null && CheckChecksum(ret));
    }

    /// <summary>
    /// Set wiring ID to identify generated wires
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool SetWiringId(ushort id)
    {
      byte[] d = BitConverter.GetBytes(id);
      // Low byte first, unlike the calibration and relay words. ReadWiringId reads it back in the
      // same order.
      BoardCommand command = new BoardCommand(BoardAddress, Command.SetWiringId, d[0], d[1]);
      byte[] ret = Tranceive(command, 5, 200);
      return (ret != null && CheckChecksum(ret));
    }


    #endregion

    #region Intern

    /// <summary>
    /// Check (length == 5) and (data[4] == Xor(data[0], data[1], data[2], data[3]))
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private bool CheckChecksum(byte[] data)
    {
      if (data == null)
        return false;

      if (data.Length != 5)
        return false;
      // Five zero bytes would pass the XOR test (0 ^ 0 ^ 0 ^ 0 == 0), so an all-zero buffer is
      // treated as no answer.
      if (data.Sum(b => b) == 0) //force missing answer
        return false;

      // Example: 01 01 00 05 needs 05 as the fifth byte, because 1 ^ 1 ^ 0 ^ 5 = 5.
      return (Convert.ToByte(data[0] ^ data[1] ^ data[2] ^ data[3]) == data[4]);
    }

    private byte[] Tranceive(BoardCommand cmd, int readCount, int timeout)
    {
      int handle = -1;
      // Any exception from the port layer is swallowed and reported as null, the same as a
      // timeout.
      try
      {
        // A handle of 0 or less means the open failed, and nothing is written.
        if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(handle, $"{19200},n,8,1");
          Port.Write(handle, cmd.GetBytes());
          byte[] buffer = new byte[readCount];
          // A reply shorter than readCount is discarded, so callers only ever see full frames or
          // null.
          if (Port.Read(handle, ref buffer, timeout) == buffer.Length)
          {
            return buffer;
          }
        }
      }
      catch
      {
      }
      finally
      {
        if (handle > 0)
          Port.Close(handle);
      }

      return null;
    }

    #endregion

    /// <summary>
    /// The checksum byte stays 0 until GetBytes fills it, so GetBytes must be used to obtain the
    /// frame.
    /// </summary>
    class BoardCommand
    {
      #region Intern

      byte[] _Data;

      public BoardCommand(byte addr = 0, Command command = Command.Ack, byte para1 = 0, byte para2 = 0)
      {
        _Data = new byte[5];
        _Data[0] = addr;
        _Data[1] = (byte)command;
        _Data[2] = para1;
        _Data[3] = para2;
      }

      public byte[] GetBytes()
      {
        SetChecksum();
        return _Data;
      }

      private void SetChecksum()
      {
        _Data[4] = Convert.ToByte(_Data[0] ^ _Data[1] ^ _Data[2] ^ _Data[3]);
      }

      #endregion
    }

    /// <summary>
    /// Read commands sit below 0x80 and write commands at 0x81 and above. The values are sent on
    /// the wire as they stand.
    /// </summary>
    enum Command : byte
    {
      Ack = 0,

      GetRelaisStatus = 1,
      GetSingleDigitalStatus = 2,
      GetSingleTristate = 3,

      GetShuntVolt1 = 4,
      GetCurrent1 = 5,
      GetVoltage1 = 6,
      GetPower1 = 7,

      GetShuntVolt2 = 8,
      GetCurrent2 = 9,
      GetVoltage2 = 10,
      GetPower2 = 11,

      GetWiringId = 12,

      Ack2 = 0x80,

      SetSingleRelais = 0x81,
      SetSingleDigital = 0x82,
      SetMultipleRelais = 0x83,
      SetSingleDigitalTristate = 0x84,

      SetCalReg1 = 0x85,
      SetAveraging1 = 0x86,
      SetBusVoltageConvTime1 = 0x87,
      SetShuntVoltageConvTime1 = 0x88,

      SetCalReg2 = 0x89,
      SetAveraging2 = 0x8A,
      SetBusVoltageConvTime2 = 0x8B,
      SetShuntVoltageConvTime2 = 0x8C,

      SetNewAddress = 0x8D,
      SetWiringId = 0x8E,

    }


    public enum Tristate : byte
    {
      Output = 0,
      Input = 1,
    }

  }
}
