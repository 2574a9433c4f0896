using System;

namespace wExtDriverPortable.Generator
{
    /// <summary>
    /// Adds humidity control to MKT240, using the same two-register float layout.
    /// </summary>
    public class MKF240 : MKT240
    {
        public MKF240(Type portType, string portAddress)
            : base(portType, portAddress) { }

        public bool SetHumi(float sp)
        {
            // Both writes are always attempted, mode first; the result is true only if both
            // succeed.
            var moderes = PresetSingleRegister(6690, (ushort)(1u << 11));// f387 b15:Heizen b14:Kühlen,b13:Entfeuchten,b12:Befeuchten,b11:Aus
            var idryres = WriteFloat(5507, sp);// e383 SP x.2 Sollwert Befeuchtung
            return moderes && idryres;
        }
        public float ReadHumi()
        {
            return ReadFloat(4557) ?? float.NaN;// bd67 PV x.2 Messwert Befeuchtung
        }
        public float ReadHumiSetpoint()
        {
            return ReadFloat(4217) ?? float.NaN;// b4c7 SPact x.2 aktueller Sollwert Befeuchtung
        }
    }
}
