/*
 * Drives a flow sensor over Modbus RTU at 9600 baud, 8N1, mapping each reading or setting to fixed
 * holding-register addresses of the base client. Each read method issues one or two register reads
 * and returns null when a read returns null. Write methods return the base client's success flag.
 * Multi-register values are rebuilt by splitting each 16-bit word into bytes with BitConverter
 * (host byte order, first register first), then decoding text, floats or packed dates from that
 * byte run. The nested AF1OutputConfig maps a 12-register block to properties and back, and both
 * output channels share it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;

namespace wExtDriverPortable.FlowSensor
{
    /// <summary>
    /// See Manual: AF1_MX2_SP.pdf
    /// </summary>
    public class AF1 : Modbus.ModbusRTUClient
    {

        #region Constructor
        /// <summary>
        /// The line settings string is fixed; modbusAddress defaults to slave 1.
        /// </summary>
        public AF1(Type portType, string portAddress, byte modbusAddress=1) : base(portType, portAddress, "9600,n,8,1", modbusAddress) {}
        #endregion

        #region Public Interface
        public string ReadSerial()
        {
            // Reads 8 registers (16 bytes) starting at 48.
            ushort[] res = ReadHoldingRegisters(48, 8);
            // Bytes of value 0 and 255 are dropped before UTF-8 decoding, so padding in unused
            // registers does not reach the string; the result is then trimmed.
            if (res != null) return Encoding.UTF8.GetString(res.SelectMany(w => { return BitConverter.GetBytes(w); }).Where(b => b != 0 && b != 255).ToArray()).Trim();
            return null;
        }
        public string ReadVersion()
        {
            // Same decoding as ReadSerial, over 5 registers (10 bytes) starting at 64.
            ushort[] res = ReadHoldingRegisters(64, 5);
            if (res != null) return Encoding.UTF8.GetString(res.SelectMany(w => { return BitConverter.GetBytes(w); }).Where(b => b != 0 && b != 255).ToArray()).Trim();
            return null;
        }
        public byte? ReadAddress()
        {
            ushort? res = ReadHoldingRegister(76);
            // Convert.ToByte throws OverflowException if the register holds more than 255.
            if (res != null) return Convert.ToByte(res.Value);
            return null;
        }
        public Baudrate? ReadBaudrate()
        {
            ushort? res = ReadHoldingRegister(78);
            // The (byte) cast keeps only the low 8 bits; a value with no matching member still
            // becomes an enum value without error.
            if (res != null) return (Baudrate?)(byte)res.Value;
            return null;
        }
        public Datatype? ReadDatatype()
        {
            ushort? res = ReadHoldingRegister(80);
            if (res.HasValue) return (Datatype?)(byte)res.Value;
            return null;
        }
        public bool WriteAddress(byte addr)
        {
            // On a little-endian host this word equals addr, e.g. 5 becomes 0x0005; the baud rate
            // and data type writes use the same pattern.
            ushort val = BitConverter.ToUInt16(new byte[] { addr, 0x00 }, 0);
            return PresetSingleRegister(76, val);
        }
        public bool WriteBaudrate(Baudrate baud)
        {
            ushort val = BitConverter.ToUInt16(new byte[] { (byte)baud, 0x00 }, 0);
            // Writes the enum's ordinal, e.g. B38400 writes 2.
            return PresetSingleRegister(78, val);
        }
        public bool WriteDataType(Datatype datatype)
        {
            ushort val = BitConverter.ToUInt16(new byte[] { (byte)datatype, 0x00 }, 0);
            return PresetSingleRegister(80, val);
        }
        public float? ReadFlow()
        {
            // Two registers at 1024 form one 32-bit float: BitConverter.ToSingle reads the four
            // bytes of both words, first register first.
            ushort[] res = ReadHoldingRegisters(1024, 2);
            if (res != null) return BitConverter.ToSingle(res.SelectMany(w => { return BitConverter.GetBytes(w); }).ToArray(), 0);
            return null;
        }
        public float? ReadTemperature()
        {
            // Same two-register float layout as ReadFlow, at address 1044.
            ushort[] res = ReadHoldingRegisters(1044, 2);
            if (res != null) return BitConverter.ToSingle(res.SelectMany(w => { return BitConverter.GetBytes(w); }).ToArray(), 0);
            return null;
        }
        public AF1OutputConfig ReadOut1Configuration()
        {
            // Output 1 occupies registers 82 to 93; Deserialize needs all 12 values.
            ushort[] res = ReadHoldingRegisters(82, 12);
            if (res != null)
            {
                AF1OutputConfig out1 = new AF1OutputConfig();
                out1.Deserialize(res);
                return out1;
            }
            return null;
        }
        public AF1OutputConfig ReadOut2Configuration()
        {
            // Output 2 occupies registers 106 to 117, with the same layout as output 1.
            ushort[] res = ReadHoldingRegisters(106, 12);
            if (res != null)
            {
                AF1OutputConfig out2 = new AF1OutputConfig();
                out2.Deserialize(res);
                return out2;
            }
            return null;
        }
        public DateTime? ReadCalibrationDate()
        {
            // The year comes from 636 and day/month from 638, in two separate requests.
            ushort? av = ReadHoldingRegister(636);
            ushort? bv = ReadHoldingRegister(638);
            if (av != null && bv != null)
            {
                byte[] bvb = BitConverter.GetBytes(bv.Value);
                // On a little-endian host the low byte is the day and the high byte the month,
                // e.g. 0x0C1F gives 31 December. DateTime throws ArgumentOutOfRangeException if
                // the registers hold an invalid date.
                return new DateTime(av.Value, bvb[1], bvb[0]);
            }
            return null;
        }
        public List<float[]> ReadAdjustTable()
        {
            // 20 registers per axis give 40 bytes, i.e. ten four-byte floats: x values from 556, y
            // values from 596.
            ushort[] xvals = ReadHoldingRegisters(556, 20);
            ushort[] yvals = ReadHoldingRegisters(596, 20);
            if (xvals != null && yvals != null)
            {
                byte[] xbytes = xvals.SelectMany<ushort,byte>((wrd) => { return BitConverter.GetBytes(wrd); }).ToArray();
                byte[] ybytes = yvals.SelectMany<ushort, byte>((wrd) => { return BitConverter.GetBytes(wrd); }).ToArray();
                List<float[]> points = new List<float[]>();
                for (int i = 0; i < 10; i++)
                {
                    float x = BitConverter.ToSingle(xbytes, i*4);
                    float y = BitConverter.ToSingle(ybytes, i*4);
                    // Slots where either coordinate is NaN are skipped, so the list can hold fewer
                    // than 10 points. An empty list still means both reads succeeded, unlike null.
                    if (!float.IsNaN(x) & !float.IsNaN(y))
                    {
                        points.Add(new float[] { x, y });
                    }
                }
                return points;
            }
            return null;
        }
        /// <summary>
        /// Updates register values with selected settings (see ReadOut1Configuration)
        /// </summary>
        /// <param name="cfg">Settings</param>
        public bool WriteOut1Configuration(AF1OutputConfig cfg)
        {
            ushort[] data = cfg.Serialize();
            // Writes all 12 words back from 82, in the same layout ReadOut1Configuration reads.
            return PresetMultipleRegisters(82, data);
        }
        /// <summary>
        /// Updates register values with selected settings (see ReadOut2Configuration)
        /// </summary>
        /// <param name="cfg">Settings</param>
        public bool WriteOut2Configuration(AF1OutputConfig cfg)
        {
            ushort[] data = cfg.Serialize();
            return PresetMultipleRegisters(106, data);
        }
        public bool EnableSpecialWriteAccess()
        {
            // Writes two fixed words to register 768 (256 * 3), the same register
            // AcquireAdjustPoint and the clear methods use for their command words.
            return PresetMultipleRegisters(256 * 3, new ushort[] { 769, 3679 });
        }
        public bool WriteCalibrationDate(DateTime calDate)
        {
            ushort y = Convert.ToUInt16(calDate.Year);
            byte d = Convert.ToByte(calDate.Day);
            byte m = Convert.ToByte(calDate.Month);
            ushort dm = System.BitConverter.ToUInt16(new byte[] { d, m }, 0);
            // The year goes to 636 and day/month to 638, packed as ReadCalibrationDate unpacks
            // them. The && skips the second write if the first fails, which can leave only the
            // year updated.
            return PresetMultipleRegisters(636, new ushort[] { y }) && PresetMultipleRegisters(638, new ushort[] { dm });
        }
        public bool AcquireAdjustPoint(float value)
        {
            ushort[] data = new ushort[2];
            // Command word 0x0902 goes to 768, with the scaled value in the following register.
            data[0] = 0x0900+2;
            // The value is sent as signed hundredths, e.g. 12.34 becomes 1234 and -0.5 becomes
            // 0xFFCE. Convert.ToInt16 rounds and throws OverflowException outside about ±327.67.
            data[1] = BitConverter.ToUInt16(BitConverter.GetBytes(Convert.ToInt16(value * 100.0f)), 0);
            return PresetMultipleRegisters(768, data);
        }
        public bool ClearAdjustPoint(byte index)
        {
            ushort[] data = new ushort[2];
            // Command word 0x0901 followed by the point index selects one adjust point to clear.
            data[0] = 0x0901;
            data[1] = index;
            return PresetMultipleRegisters(768, data);
        }
        public bool ClearAdjustTable()
        {
            ushort[] data = new ushort[2];
            data[0] = 0x0901;
            // Only 0xFFFF in place of an index separates clearing the whole table from
            // ClearAdjustPoint.
            data[1] = 0xFFFF;
            return PresetMultipleRegisters(768, data);
        }
        #endregion // Public Interface

        #region Private Functions
        #endregion  // Private Functions

        #region Public Types
        /// <summary>
        /// Baudrate of the instrument
        /// </summary>
        public enum Baudrate : byte
        {
            /// <summary>
            /// The register stores this ordinal, not the baud rate itself.
            /// </summary>
            B9600 = 0,
            B19200 = 1,
            B38400 = 2,
            B57600 = 3,
            B115200 = 4,
        }
        /// <summary>
        /// Data format of the instrument
        /// </summary>
        public enum Datatype : byte
        {
            /// <summary>
            /// 8 bits, no parity, 1 bit stop
            /// </summary>
            N81 = 0,
            /// <summary>
            /// 8 bits, no parity, 2 bit stop
            /// </summary>
            N82 = 1,
            /// <summary>
            /// The remaining ordinals are written to register 80 unchanged by WriteDataType.
            /// </summary>
            E81 = 2,
            E82 = 3,
            O81 = 4,
            O82 = 5,
        }
        /// <summary>
        /// Holds one output channel's 12 registers in order; Deserialize and Serialize use the same
        /// index order, so a read, edit and write round-trips.
        /// </summary>
        public class AF1OutputConfig
        {
            public enum TypeSelection : ushort
            {
                Voltage = 0,
                Current = 1,
            }
            public enum QuantitySelection : ushort
            {
                Flow = 0,
                Temperature = 1,
                None = 2,
                BoardTemp = 3,
                CTAVolt = 4
            }
            public TypeSelection Type { get; set; }
            public ushort RangeUpper { get; set; }
            public ushort RangeLower { get; set; }
            public QuantitySelection Quantity { get; set; }
            /// <summary>
            /// Reinterpreted from the raw word as signed, so 0xFFFF reads as -1.
            /// </summary>
            public short ScaleUpper { get; set; }
            public short ScaleLower { get; set; }
            public ushort ResponseRate { get; set; }
            /// <summary>
            /// 0 = OFF, 1 = LATCH, 2 = HOLD
            /// </summary>
            public ushort AlarmMode { get; set; }
            /// <summary>
            /// The alarm limits travel as signed tenths; the AlarmOnOutput limits travel as
            /// unsigned tenths.
            /// </summary>
            public float AlarmUpper { get; set; }
            public float AlarmLower { get; set; }
            public float AlarmOnOutputUpper { get; set; }
            public float AlarmOnOutputLower { get; set; }

            public void Deserialize(ushort[] data)
            {
                Type = (TypeSelection)data[0];
                RangeUpper = data[1];
                RangeLower = data[2];
                Quantity = (QuantitySelection)data[3];
                ScaleUpper = BitConverter.ToInt16(BitConverter.GetBytes(data[4]), 0);
                ScaleLower = BitConverter.ToInt16(BitConverter.GetBytes(data[5]), 0);
                ResponseRate = data[6];
                AlarmMode = data[7];
                // Signed tenths: raw 0xFFF6 is -10 and becomes -1.0.
                AlarmUpper = BitConverter.ToInt16(BitConverter.GetBytes(data[8]), 0) / 10.0f;
                AlarmLower = BitConverter.ToInt16(BitConverter.GetBytes(data[9]), 0) / 10.0f;
                // Unsigned tenths: raw 250 becomes 25.0.
                AlarmOnOutputUpper = data[10] / 10.0f;
                AlarmOnOutputLower = data[11] / 10.0f;
            }
            public ushort[] Serialize()
            {
                // Inverse of Deserialize, e.g. AlarmUpper 2.5 becomes 25. Convert.ToInt16 and
                // Convert.ToUInt16 round to the nearest integer and throw OverflowException when a
                // scaled value leaves their range, e.g. an AlarmOnOutputLower of -1.0.
                ushort[] ret = new ushort[] {
                    (ushort)Type,
                    RangeUpper,
                    RangeLower,
                    (ushort)Quantity,
                    BitConverter.ToUInt16(BitConverter.GetBytes(ScaleUpper), 0),
                    BitConverter.ToUInt16(BitConverter.GetBytes(ScaleLower), 0),
                    ResponseRate,
                    AlarmMode,
                    BitConverter.ToUInt16(BitConverter.GetBytes(Convert.ToInt16(AlarmUpper * 10.0f)), 0),
                    BitConverter.ToUInt16(BitConverter.GetBytes(Convert.ToInt16(AlarmLower * 10.0f)), 0),
                    Convert.ToUInt16(AlarmOnOutputUpper * 10.0f),
                    Convert.ToUInt16(AlarmOnOutputLower * 10.0f)
                };
                return ret;

            }
        }
        #endregion // Public Types
    }
}
