/*
 * Controls a test fixture box at 9600 8N1. Each setter maps an enum value to a text command.
 * Tranceive wraps that command in braces, sends it and reads up to the first lowercase 'k' byte,
 * and the setter reports success when the reply contains "ack". Every exchange opens and closes
 * the port, so the box keeps its own settings while this object holds only the port type and
 * address. ResetFull is stricter than the setters and needs the exact reply "Reset Full ack".
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.EndTestBox
{
    public class RE1Box
    {
        public enum SupplyMode
        {
            S3V3,
            S5V,
            S24V,
            S2Wire24V,
            S110V,
        }

        public enum CommunicationMode
        {
            UART,
            RS485,
            NoCom
        }

        public enum OutputMode
        {
            VoltageOutput,
            CurrentOutput
        }

        public enum LoadMode
        {
            LoadOn,
            LoadOff
        }

        public enum MeasureChannel
        {
            Channel1, Channel2, Channel3, Channel4
        }

        public Type PortType { get; set; }

        public string PortAddress { get; set; }

        public RE1Box(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
        }

        /// <summary>
        /// Identification is done by a full reset, so calling it also resets the box.
        /// </summary>
        public bool Identify()
        {
            return ResetFull();
        }

        /// <summary>
        /// For example, S24V sends "{Supply 24V}". S2Wire24V has no case here, so it reaches
        /// default and returns false without sending anything.
        /// </summary>
        public bool SetSupply(SupplyMode mode)
        {
            var cmd = "Supply ";

            switch (mode)
            {
                case SupplyMode.S3V3:
                    cmd += "3.3V";
                    break;
                case SupplyMode.S5V:
                    cmd += "5V";
                    break;
                case SupplyMode.S24V:
                    cmd += "24V";
                    break;
                case SupplyMode.S110V:
                    cmd += "110V";
                    break;
                default:
                    return false;
            }

            var res = Tranceive(cmd, 1000);
            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        /// <summary>
        /// A value outside the three named cases leaves cmd null; Tranceive then returns null, so
        /// the method returns false.
        /// </summary>
        public bool SetCommunication(CommunicationMode mode)
        {
            string cmd = null;

            switch (mode)
            {
                case CommunicationMode.UART:
                    cmd = "UART";
                    break;
                case CommunicationMode.RS485:
                    cmd = "RS485";
                    break;
                case CommunicationMode.NoCom:
                    cmd = "noCom";
                    break;
            }

            var res = Tranceive(cmd, 1000);
            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        /// <summary>
        /// An undefined enum value leaves cmd null, and the method returns false without sending.
        /// </summary>
        public bool SetOutputMode(OutputMode mode)
        {

            string cmd = null;

            switch (mode)
            {
                case OutputMode.VoltageOutput:
                    cmd = "Device VoltageOutput";
                    break;
                case OutputMode.CurrentOutput:
                    cmd = "Device CurrentOutput";
                    break;
            }

            var res = Tranceive(cmd, 1000);
            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        public bool SetLoadMode(LoadMode mode)
        {

            string cmd = null;

            switch (mode)
            {
                case LoadMode.LoadOn:
                    cmd = "Load on";
                    break;
                case LoadMode.LoadOff:
                    cmd = "Load off";
                    break;
            }

            var res = Tranceive(cmd, 1000);
            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        /// <summary>
        /// The enum is zero-based but the command is one-based: Channel3 sends "Analog 3 Measure".
        /// </summary>
        public bool SetMeasureChannel(MeasureChannel channel)
        {
            var cmd = $"Analog {(int)channel+1} Measure";

            var res = Tranceive(cmd, 1000);
            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        public bool SetSupplyCurrentMeasure()
        {
            var cmd = $"SupplyCurrent BMeasure";

            var res = Tranceive(cmd, 1000);
            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        /// <summary>
        /// Uses 1500 ms instead of the 1000 ms the setters allow.
        /// </summary>
        public bool PowerOn()
        {
            var res = Tranceive("Power On", 1500);

            return !string.IsNullOrWhiteSpace(res) && res.Contains("ack");
        }

        /// <summary>
        /// The reply must equal the expected text exactly, so extra leading bytes make this false
        /// even when "ack" is present.
        /// </summary>
        public bool ResetFull()
        {
            var res = Tranceive("Reset Full", 1500);

            return object.Equals(res, "Reset Full ack");
        }

        /// <summary>
        /// Returns the reply up to and including the first 'k' (0x6B), which the expected "ack"
        /// ending supplies. A timeout before that byte gives null, and null or whitespace commands
        /// are never sent.
        /// </summary>
        protected string Tranceive(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;

            // The doubled braces are escapes for literal braces, so "Power On" goes out as "{Power
            // On}" with no line terminator.
            cmd = $"{{{cmd}}}";

            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{9600},n,8,1");

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    byte[] readByte = new byte[1];
                    using (var readMs = new MemoryStream())
                    {
                        int readLen = 0;
                        while ((readLen = Port.Read(handle, ref readByte, timeout)) > 0)
                        {
                            readMs.Write(readByte, 0, readLen);

                            // The read stops at the first 'k' byte, so a reply must carry no 'k'
                            // before its acknowledgement to be seen whole.
                            if (readByte[0] == 0x6B)
                            {
                                string receivedData = Encoding.UTF8.GetString(readMs.ToArray());
                                return receivedData;
                            }
                        }
                    }
                }
                return null;
            }
            catch { return null; }
            finally { if (handle > 0) Port.Close(handle); }
        }
    }
}
