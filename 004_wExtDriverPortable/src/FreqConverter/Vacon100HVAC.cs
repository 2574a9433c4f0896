/*
 * Controls a drive over Modbus TCP through a control word, a flow setpoint and a block of status
 * registers at fixed addresses. Setters write one holding register, then read the same address
 * back as an input register to confirm the change. ReadData gathers all readings into a new
 * CurrentData snapshot held in Data. Identify reuses ReadData as a reachability check.
 */
using System;
using System.Linq;

namespace wExtDriverPortable.FreqConverter
{
    public class Vacon100HVAC : Modbus.ModbusTCPClient
    {
        static readonly ushort ADR_FreqRangeLow = 100;
        static readonly ushort ADR_FreqRangeHigh = 101;
        static readonly ushort ADR_ControlRegister = 2000;
        static readonly ushort ADR_SetpointFlowPercent = 2002;

        #region Constructor
        /// <summary>
        /// Passes an empty settings string and unit address 0 to the TCP base client.
        /// </summary>
        public Vacon100HVAC(Type portType, string portAddress) : base(portType, portAddress, "", 0) {}
        #endregion

        #region Public Interface
        public bool Identify()
        {
            return ReadData();
        }
        public bool SetRunMode(bool run)
        {
            ushort regAdr = ADR_ControlRegister;
            ushort regValue = (ushort)(run ? 1 : 0);
            // Bit 0 carries run or stop and bit 2 is set on every write, so a stop writes 4 and a
            // run writes 5.
            regValue |= 4; // Direction is clock-wise
            // The write result is ignored; success is judged only from the read-back.
            PresetSingleRegister(regAdr, regValue);
            ushort[] regs = ReadInputRegisters(regAdr, 1);
            // Only bit 0 of the read-back is compared with the request.
            return regs != null && regs.Length == 1 && (regs[0] & 0x0001) > 0 == run;
        }
        public bool SetFlow(float percent)
        {
            percent = Math.Max(0.0f, percent);
            percent = Math.Min(100.0f, percent);
            // The value is clamped to 0..100 and sent as hundredths, e.g. 45.5 becomes 4550 and
            // 150 becomes 10000.
            percent *= 100.0f;
            ushort regAdr = ADR_SetpointFlowPercent;
            ushort regValue = Convert.ToUInt16(percent);
            PresetSingleRegister(regAdr, regValue);
            ushort[] regs = ReadInputRegisters(regAdr, 1);
            return regs != null && regs.Length == 1 && regs[0] == regValue;
        }
        public bool ReadData()
        {
            try
            {
                // If a read returns null, the indexing throws, and the catch turns that into a
                // false result with Data cleared.
                ushort cregValue = ReadInputRegisters(ADR_ControlRegister, 1)[0];
                ushort sregValue = ReadInputRegisters(ADR_SetpointFlowPercent, 1)[0];

                // Registers 0 to 8 map in order to the fields below with per-field scaling, e.g.
                // 5000 in register 0 gives an OutFrequency of 50.00.
                ushort[] regs = ReadInputRegisters(0, 9);
                ushort[] uregs = ReadInputRegisters(24, 1);


                Data = new CurrentData()
                {
                    RunMode = (cregValue & 0x01) != 0,
                    FlowSetpointPercent = sregValue/100.0f,
                    OutFrequency = regs[0] / 100.0f,
                    EngineRev = regs[1],
                    EngineCurrent = regs[2] / 10.0f,
                    EngineTorque = regs[3] / 10.0f,
                    EnginePower = regs[4] / 10.0f,
                    EngineVoltage = regs[5] / 10.0f,
                    DCVoltage = regs[6],
                    HeatSinkTemp = regs[7] / 10.0f,
                    EngineTemp = regs[8] / 10.0f,
                    HertzSetpoint = uregs[0] / 100.0f,
                };
                return true;
            } catch (Exception) { }
            // Data is set to null, so a stale snapshot never survives a failed read.
            Data = null;
            return false;
        }
        #endregion // Public Interface

        #region Private Functions
        #endregion  // Private Functions

        #region Internal Functions
        #endregion // Internal Functions

        #region Public Types
        public class CurrentData
        {
            public bool RunMode { get; set; }
            public float FlowSetpointPercent { get; set; }
            public float OutFrequency { get; set; }
            public float EngineRev { get; set; }
            public float EngineCurrent { get; set; }
            public float EngineTorque { get; set; }
            public float EnginePower { get; set; }
            public float EngineVoltage { get; set; }
            public float EngineTemp { get; set; }
            public float DCVoltage { get; set; }
            public float HeatSinkTemp { get; set; }
            public float HertzSetpoint { get; set; }
        }
        #endregion // Public Types

        #region Public Properties
        /// <summary>
        /// Set only by ReadData; null until a read succeeds and again after any failed read.
        /// </summary>
        public CurrentData Data { get; private set; }
        #endregion // Public Properties
    }
}
