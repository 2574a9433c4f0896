using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Modbus;

/// <summary>
/// Modbus RTU Client
/// The Data Format is in little-endian
/// </summary>
public class ModbusRTUClient
{
    //Type of portdriver Ethernet, Serial
    public Type PortType { get; set; }
    //port address in case of TCP/IP: URL,IP; in case of Serial  COM1
    public string PortAddress { get; set; }
    //port config string: Port speed, parity, stopbits ... example: "9600, N, 8, 1""
    public string PortConfig { get; set; }
    // specifies the Modbus address of the device
    public byte ModbusAddress { get; set; }

    /// <summary>
    /// A TCP port type without a port number gets 2101 appended, so "host" becomes "host:2101". Any
    /// colon already in the address suppresses the default.
    /// </summary>
    public ModbusRTUClient(Type portType, string portAddress, string portConfig, byte modbusAddress)
    {
        //add default port 2101 to selected device
        if (portType.Name.Contains("TCP") && portAddress.IndexOf(":") == -1)
            portAddress = $"{portAddress}:2101";
        
        PortType    = portType;
        PortAddress = portAddress;
        PortConfig  = portConfig;
        ModbusAddress = modbusAddress;
    }

    /// <summary>
    /// Command (03) Read Holding Register, read a single register from specified address
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address</param>
    /// <returns>returns the uint16 value of the readed register, returns null if an error aprears</returns>
    protected ushort? ReadHoldingRegister(ushort addr)
    {
        // A failed block read yields null here rather than an index exception.
        return this.ReadHoldingRegisters(addr, 1)?[0];
    }

