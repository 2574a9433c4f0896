/*
 * Reads a configured Modbus data point through the inherited Modbus client and turns the raw
 * 16-bit words into a number or text. ReadModbus picks the Modbus function from the item's command
 * number and the register count from its data type, ApplySwap reorders bytes and words in place,
 * and ConvertToFloat or ConvertToInt reinterprets the words through BitConverter. ReadInput then
 * maps the number from the input range to the output range and may replace it with NaN outside the
 * output range. Swapping has to come before conversion, because conversion reads the words in host
 * byte order.
 */
using System;
using System.Linq;
using System.Text;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.InputModule
{
    public class UniversalModbusDevice : ModbusTCPClient
    {
        public UniversalModbusDevice(Type portType, string portAddress, byte modbusAddress = 1) 
            : base(portType, portAddress, "", modbusAddress) { }

        public float ReadInput(ModbusMeasurepoint config)
        {
            float result = float.NaN;
            // A failed read gives null and the method returns NaN without scaling.
            var values = ReadModbus(config.Modbus);
            if (values != null)
            {
                ApplySwap(config.Modbus, values);

                result = ConvertToFloat(values, config.Modbus);
                result = ApplyRangeScale(result, config);
                result = ApplyRangeLimit(result, config);
            }

            return result;
        }

        public string ReadString(ModbusDataItem config)
        {
            // Returned unchanged when the read fails.
            string result = "{error}";
            var values = ReadModbus(config);
            if (values != null)
            {
                ApplySwap(config, values);

                // Words are flattened in host byte order, two bytes each, so a UTF-8 string of
                // Length registers gives twice that many bytes.
                byte[] bytes = values.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
                if (config.DataType == (byte)ModbusDataType.UTF8String)
                {
                    result = Encoding.UTF8.GetString(bytes).Trim();
                }
                else
                {
                    result = ConvertToInt(values, config).ToString();
                }
            }

            return result;
        }

        private ushort[] ReadModbus(ModbusDataItem config)
        {
            ushort[] result = null;
            // Data types ordered after UInt16 in ModbusDataType read two registers and the rest
            // one; a UTF-8 string reads config.Length registers instead.
            ushort len = (ushort)(config.DataType > (byte)ModbusDataType.UInt16 ? 2 : 1);
            if (config.DataType == (byte)ModbusDataType.UTF8String)
            {
                len = config.Length;
            }

            if (config.ModbusCommand == 1)
            {
                var coil = ReadCoil(config.Address);
                if (!coil.HasValue) return null; //Coil error

                // Keeps only the lowest bit, e.g. 3 becomes 1.
                coil = Convert.ToByte(coil % 2);
                if (coil.HasValue)
                {
                    result = new ushort[] { coil.Value };
                }
            }
            else if (config.ModbusCommand == 2)
            {
                var discrete = ReadDiscrete(config.Address);
                if (!discrete.HasValue) return null; //Discrete error

                if (discrete.HasValue)
                {
                    result = new ushort[] { discrete.Value };
                }
            }
            else if (config.ModbusCommand == 3)
            {
                result = ReadHoldingRegisters(config.Address, len);
            }
            else if (config.ModbusCommand == 4)
            {
                result = ReadInputRegisters(config.Address, len);
            }
            else if(config.ModbusCommand == 5)
            {
                // Command 5 writes instead of reading: a Data of "1" sends 0xFF00, anything else
                // 0x0000, and {1} is returned whatever WriteCoil reports; any command number not
                // handled here leaves the result null.
                var value = Convert.ToUInt16(config.Data == "1" ? 0xFF00 : 0x0000);
                WriteCoil(config.Address, value);
                result = new ushort[] { 1 };
            }

            return result;
        }

        private int ConvertToInt(ushort[] inputWords, ModbusDataItem config)
        {
            int result = 0;
            byte[] bytes = inputWords.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
            // Each branch needs enough bytes for its type; too few bytes, or a type not listed,
            // returns 0.
            if (config.DataType == (byte)ModbusDataType.Bit && bytes.Length > 0)
            {
                result = bytes[0] & 1;
            }
            else if (config.DataType == (byte)ModbusDataType.Byte && bytes.Length > 0)
            {
                result = bytes[0];
            }
            else if (config.DataType == (byte)ModbusDataType.Int16 && bytes.Length > 1)
            {
                result = BitConverter.ToInt16(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.UInt16 && bytes.Length > 1)
            {
                result = BitConverter.ToUInt16(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.Int32 && bytes.Length > 3)
            {
                result = BitConverter.ToInt32(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.UInt32 && bytes.Length > 3)
            {
                result = (int)BitConverter.ToUInt32(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.Float && bytes.Length > 3)
            {
                // The float is truncated toward zero, e.g. 12.7 gives 12 and -12.7 gives -12.
                result = (int)BitConverter.ToSingle(bytes, 0);
            }

            return result;
        }

        private float ConvertToFloat(ushort[] inputWords, ModbusDataItem config)
        {
            float result = float.NaN;
            byte[] bytes = inputWords.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
            // Same type dispatch as ConvertToInt, but too few bytes or an unlisted type gives NaN.
            if (config.DataType == (byte)ModbusDataType.Bit && bytes.Length > 0)
            {
                result = bytes[0] & 1;
            }
            else if (config.DataType == (byte)ModbusDataType.Byte && bytes.Length > 0)
            {
                result = bytes[0];
            }
            else if (config.DataType == (byte)ModbusDataType.Int16 && bytes.Length > 1)
            {
                result = BitConverter.ToInt16(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.UInt16 && bytes.Length > 1)
            {
                result = BitConverter.ToUInt16(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.Int32 && bytes.Length > 3)
            {
                result = BitConverter.ToInt32(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.UInt32 && bytes.Length > 3)
            {
                result = BitConverter.ToUInt32(bytes, 0);
            }
            else if (config.DataType == (byte)ModbusDataType.Float && bytes.Length > 3)
            {
                // Words {0x0000, 0x4120} flatten on a little-endian host to 00 00 20 41, which
                // reads as 10.0, so the first word supplies the low half of the value.
                result = BitConverter.ToSingle(bytes, 0);
            }

            return result;
        }

        public float ApplyRangeScale(float value, ModbusMeasurepoint config)
        {
            float result = value;

            // Scaling runs only when enabled and all four bounds are set with non-zero spans;
            // otherwise the value passes through.
            if (config.EnableRange && CheckRangeConfig(config))
            {
                var ol = config.OutputRangeLow;
                var ih = config.InputRangeHigh;
                var il = config.InputRangeLow;
                var oh = config.OutputRangeHigh;
                var vi = value - il;
                // Linear map: with input 4..20 and output 0..100, a reading of 12 gives 0 + 8 ×
                // 100 / 16 = 50; CheckRangeConfig has ensured the bounds are set, so .Value has a
                // value here.
                result = (ol + (vi * (oh - ol)) / (ih - il)).Value;
            }

            return result;
        }

        public float ApplyRangeLimit(float value, ModbusMeasurepoint config)
        {
            float result = value;
            if (config.EnableRange && config.LimitOutputRange)
            {
                // A null bound makes its comparison false, so only set bounds can blank the value;
                // a NaN input also fails both comparisons and stays NaN.
                if (value < config.OutputRangeLow || value > config.OutputRangeHigh)
                {
                    result = float.NaN;
                }
            }

            return result;
        }

        private bool CheckRangeConfig(ModbusMeasurepoint config)
        {
            if (!config.InputRangeLow.HasValue) return false;
            if (!config.InputRangeHigh.HasValue) return false;
            if (!config.OutputRangeLow.HasValue) return false;
            if (!config.OutputRangeHigh.HasValue) return false;

            // A zero input span would divide by zero in ApplyRangeScale, and a zero output span
            // would map every reading to one value.
            if (config.InputRangeHigh - config.InputRangeLow == 0) return false;
            if (config.OutputRangeHigh - config.OutputRangeLow == 0) return false;

            return true;
        }

        private void ApplySwap(ModbusDataItem config, ushort[] words)
        {
            // Bytes are swapped before words are reversed; MSandLS does both, e.g. {0x1234,
            // 0x5678} becomes {0x3412, 0x7856} and then {0x7856, 0x3412}.
            if (config.ByteOrder == (byte)ModbusOrder.MS || config.ByteOrder == (byte)ModbusOrder.MSandLS)
            {
                SwapBytes(words);
            }

            if (config.ByteOrder == (byte)ModbusOrder.LS || config.ByteOrder == (byte)ModbusOrder.MSandLS)
            {
                SwapWords(words);
            }
        }

        private void SwapBytes(ushort[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = SwapBytes(words[i]);
            }
        }

        private ushort SwapBytes(ushort word)
        {
            byte[] bytes = BitConverter.GetBytes(word);
            // On a little-endian host bytes[0] is the low byte, so 0x1234 becomes 0x3412.
            return (ushort)(bytes[0] << 8 | bytes[1]);
        }

        private void SwapWords(ushort[] words)
        {
            // Reverses the whole array, so for a string of many registers the entire register
            // order flips, not just pairs.
            Array.Reverse(words);
        }
    }
}
