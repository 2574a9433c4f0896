/*
 * Driver for a particle counter reached over Modbus RTU at 9600 baud, 8N1, whose identification,
 * counter settings and counts sit in holding registers. Each read returns null when the underlying
 * register read yields null. Each write returns the bool from PresetSingleRegister. Two-register
 * counts are built with the first register as the high word. The status register is wrapped in
 * Status, which decodes single bits.
 */
using System;
using System.Linq;
using System.Text;

using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.ParticleCounter
{
    public class AiryP231 : ModbusRTUClient
    {
        public AiryP231(System.Type portType, string portAddress, byte modbusAddress = 0x01)
            : base(portType, portAddress, "9600,n,8,1", modbusAddress)
        {
        }

        /// <summary>
        /// True only when registers 19-20 decode, after trimming, to exactly "P231"; a failed read
        /// gives null and so false.
        /// </summary>
        public bool Identify()
        {
            return object.Equals(this.ReadProductName(), "P231");
        }

        /// <summary>
        /// Builds the number from text: the digits in the product name, right-padded with '0' to at
        /// least four characters, followed by the product ID in decimal. For name digits "12" and
        /// ID 345 this gives "1200" + "345", that is 1200345. A concatenation too large for a uint
        /// fails TryParse and yields null, as does a failed read of either register.
        /// </summary>
        public uint? ReadSerial()
        {
            string prodName = ReadProductName();
            ushort? prodId = ReadProductID();
            if (prodName is not null && prodId is not null)
            {
                string sn = new string(prodName.ToCharArray().Where(c => char.IsDigit(c)).ToArray());
                sn = sn.PadRight(4, '0');
                string conSn = $"{sn}{prodId}";
                uint val = 0;
                if (uint.TryParse(conSn, out val))
                {
                    return val;
                }
            }
            return null;
        }

        public Status ReadStatus()
        {
            ushort? val = this.ReadHoldingRegister(15);
            if (val is not null)
            {
                return new Status(val.Value);
            }
            return null;
        }

        public byte? ReadAddress()
        {
            // Convert.ToByte throws OverflowException if the register holds more than 255.
            var ret = ReadHoldingRegister(102);
            if (ret is not null)
            {
                return Convert.ToByte(ret.Value);
            }
            return null;
        }

        public string ReadProductName()
        {
            // The two registers carry the name as four bytes in the order GetModbusBytes gives
            // them, decoded as UTF-8 and trimmed.
            ushort[] words = ReadHoldingRegisters(19, 2);
            if (words is not null)
            {
                byte[] b = words.SelectMany(w => w.GetModbusBytes()).ToArray();
                return Encoding.UTF8.GetString(b).Trim();
            }
            return null;
        }

        public ushort? ReadProductID()
        {
            var ret = ReadHoldingRegister(23);
            if (ret is not null)
            {
                return ret.Value;
            }
            return null;
        }

        public ushort? ReadSampleTime()
        {
            var ret = ReadHoldingRegister(17);
            if (ret is not null)
            {
                return ret.Value;
            }
            return null;
        }

        public bool WriteSampleTime(ushort sampleTime)
        {
            return PresetSingleRegister(17, sampleTime);
        }

        public ushort? ReadHoldTime()
        {
            var ret = ReadHoldingRegister(18);
            if (ret is not null)
            {
                return ret.Value;
            }
            return null;
        }

        public bool WriteHoldTime(ushort holdTime)
        {
            return PresetSingleRegister(18, holdTime);
        }

        public uint? ReadCount1()
        {
            ushort[] words = ReadHoldingRegisters(11, 2);
            //低Word右高Byte、高Word左低Byte
            if (words is not null)
            {
                // Reversing puts register 12 first, so on a little-endian host it forms the low 16
                // bits: registers [0x0001, 0x0002] become 0x00010002, that is 65538.
                Array.Reverse(words);
                byte[] bytes = words.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
                return BitConverter.ToUInt32(bytes, 0);
            }
            return null;
        }

        /// <summary>
        /// Same word swap and byte order as ReadCount1.
        /// </summary>
        public uint? ReadCount2()
        {
            // Registers 13-14, combined the same way as registers 11-12.
            ushort[] words = ReadHoldingRegisters(13, 2);
            //低Word右高Byte、高Word左低Byte
            if (words is not null)
            {
                Array.Reverse(words);
                byte[] bytes = words.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
                return BitConverter.ToUInt32(bytes, 0);
            }
            return null;
        }

        public ushort? ReadCountDown()
        {
            var ret = ReadHoldingRegister(25);
            if (ret is not null)
            {
                return ret.Value;
            }
            return null;
        }

        public bool? ReadStartStopCounter()
        {
            ushort? val = this.ReadHoldingRegister(101);
            if (val is not null)
            {
                // Any nonzero value in register 101 reads as true.
                return val.Value != 0;
            }
            return null;
        }

        public bool WriteStartStopCounter(bool start)
        {
            // Only 1 or 0 is ever written to register 101.
            ushort wVal = (ushort)(start ? 1 : 0);
            return PresetSingleRegister(101, wVal);
        }

        /// <summary>
        /// Wraps the raw value of register 15. The properties test bits 0, 4, 5, 6 and 7 only;
        /// other bits are never read.
        /// </summary>
        public class Status
        {
            private ushort _Status;

            public bool SampleReady
            {
                get
                {
                    return (_Status & 0x01) != 0;
                }
            }
            public bool CounterMode
            {
                get
                {
                    return (_Status & (0x01 << 4)) != 0;
                }
            }
            public bool CountingStatus
            {
                get
                {
                    return (_Status & (0x01 << 5)) != 0;
                }
            }
            public bool VacumPressureFailure
            {
                get
                {
                    return (_Status & (0x01 << 6)) != 0;
                }
            }
            public bool SensorFailure
            {
                get
                {
                    return (_Status & (0x01 << 7)) != 0;
                }
            }
            public Status(ushort status)
            {
                this._Status = status;
            }
        }
    }
}