    /// <summary>
    /// Command (03) Read Holding Registers, read a block of bocking registers
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address of the block</param>
    /// <param name="count">count of holding registers to read</param>
    /// <returns>returns an array with the uint16 Holding Registers values or null if an error aprears</returns>
    protected ushort[] ReadHoldingRegisters(ushort addr, ushort count)
    {
        // tx command, byte 0: device address, 1: function code, 2/3: start address, 4/5: count, 6/7: crc
        byte[] txByte = new byte[8];
        txByte[0] = ModbusAddress;
        txByte[1] = 0x03;
        // Address and count go out high byte first, so address 0x1234 is sent as 0x12 and then
        // 0x34.
        txByte[2] = (byte)(addr / 256);
        txByte[3] = (byte)(addr % 256);
        txByte[4] = (byte)(count / 256);
        txByte[5] = (byte)(count % 256);
        // The CRC covers bytes 0..5. Its two bytes are stored in BitConverter order, which puts
        // the low byte first on a little-endian host.
        byte[] crc = BitConverter.GetBytes(CRC16.CalcCRC16(txByte, 0, 6));
        txByte[6] = crc[0];
        txByte[7] = crc[1];

        // Expected reply: address, function, byte count, 2 bytes per register and 2 CRC bytes. Two
        // registers give 9 bytes. The read succeeds only when the byte count matches and the
        // address, function code and CRC of the reply are correct.
        byte[] rxByte = this.Tranceive(txByte, 1000, 5 + count * 2);
        if (rxByte != null)
        {
            if (!IsValidReply(rxByte, 0x03))
                return null;
            ushort[] data = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                byte[] regData16le = new byte[2];
                // Register i starts at byte 3 + 2*i. Reversing turns the high-first wire pair into
                // host order, so 0x01 0x2C gives 300 on a little-endian host.
                Array.Copy(rxByte, 3 + 2 * i, regData16le, 0, 2);
                Array.Reverse(regData16le);
                data[i] = BitConverter.ToUInt16(regData16le, 0);
            }
            return data;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Command (04) Read Input Register, read a single register from specified address
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address</param>
    /// <returns>returns the uint16 value of the readed Input register, returns null if an error aprears</returns>
    protected ushort? ReadInputRegister(ushort addr)
    {
        return this.ReadInputRegisters(addr, 1)?[0];
    }

    /// <summary>
    /// Command (04) Read Input Registers, read a block of input registers
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address of the block</param>
    /// <param name="count">count of Input registers to read</param>
    /// <returns>returns an array with the int16 Input Registers values or null if an error aprears</returns>
    protected ushort[] ReadInputRegisters(ushort addr, ushort count)
    {
        // tx command, byte 0: device address, 1: function code, 2/3: start address, 4/5: count, 6/7: crc
        byte[] txByte = new byte[8];
        txByte[0] = ModbusAddress;
        txByte[1] = 0x04;
        txByte[2] = (byte)(addr / 256);
        txByte[3] = (byte)(addr % 256);
        txByte[4] = (byte)(count / 256);
        txByte[5] = (byte)(count % 256);
        byte[] crc = BitConverter.GetBytes(CRC16.CalcCRC16(txByte, 0, 6));
        txByte[6] = crc[0];
        txByte[7] = crc[1];

        byte[] rxByte = this.Tranceive(txByte, 1000, 5 + count * 2);
        if (rxByte != null)
        {
            if (!IsValidReply(rxByte, 0x04))
                return null;
            ushort[] data = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                byte[] regData16le = new byte[2];
                Array.Copy(rxByte, 3 + 2 * i, regData16le, 0, 2);
                Array.Reverse(regData16le);
                data[i] = BitConverter.ToUInt16(regData16le, 0);
            }
            return data;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Command (06) Preset single Register, write preset value to a single register on specified address
    /// </summary>
    /// <param name="addr">Write Address</param>
    /// <param name="value">new Holding Register value</param>
    /// <returns>returns results true or false</returns>
    protected bool PresetSingleRegister(ushort addr, ushort value)
    {
        // tx command, byte 0: device address, 1: function code, 2/3: start address, 4/5: count, 6/7: crc
        byte[] txByte = new byte[8];
        txByte[0] = ModbusAddress;
        txByte[1] = 0x06;
        txByte[2] = (byte)(addr / 256);
        txByte[3] = (byte)(addr % 256);

        // The value is written high byte first, so 300 goes out as 0x01 0x2C. This relies on
        // GetBytes returning the low byte first.
        byte[] regData16be = BitConverter.GetBytes(value);
        txByte[4] = regData16be[1]; 
        txByte[5] = regData16be[0];
        byte[] crc = BitConverter.GetBytes(CRC16.CalcCRC16(txByte, 0, 6));
        txByte[6] = crc[0];
        txByte[7] = crc[1];

        // Any 8-byte reply counts as success.
        return (this.Tranceive(txByte, 1000, 8) != null);  // response size 8
    }

    /// <summary>
    /// Command (16) Preset multiple Registers, write preset value to a multiple register on specified address
    /// </summary>
    /// <param name="addr">Write Address, specifies the start address</param>
    /// <param name="value">array with new Holding Register values</param>
    /// <returns>returns results true or false</returns>
    protected bool PresetMultipleRegisters(ushort addr, ushort[] values)
    {
        // tx command, byte 0: device address, 1: function code, 2/3: start address, 4/5: count, 6: byecount 7.. values, crc[-1]/[-0]
        byte[] txByte = new byte[9 + values.Length * 2];
        txByte[0] = ModbusAddress;
        txByte[1] = 0x10;
        txByte[2] = (byte)(addr / 256);
        txByte[3] = (byte)(addr % 256);
        txByte[4] = (byte)(values.Length / 256);
        txByte[5] = (byte)(values.Length % 256);
        // The byte count is a single byte, so it holds the true size only up to 127 registers.
        txByte[6] = (byte)(values.Length * 2);

        for (int i = 0; i < values.Length; i++)
        {
            byte[] regData16be = BitConverter.GetBytes(values[i]);
            txByte[7 + i * 2] = regData16be[1]; 
            txByte[8 + i * 2] = regData16be[0];
        }
        // The CRC spans everything but the last two bytes. Two values make a 13-byte frame with
        // the CRC taken over the first 11.
        byte[] crc = BitConverter.GetBytes(CRC16.CalcCRC16(txByte, 0, txByte.Length - 2));
        txByte[txByte.Length - 2] = crc[0];
        txByte[txByte.Length - 1] = crc[1];

        return (this.Tranceive(txByte, 1000, 8) != null); // response size 8
    }

    /// <summary>
    /// internal Method to tranceive the bytes, open port, send command, read response, close port
    /// </summary>
    /// <param name="cmd">bytearray tx command</param>
    /// <param name="timeout">in ms, atfer awaiting rx response in total</param>
    /// <param name="readCount">count of bytes to read</param>
    /// <returns>returns rx response byte array</returns>
    private byte[] Tranceive(byte[] cmd, int timeout, int readCount)
    {
        // Starting at -1 means the finally block closes the port only when Open returned a
        // positive channel.
        int chan = -1;
        try {
            // The port is opened, configured and closed on every request, so nothing stays
            // connected between calls.
            if ((chan = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 100)) <= 0)
                return null;

            wDevicePortable.PortDriver.Port.Config(chan, PortConfig);
            wDevicePortable.PortDriver.Port.Write(chan, cmd);

            byte[] response = new byte[readCount];
            if (wDevicePortable.PortDriver.Port.Read(chan, ref response, timeout) != readCount)
                return null;
            else
                return response;
        } catch {
            // Any exception from the port driver becomes null, so callers see every failure only
            // as null or false.
            return null;
        }
        finally {
            if (chan > 0)
                wDevicePortable.PortDriver.Port.Close(chan);
        }
    }

    /// <summary>
    /// A read reply counts only when it comes from this unit, answers the function code and ends in its own CRC.
    /// </summary>
    private bool IsValidReply(byte[] rxByte, byte functionCode)
    {
        byte[] rxCrc = BitConverter.GetBytes(CRC16.CalcCRC16(rxByte, 0, rxByte.Length - 2));
        return rxByte[0] == ModbusAddress && rxByte[1] == functionCode &&
            rxCrc[0] == rxByte[rxByte.Length - 2] && rxCrc[1] == rxByte[rxByte.Length - 1];
    }
}
