using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Modbus;

/// <summary>
/// Modbus TCP Client
/// The Data Format is Big-Endian
/// </summary>
public class ModbusTCPClient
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
    /// A TCP port type without a port number gets 502 appended, so "host" becomes "host:502".
    /// </summary>
    public ModbusTCPClient(Type portType, string portAddress, string portConfig, byte modbusAddress)
    {
        //add default port 502 to selected device
        if (portType.Name.Contains("TCP") && portAddress.IndexOf(":") == -1)
            portAddress = $"{portAddress}:502";
        
        PortType    = portType;
        PortAddress = portAddress;
        PortConfig  = portConfig;
        ModbusAddress = modbusAddress;
    }

    /// <summary>
    /// Only opens and closes the port and sends no request, so success says nothing about the
    /// Modbus address. Exceptions give false.
    /// </summary>
    public bool TestConnection()
    {
        bool connectOk = false;
        int chan = -1;
        try
        {
            if ((chan = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                connectOk = true;
        }catch{
        }
        finally
        {
            if (chan > 0)
                wDevicePortable.PortDriver.Port.Close(chan);
        }
        return connectOk;
    }

    /// <summary>
    /// Command (01) Read Coil, read a single register from specified address
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address</param>
    /// <returns>returns the uint16 value of the readed register, returns null if an error aprears</returns>
    protected byte? ReadCoil(ushort addr)
    {
        // Returns the first packed status byte. By the Modbus layout, bit 0 holds the coil at
        // addr.
        return this.ReadCoil(addr, 1)?[0];
    }

    /// <summary>
    /// Command (01) Read Discrete Inputs, read a block of discrete inputs
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address of the block</param>
    /// <param name="count">count of holding registers to read</param>
    /// <returns>returns an array with the uint16 Holding Registers values or null if an error aprears</returns>
    protected byte[] ReadCoil(ushort addr, ushort count)
    {
        byte[] command = GetReadCommandBytes(0x01, addr, count);
        // The 9-byte prefix is the 7-byte header plus function code and byte count, followed by
        // one byte per 8 bits rounded up. A count of 10 gives 9 + 2 = 11 bytes.
        int responseDataBytes = 9 + ((count - 1) / 8 + 1);
        byte[] resp = Tranceive(command, 1000, responseDataBytes);
        if (resp != null)
            return SubArray(resp, 9, resp.Length -9);
        else
            return null;
    }

    /// <summary>
    /// Command (02) Read Discrete Input, read a single register from specified address
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address</param>
    /// <returns>returns the uint16 value of the readed register, returns null if an error aprears</returns>
    protected byte? ReadDiscrete(ushort addr)
    {
        return this.ReadDiscrete(addr, 1)?[0];
    }

    /// <summary>
    /// Command (02) Read Coil, read a block of discrete inputs
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address of the block</param>
    /// <param name="count">count of holding registers to read</param>
    /// <returns>returns an array with the uint16 Holding Registers values or null if an error aprears</returns>
    protected byte[] ReadDiscrete(ushort addr, ushort count)
    {
        byte[] command = GetReadCommandBytes(0x02, addr, count);
        // Same sizing as for coils: 9-byte prefix plus one byte per 8 inputs rounded up.
        int responseDataBytes = 9 + ((count - 1) / 8 + 1);
        byte[] resp = Tranceive(command, 1000, responseDataBytes);
        if (resp != null)
            return SubArray(resp, 9, resp.Length -9);
        else
            return null;
    }

    /// <summary>
    /// Command (03) Read Holding Register, read a single register from specified address
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address</param>
    /// <returns>returns the uint16 value of the readed register, returns null if an error aprears</returns>
    protected ushort? ReadHoldingRegister(ushort addr)
    {
        return this.ReadHoldingRegisters(addr, 1)?[0];
    }

    /// <summary>
    /// Command (03) Read Holding Registers, read a block of bocking registers
    /// </summary>
    /// <param name="addr">Read Address, specifies the start address of the block</param>
    /// <param name="length">length of holding registers to read</param>
    /// <returns>returns an array with the uint16 Holding Registers values or null if an error aprears</returns>
    protected ushort[] ReadHoldingRegisters(ushort addr, ushort length)
    {
        byte[] command = GetReadCommandBytes(0x03, addr, length);
        // 9-byte prefix plus 2 bytes per register, so reading 4 registers expects 17 bytes.
        int responseDataLength = 9 + 2 * length;

        byte[] resp = Tranceive(command, 1000, responseDataLength);
        return GetResponseData(resp, length);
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
    /// <param name="length">length of Input registers to read</param>
    /// <returns>returns an array with the int16 Input Registers values or null if an error aprears</returns>
    protected ushort[] ReadInputRegisters(ushort addr, ushort length)
    {
        byte[] command = GetReadCommandBytes(0x04, addr, length);
        int responseDataLength = 9 + 2 * length;

        byte[] resp = Tranceive(command, 1000, responseDataLength);
        return GetResponseData(resp, length);
    }

    /// <summary>
    /// Command (05) Write Single Coil, write preset memory bit to a single memory bit on specified address
    /// </summary>
    /// <param name="addr">Write Address</param>
    /// <param name="value">new Holding Register value, 0=false 1=true</param>
    /// <returns>returns results true or false</returns>
    protected bool WriteCoil(ushort addr, ushort value)
    {
        byte[] command = null;
        using (MemoryStream ms = new MemoryStream())
        {
            // The transaction identifier is fixed at 1 for every request. The echo check below
            // therefore needs the device to return exactly 1.
            ms.WriteByte(0x00);
            ms.WriteByte(0x01);

            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            // The length field of 6 counts the unit id, the function code and two 2-byte fields.
            byte[] dummyData = BitConverter.GetBytes((UInt16)0x06);
            ms.WriteByte(dummyData[1]);
            ms.WriteByte(dummyData[0]);

            ms.WriteByte(ModbusAddress);

            ms.WriteByte(0x05);

            byte[] newAddress = BitConverter.GetBytes(addr);
            ms.WriteByte(newAddress[1]);
            ms.WriteByte(newAddress[0]);

            byte[] coilData = BitConverter.GetBytes((ushort)(value != 0 ? 0xFF00 : 0x0000));
            ms.WriteByte(coilData[1]);
            ms.WriteByte(coilData[0]);

            command = ms.ToArray();
        }

        byte[] resp = Tranceive(command, 1000, 12);
        // The reply to a single-coil write echoes the request. Success requires all 12 reply bytes
        // to equal the command, including the header.
        if (resp != null && command.SequenceEqual(resp))
            return true;
        else
            return false;
    }

    /// <summary>
    /// Command (06) Preset single Register, write preset value to a single register on specified address
    /// </summary>
    /// <param name="addr">Write Address</param>
    /// <param name="value">new Holding Register value</param>
    /// <returns>returns results true or false</returns>
    protected bool PresetSingleRegister(ushort addr, ushort value)
    {
        byte[] command = null;
        using (MemoryStream ms = new MemoryStream())
        {
            ms.WriteByte(0x00);
            ms.WriteByte(0x01);

            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            byte[] dummyData = BitConverter.GetBytes((UInt16)0x06);
            ms.WriteByte(dummyData[1]);
            ms.WriteByte(dummyData[0]);

            ms.WriteByte(ModbusAddress);

            ms.WriteByte(0x06);

            byte[] newAddress = BitConverter.GetBytes(addr);
            ms.WriteByte(newAddress[1]);
            ms.WriteByte(newAddress[0]);

            byte[] data = BitConverter.GetBytes(value);
            ms.WriteByte(data[1]);
            ms.WriteByte(data[0]);

            command = ms.ToArray();
        }

        // Success means 12 bytes arrived; their content is not compared.
        byte[] resp = Tranceive(command, 1000, 12);
        if (resp != null)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Command (16) Preset multiple Registers, write preset value to a multiple register on specified address
    /// </summary>
    /// <param name="addr">Write Address, specifies the start address</param>
    /// <param name="values">array with new Holding Register values</param>
    /// <returns>returns results true or false</returns>
    protected bool PresetMultipleRegisters(ushort addr, ushort[] values)
    {
        byte[] command = null;
        using (MemoryStream ms = new MemoryStream())
        {
            ms.WriteByte(0x00);
            ms.WriteByte(0x01);

            ms.WriteByte(0x00);
            ms.WriteByte(0x00);

            // The length counts the unit id, function, address (2), quantity (2) and byte count
            // (1), which makes 7, plus 2 per value. Three values give 13. Only the low two of the
            // four int bytes are sent.
            byte[] dummyLength = BitConverter.GetBytes(7 + values.Length * 2);
            ms.WriteByte(dummyLength[1]);
            ms.WriteByte(dummyLength[0]);

            ms.WriteByte(ModbusAddress);

            ms.WriteByte(0x10);

            byte[] regAddress = BitConverter.GetBytes(addr);
            ms.WriteByte(regAddress[1]);
            ms.WriteByte(regAddress[0]);
            byte[] quantity = BitConverter.GetBytes((UInt16)values.Length);
            ms.WriteByte(quantity[1]);
            ms.WriteByte(quantity[0]);
            // The byte count is a single byte, so it is correct only up to 127 registers.
            ms.WriteByte((byte)(values.Length * 2));
            for (int i = 0; i < values.Length; i++)
            {
                byte[] data = BitConverter.GetBytes(values[i]);
                ms.WriteByte(data[1]);
                ms.WriteByte(data[0]);
            }

            command = ms.ToArray();
        }

        // The reply to function 16 is 12 bytes: the 7-byte header, the function code, then address
        // and quantity.
        byte[] resp = Tranceive(command, 1000, 12);
        if (resp != null)
            return true;
        else
            return false;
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
        // Starting at -1 means the port is closed only when Open returned a positive channel. Any
        // exception yields null.
        int chan = -1;
        try
        {
            if ((chan = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 100)) <= 0)
                return null;

            wDevicePortable.PortDriver.Port.Config(chan, this.PortConfig);
            wDevicePortable.PortDriver.Port.Write(chan, cmd);

            byte[] response = new byte[readCount];
            if (wDevicePortable.PortDriver.Port.Read(chan, ref response, timeout) != readCount)
                return null;
            else
                return response;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (chan > 0)
                wDevicePortable.PortDriver.Port.Close(chan);
        }
    }

    /// <summary>
    /// Builds the 12-byte read request: the 7-byte header, then unit id, function, address and
    /// quantity, with 16-bit fields high byte first.
    /// </summary>
    private byte[] GetReadCommandBytes(byte command, ushort addr, ushort lenght)
    {
        byte[] commandBytes = null;
        using (MemoryStream ms = new MemoryStream())
        {
            //header:  Transaction Identifier (2 bytes), Protocol Identifier (2 bytes), Length Bytes (2 byte), 
            ms.WriteByte(0x00);
            ms.WriteByte(0x01);

            ms.WriteByte(0x00);
            ms.WriteByte(0x00);

            // Length 6 counts the unit id, the function code, the 2-byte address and the 2-byte
            // quantity.
            byte[] dummyData = BitConverter.GetBytes((UInt16)6);
            ms.WriteByte(dummyData[1]);
            ms.WriteByte(dummyData[0]);

            //Modbus Address
            ms.WriteByte(this.ModbusAddress);
            //Function Code
            ms.WriteByte(command);
            //Read Address
            byte[] addrAddress = BitConverter.GetBytes(addr);
            ms.WriteByte(addrAddress[1]);
            ms.WriteByte(addrAddress[0]);
            //Quantity
            byte[] lenAddress = BitConverter.GetBytes(lenght);
            ms.WriteByte(lenAddress[1]);
            ms.WriteByte(lenAddress[0]);

            commandBytes = ms.ToArray();
        }
        return commandBytes;
    }

    private ushort[] GetResponseData(byte[] resp, ushort length)
    {
        if (resp != null)
        {
            ushort[] data = new ushort[length];
            for (int i = 0; i < data.Length; i++)
            {
                // Register data starts after the header, function code and byte count. Each pair
                // is swapped, so 0x01 0x2C gives 300 on a little-endian host.
                int start = 9 + i * 2;
                byte[] regData = new byte[] { resp[start + 1], resp[start] };
                data[i] = BitConverter.ToUInt16(regData, 0);
            }
            return data;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Array.Copy throws when index + length runs past the end of data.
    /// </summary>
    public T[] SubArray<T>(T[] data, int index, int length)
    {
        T[] result = new T[length];
        Array.Copy(data, index, result, 0, length);
        return result;
    }
}
