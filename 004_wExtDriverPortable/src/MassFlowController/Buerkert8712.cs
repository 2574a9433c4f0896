/*
 * Talks to a mass flow controller over a serial or TCP port, which it opens, configures at
 * 9600,n,8,1 and closes for each exchange. All public exchanges and the background ramp share one
 * write lock, so an instance never has two frames in flight. Frames end in an XOR checksum and
 * carry floats with their bytes reversed. Setpoint holds the last value the device answered to and
 * is where stepwise ramps start.
 */
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.MassFlowController;

public class Buerkert8712
{
    //Type of portdriver Ethernet, Serial
    public Type PortType { get; set; }
    //port address in case of TCP/IP: URL,IP; in case of Serial  COM1
    public string PortAddress { get; set; }
    // Name of FlowController
    public string Name { get; set; }
    // specifies the Buerkert Setpoint
    public float Setpoint { get; set; }

    /// <summary>
    /// Each exchange waits up to 1 s for this lock and returns null or false without sending if it
    /// cannot get it. The lock is non-recursive, so TransmitSetPoint must not take it itself.
    /// </summary>
    private ReaderWriterLockSlim _Lock;

    public Buerkert8712(Type portType, string portAddress)
    {
        PortType = portType;
        PortAddress = portAddress;
        this._Lock = new ReaderWriterLockSlim();
    }

    public bool Identify()
    {
        // Any 22-byte set-point reply counts as identification; the value in the reply is not
        // checked.
        return this.ReadSetPoint().HasValue;
    }

    public float? ReadFlow()
    {
        float? ret = null;
        if (_Lock.TryEnterWriteLock(1000))
        {
            try{
                byte[] txByte = new byte[7] { 0xFF, 0xFF, 2, 0x81, 0x01, 0x00, 0x00 };
                Byte crc = 0x00;
                // The XOR of bytes 2..5 goes into the last byte and the two leading bytes are
                // skipped, so 2^0x81^0x01^0x00 gives 0x82.
                for (int i = 2; i <= txByte.Length - 2; i++)
                    crc ^= txByte[i];
                txByte[txByte.Length - 1] = crc;

                byte[] rxByte = this.Tranceive(txByte, 14);
                if (rxByte != null)
                {
                    byte[] data = new byte[4];
                    // Bytes 9..12 are copied in reverse order before conversion.
                    data[0] = rxByte[12];
                    data[1] = rxByte[11];
                    data[2] = rxByte[10];
                    data[3] = rxByte[9];
                
                    ret = BitConverter.ToSingle(data, 0);
                }
            }
            finally{
                _Lock.ExitWriteLock();
            }
        }
        return ret;
    }

    public float? ReadSetPoint()
    {
        float? ret = null;
        if (_Lock.TryEnterWriteLock(1000))
        {
            try{
                byte[] txByte = new byte[7] { 0xFF, 0xFF, 2, 0x81, 0x03, 0x00, 0x00 };
                Byte crc = 0x00;
                for (int i = 2; i <= txByte.Length - 2; i++)
                    crc ^= txByte[i];
                txByte[txByte.Length-1] = crc;

                // Tranceive returns null unless exactly 22 bytes arrive, and the value comes from
                // bytes 18..21 in reverse order; this read does not update Setpoint.
                byte[] rxByte = this.Tranceive(txByte, 22);
                if (rxByte != null)
                {
                    if (rxByte.Length < 22) 
                        return null;

                    byte[] data = new byte[4];
                    data[0] = rxByte[21];
                    data[1] = rxByte[20];
                    data[2] = rxByte[19];
                    data[3] = rxByte[18];

                    ret = BitConverter.ToSingle(data, 0);
                }
            }
            finally{
                _Lock.ExitWriteLock();
            }
        }
        return ret;
    }

    public bool WriteSetPoint(float value)
    {
        bool retval = false;
        if (_Lock.TryEnterWriteLock(1000))
        {
            try{
                retval = this.TransmitSetPoint(value);
            }
            finally{
                _Lock.ExitWriteLock();
            }
        }
        return retval;
    }

    public void WriteSetpointStepwise(float value)
    {
        // The ramp runs on a thread-pool task and this call returns at once, so the caller gets no
        // result and any range exception stays inside the task.
        Task task = new Task(() => {
            this.WriteSetpointAsync(value);
        });
        task.Start();
    }

    private void WriteSetpointAsync(float value)
    {
        if (_Lock.TryEnterWriteLock(1000))
        {
            try{
                int abortValue = 10;
                // The ramp takes at most 10 steps of up to 10 units, each followed by 1 s; going
                // from Setpoint 20 to 45 it sends 30, 40, 45. Setpoint advances only on a reply
                // and starts at 0 on a new instance.
                while (Math.Abs(Setpoint - value) > 0.01 && abortValue-- > 0)
                {
                    float nextValue = value;
                    if (value > Setpoint)
                    {
                        nextValue = Setpoint + (Math.Min(10, (value - Setpoint)));
                    }
                    else if (value < Setpoint)
                    {
                        nextValue = Setpoint - (Math.Min(10, (Setpoint - value)));
                    }
                    this.TransmitSetPoint(nextValue);
                    Task.Delay(1000).Wait();
                }
            }
            finally{
                _Lock.ExitWriteLock();
            }
        }
    }

    private bool TransmitSetPoint(float value)
    {
        // Out-of-range values throw before anything is sent, and the caller's finally block still
        // releases the lock.
        if (value < 0 | value > 100)
        {
            throw new Exception("Flow Setpoint Value out of Range (0..100)");
        }

        byte[] txByte = new byte[12] { 0xFF, 0xFF, 2, 0x81, 0x92, 5, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };

        byte[] data = BitConverter.GetBytes(value);
        // The float's bytes go into positions 7..10 in reverse order, and bytes 2..10 are XORed
        // into byte 11.
        txByte[7] = data[3]; txByte[8] = data[2]; txByte[9] = data[1]; txByte[10] = data[0];

        Byte crc = 0x00;
        for (int i = 2; i <= 10; i++)
            crc ^= txByte[i];
        txByte[11] = crc;

        byte[] rxByte = null;
        // Up to three attempts are made, with 250 ms between them and no pause after the last; any
        // 14-byte reply counts as accepted.
        for (int retry = 0; retry < 3; retry++)
        {
            rxByte = this.Tranceive(txByte, 14);
            if (rxByte != null)
            {
                this.Setpoint = value;
                break;
            }
            else
            {
                // Pause before next try
                if (retry < 2)
                    Task.Delay(250).Wait();
            }
        }
        return (rxByte != null);
    }

    private byte[] Tranceive(byte[] command, int respLength)
    {
        int chan = 0;
        try {
            // Any exception, a failed open or a read count other than respLength gives null, and
            // the port is closed whenever it was opened.
            chan = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 200);
            if (chan > 0)
            {
                wDevicePortable.PortDriver.Port.Config(chan, "9600,n,8,1");
                wDevicePortable.PortDriver.Port.Write(chan, command);

                byte[] response = new byte[respLength];
                if (wDevicePortable.PortDriver.Port.Read(chan, ref response, 1000) == respLength)
                {
                    return response;
                }
            }
            return null;
        } catch {
            return null;
        }
        finally {
            if (chan > 0)
                wDevicePortable.PortDriver.Port.Close(chan);
        }
    }
}
