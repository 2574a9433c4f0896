/*
 * Driver for a particle counter reached over Modbus TCP, reading identity strings, run settings,
 * status flags and a 70-register data record. 32-bit integers span register pairs with the high
 * word in the lower-numbered register; WordsToUInt and WordsToInt undo this by reversing the
 * words. WordsToString flips the bytes within each word, and WordsToFloat keeps the register
 * order. Writes of 32-bit settings split the value into two single-register writes. Data,
 * SampleStatus and DeviceStatus decode fixed offsets and bit positions from the raw words that
 * ReadData and ReadStatus pass in.
 */
using System;
using System.Linq;
using System.Text;

using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.ParticleCounter
{
    public class LighthouseApexR5 : ModbusTCPClient
    {
        /// <summary>
        /// The empty settings string and unit address 0 are handed to ModbusTCPClient as given.
        /// </summary>
        public LighthouseApexR5(System.Type portType, string portAddress) : base(portType, portAddress, "", 0) { }

        public bool Identify()
        {
            // A failed read yields null, which the ?? turns into false; any model name beginning
            // with "ApexR5" matches.
            return this.ReadModelName()?.StartsWith("ApexR5") ?? false;
        }

        public uint? ReadSerial()
        {
            // Registers 4-5, with register 4 as the high word.
            ushort[] words = ReadHoldingRegisters(4, 2);
            if (words is not null)
            {
                return WordsToUInt(words);
            }

            return null;
        }

        public string ReadProductName()
        {
            // Eight registers give 16 bytes of text: the product name uses registers 6-13, and
            // ReadModelName uses 14-21.
            ushort[] words = ReadHoldingRegisters(6, 8);
            if (words is not null)
            {
                return WordsToString(words);
            }
            return null;
        }

        public string ReadModelName()
        {
            ushort[] words = ReadHoldingRegisters(14, 8);
            if (words is not null)
            {
                return WordsToString(words);
            }
            return null;
        }

        public bool StartCounting()
        {
            // Both commands go to register 1; the value written, 0x0b here or 0x0c in
            // StopCounting, selects the action.
            const ushort val = 0x0b;
            return PresetSingleRegister(1, val);
        }

        public bool StopCounting()
        {
            const ushort val = 0x0c;
            return PresetSingleRegister(1, val);
        }

        public ushort? ReadLocation()
        {
            return ReadHoldingRegister(25);
        }

        public short? ReadRecordIndex()
        {
            // The raw register is reinterpreted as signed, so 0xFFFF reads as -1; WriteRecordIndex
            // casts back the same way.
            var ret = ReadHoldingRegister(24);
            if (ret is not null)
            {
                return (short)ret.Value;
            }
            return null;
        }

        public bool WriteRecordIndex(short idx)
        {
            ushort val = (ushort)idx;
            return PresetSingleRegister(24, val);
        }

        public uint? ReadHoldTime()
        {
            // Registers 30-31, with register 30 as the high word, which is the layout
            // WriteHoldTime writes.
            ushort[] words = ReadHoldingRegisters(30, 2);
            if (words is not null)
            {
                return WordsToUInt(words);
            }
            return null;
        }

        public bool WriteHoldTime(uint holdTime)
        {
            // On a little-endian host, bytes 0-1 are the low half and bytes 2-3 the high half, so
            // 70000 (0x00011170) writes 0x1170 to register 31 and 0x0001 to register 30. Both
            // writes are attempted even if the first fails, and the result is true only if both
            // succeed.
            byte[] bytes = BitConverter.GetBytes(holdTime);
            ushort val0 = BitConverter.ToUInt16(bytes, 0);
            ushort val1 = BitConverter.ToUInt16(bytes, 2);
            bool result0 = PresetSingleRegister(31, val0);
            bool result1 = PresetSingleRegister(30, val1);
            return result0 && result1;
        }

        public uint? ReadSampleTime()
        {
            ushort[] words = ReadHoldingRegisters(32, 2);
            if (words is not null)
            {
                return WordsToUInt(words);
            }
            return null;
        }

        public bool WriteSampleTime(uint sampleTime)
        {
            // Same split as WriteHoldTime, but for registers 32-33: the low half goes to 33 and
            // the high half to 32.
            byte[] bytes = BitConverter.GetBytes(sampleTime);
            ushort val0 = BitConverter.ToUInt16(bytes, 0);
            ushort val1 = BitConverter.ToUInt16(bytes, 2);
            bool result0 = PresetSingleRegister(33, val0);
            bool result1 = PresetSingleRegister(32, val1);
            return result0 && result1;
        }

        public DeviceStatus ReadStatus()
        {
            // Registers 55-56; DeviceStatus takes flags 0-15 from the second word and flags 16-24
            // from the first.
            ushort[] words = ReadHoldingRegisters(55, 2);
            if (words is not null)
            {
                return new DeviceStatus(words);
            }
            return null;
        }

        public Data ReadData()
        {
            // Input registers 0-69 cover every offset Data reads, up to its last pair at 68-69.
            ushort[] words = ReadInputRegisters(0, 70);
            if (words is not null)
            {
                return new Data(words);
            }
            return null;
        }

        /// <summary>
        /// On a little-endian host each word's bytes come out high byte first, so word 0x4142
        /// yields 0x41 then 0x42. Every 0x00 and 0xFF byte is then removed wherever it sits, not
        /// only at the end, before UTF-8 decoding and trimming.
        /// </summary>
        private static string WordsToString(System.Collections.Generic.IEnumerable<ushort> words)
        {
            //00 57 69 6c  - 结果
            //68 00 6e 69  - 数值
            //涉及Byte 颠倒
            byte[] bytes = words
                .SelectMany(w => BitConverter.GetBytes(w).ToArray().Reverse())
                .ToArray();

            //删除type0，且0既不删除所有空会有问题
            bytes = bytes.Where(f => (f != 0 && f != 0xff)).ToArray();

            return Encoding.UTF8.GetString(bytes).Trim();
        }

        /// <summary>
        /// Reversing puts the second register first, so on a little-endian host its bytes become
        /// the low half: words [0x0001, 0x0002] give 0x00010002.
        /// </summary>
        private static uint WordsToUInt(System.Collections.Generic.IEnumerable<ushort> words)
        {
            //涉及Word颠倒Byte 颠倒
            return BitConverter.ToUInt32(words
                .Reverse()
                .SelectMany(w => BitConverter.GetBytes(w))
                .ToArray(), 0);
        }

        /// <summary>
        /// Same word order as WordsToUInt but read as signed, so a high word of 0xFFFF gives a
        /// negative result.
        /// </summary>
        private static int WordsToInt(System.Collections.Generic.IEnumerable<ushort> words)
        {
            //涉及Word颠倒Byte 颠倒
            return BitConverter.ToInt32(words
                .Reverse()
                .SelectMany(w => BitConverter.GetBytes(w))
                .ToArray(), 0);
        }

        /// <summary>
        /// Unlike the integer helpers, the words are not reversed, so the first register supplies
        /// the low half of the 32-bit float.
        /// </summary>
        private static float WordsToFloat(System.Collections.Generic.IEnumerable<ushort> words)
        {
            //涉及Byte 测试通过OK
            return BitConverter.ToSingle(words
                .SelectMany(w => BitConverter.GetBytes(w))
                .ToArray(), 0);
        }

        public class Data
        {
            /// <summary>
            /// Offsets are word indices into the ReadData block, and each field takes two words.
            /// The first pair is counted as seconds from the Unix epoch, giving a DateTime of
            /// unspecified kind. Words 16-39, 48-61 and 66-67 are not decoded.
            /// </summary>
            public Data(ushort[] words)
            {
                this.Timestamp = new DateTime(1970, 1, 1).AddSeconds(WordsToUInt(words.Skip(0).Take(2)));
                this.SampleTime = WordsToUInt(words.Skip(2).Take(2));
                this.Location = WordsToInt(words.Skip(4).Take(2));
                this.SampleStatus = new SampleStatus(words.Skip(6).Take(2).ToArray());
                this.Channel1Count = WordsToUInt(words.Skip(8).Take(2));
                this.Channel2Count = WordsToUInt(words.Skip(10).Take(2));
                this.Channel3Count = WordsToUInt(words.Skip(12).Take(2));
                this.Channel4Count = WordsToUInt(words.Skip(14).Take(2));
                this.Channel1Analog = WordsToFloat(words.Skip(40).Take(2));
                this.Channel2Analog = WordsToFloat(words.Skip(42).Take(2));
                this.Channel3Analog = WordsToFloat(words.Skip(44).Take(2));
                this.Channel4Analog = WordsToFloat(words.Skip(46).Take(2));
                this.LaserSupply = WordsToFloat(words.Skip(62).Take(2));
                this.BackgroundVoltage = WordsToFloat(words.Skip(64).Take(2));
                this.LaserVoltage = WordsToFloat(words.Skip(68).Take(2));
            }
            public DateTime Timestamp { get; private set; }
            public uint SampleTime { get; private set; }
            public int Location { get; private set; }
            public SampleStatus SampleStatus { get; private set; }
            public uint Channel1Count { get; private set; }
            public uint Channel2Count { get; private set; }
            public uint Channel3Count { get; private set; }
            public uint Channel4Count { get; private set; }
            public float Channel1Analog { get; private set; }
            public float Channel2Analog { get; private set; }
            public float Channel3Analog { get; private set; }
            public float Channel4Analog { get; private set; }
            public float LaserSupply { get; private set; }
            public float BackgroundVoltage { get; private set; }
            public float LaserVoltage { get; private set; }
        }

        public class SampleStatus
        {
            public bool ServiceLaserStatus { get; private set; }
            public bool BadFlowStatus { get; private set; }
            public bool ParticleOverflowStatus { get; private set; }
            public bool InstrumentServiceStatus { get; private set; }
            public bool ThresholdHighStatus { get; private set; }
            public bool ThresholdLowStatus { get; private set; }
            public bool InstrumentSamplerStatus { get; private set; }
            public SampleStatus(ushort[] words)
            {
                // Only the second word is decoded, bits 0-6 into the seven flags; the first word
                // is ignored.
                ushort v = words[1];
                //1b:0
                this.ServiceLaserStatus = (v & 1 << 0) != 0;
                //1b:1
                this.BadFlowStatus = (v & 1 << 1) != 0;
                //1b:2
                this.ParticleOverflowStatus = (v & 1 << 2) != 0;
                //1b:3
                this.InstrumentServiceStatus = (v & 1 << 3) != 0;
                //1b:4
                this.ThresholdHighStatus = (v & 1 << 4) != 0;
                //1b:5
                this.ThresholdLowStatus = (v & 1 << 5) != 0;
                //1b:6
                this.InstrumentSamplerStatus = (v & 1 << 6) != 0;
            }
        }

        public class DeviceStatus
        {
            public DeviceStatus(ushort[] words)
            {
                // The second word supplies flags 0-15 from its own bits. The first word supplies
                // flags 16-24 from its bits 0-8. Bits 4-8 of the second word and the bits above 8
                // of the first are not read.
                ushort v1 = words[1];
                ushort v0 = words[0];
                //1bit:0
                this.Running = (v1 & (1 << 0)) != 0;
                //1bit:1
                this.Sampling = (v1 & (1 << 1)) != 0;
                //1bit:2
                this.NewData = (v1 & (1 << 2)) != 0;
                //1bit:3
                this.DeviceError = (v1 & (1 << 3)) != 0;
                //1bit:9
                this.DataValidation = (v1 & (1 << 9)) != 0;
                //1bit:10
                this.LocationValidation = (v1 & (1 << 10)) != 0;
                //1bit:11
                this.LasterStatus = (v1 & (1 << 11)) != 0;
                //1bit:12
                this.FlowStatus = (v1 & (1 << 12)) != 0;
                //1bit:13
                this.ServiceStatus = (v1 & (1 << 13)) != 0;
                //1bit:14
                this.DataThresholdHighStatus = (v1 & (1 << 14)) != 0;
                //1bit:15
                this.DataThresholdLowStatus = (v1 & (1 << 15)) != 0;

                //1bit:16
                this.LaserPowerStatus = (v0 & (1 << 0)) != 0;
                //1bit:17
                this.LaserCurrentStatus = (v0 & (1 << 1)) != 0;
                //1bit:18
                this.LaserSupplyStatus = (v0 & (1 << 2)) != 0;
                //1bit:19
                this.LaserLifeStatus = (v0 & (1 << 3)) != 0;
                //1bit:20
                this.NoFlowStatus = (v0 & (1 << 4)) != 0;
                //1bit:21
                this.PhotoampSupplyStatus = (v0 & (1 << 5)) != 0;
                //1bit:22
                this.PhotodiodeStatus = (v0 & (1 << 6)) != 0;
                //1bit:23
                this.CalibrationDueDateStatus = (v0 & (1 << 7)) != 0;
                //1bit:24
                this.LocationBracketStatus = (v0 & (1 << 8)) != 0;
            }

            public bool Running { get; private set; }
            public bool Sampling { get; private set; }
            public bool NewData { get; private set; }
            public bool DeviceError { get; private set; }
            public bool DataValidation { get; private set; }
            public bool LocationValidation { get; private set; }
            public bool LasterStatus { get; private set; }
            public bool FlowStatus { get; private set; }
            public bool ServiceStatus { get; private set; }
            public bool DataThresholdHighStatus { get; private set; }
            public bool DataThresholdLowStatus { get; private set; }
            public bool LaserPowerStatus { get; private set; }
            public bool LaserCurrentStatus { get; private set; }
            public bool LaserSupplyStatus { get; private set; }
            public bool LaserLifeStatus { get; private set; }
            public bool NoFlowStatus { get; private set; }
            public bool PhotoampSupplyStatus { get; private set; }
            public bool BackgroundStatus { get; private set; }
            public bool PhotodiodeStatus { get; private set; }
            public bool CalibrationDueDateStatus { get; private set; }
            public bool LocationBracketStatus { get; private set; }
        }
    }
}
