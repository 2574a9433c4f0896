using System;
using System.Linq;
using System.Text;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.Generator
{
    //Heating, cooling and dehumidifier
    //Not recommended to change temp/humi frequently

    // Operating mode
    // Cycle function
    // Location Modbus address Register function Description Meaning
    // f385 E385 Cyc regler Zyklusregler
    // f386 E386 Heizen and Kuehlen On Both heating and cooling off
    // f387 E387 Heizen On Heat on
    // f388 E388 Kuehlen On Cooling on
    public class MKT240 : ModbusRTUClient
    {
        /// <summary>
        /// Modbus RTU at 9600 8N1. For TCP port types whose address has no ':' port, 10001 is
        /// appended.
        /// </summary>
        public MKT240(Type portType, string portAddress)
            : base(portType, portAddress, "9600,n,8,1", 1)
        {
            if (portType.Name.Contains("TCP") && portAddress.IndexOf(":") == -1)
            {
                this.PortAddress = $"{portAddress}:10001";//modbus tcp
            }
        }

        public bool Identify()
        {
            return !float.IsNaN(ReadTemp()); 
        }

        public bool SetTemp(float sp)
        {
            // Both writes are always attempted because each result is stored before the &&. Bit 11
            // is the same mode word that MKF240 writes.
            var moderes = PresetSingleRegister(6690, (ushort)(1u << 11));// f387 b15:Heizen b14:Kühlen,b13:Entfeuchten,b12:Befeuchten,b11:Aus
            var tempres = WriteFloat(5505, sp);// e381 SP x.2 Sollwert Temperatur
            return moderes && tempres;
        }

        public float ReadTemp()
        {
            return ReadFloat(4521) ?? float.NaN;// bd61 PV x.2 Messwert Temperatur
        }

        public float ReadTempSetpoint()
        {
            return ReadFloat(4215) ?? float.NaN;// b4c7 SPact x.2 aktueller Sollwert Temperatur
        }

        /// <summary>
        /// On a little-endian host the first register supplies the low 16 bits of the float.
        /// Returns null when the read fails, and callers map that to NaN.
        /// </summary>
        protected float? ReadFloat(ushort addr)
        {
            var data = ReadHoldingRegisters(addr, 2);
            if (data != null)
            {
                var bytehigh = BitConverter.GetBytes(data[0]);
                var bytelow = BitConverter.GetBytes(data[1]);
                return BitConverter.ToSingle(new byte[] { bytehigh[0], bytehigh[1], bytelow[0], bytelow[1] }, 0);
            }
            return null;
        }
        /// <summary>
        /// Writes the low word first, matching ReadFloat, so a value written and read back at the
        /// same address round-trips.
        /// </summary>
        protected bool WriteFloat(ushort addr, float value)
        {
            var bytes = BitConverter.GetBytes(value);
            var byteLow = new byte[2];
            var byteHigh = new byte[2];

            byteLow[0] = bytes[0];
            byteLow[1] = bytes[1];

            byteHigh[0] = bytes[2];
            byteHigh[1] = bytes[3];

            var lowValue = BitConverter.ToUInt16(byteLow, 0);
            var highValue = BitConverter.ToUInt16(byteHigh, 0);

            return PresetMultipleRegisters(addr, new ushort[] { lowValue, highValue });
        }
    }
}
