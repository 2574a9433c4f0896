/*
 * Drives a chain of eight-relay boards over a serial port, opening the port anew for every
 * command. Each command is four bytes: command, address, data and an XOR checksum. A reply is
 * accepted only if its four bytes pass the same checksum. Relay states are kept in a local shadow
 * of one byte per board, so a change is made by editing that byte and sending it whole to its
 * board. BoardValuesChanged is raised after commands whose replies pass the check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.RelaisCard
{
    public class Conrad8R
    {
        /// <summary>
        /// One byte per board, with bit n set when relay n of that board is closed; it is a local
        /// copy and is never read back from the boards.
        /// </summary>
        private byte[] _BoardValues;

        public event EventHandler BoardValuesChanged;

        public Type PortType { get; set; }
        public string PortAddress { get; set; }
        public int BoardCount { get; private set; }

        public Conrad8R(Type portType, string portAddress, int boardCount)
        {
            PortType = portType;
            PortAddress = portAddress;
            BoardCount = boardCount;

            _BoardValues = new byte[BoardCount];

            BoardValuesChanged?.Invoke(this, null);
        }


        public bool Identify()
        {
            var cmd = new byte[] { (byte)'\x00', (byte)'\x01', (byte)'\x00', 0x00 };
            SetChecksum(cmd);

            var response = Tranceive(cmd, 4, 200);
            return CheckChecksum(response);
        }

        public bool Setup()
        {
            var cmd = new byte[] { (byte)'\x01', (byte)'\x01', (byte)'\x00', 0x00 };
            SetChecksum(cmd);

            var response = Tranceive(cmd, 4 * (BoardCount + 1), 2000);
            return CheckChecksum(response);
        }

        public bool ResetAll()
        {
            var cmd = new byte[] { (byte)'\x03', (byte)'\x00', (byte)'\x00', 0 };
            SetChecksum(cmd);

            // The shadow is cleared before the command is sent.
            _BoardValues = new byte[BoardCount];

            var response = Tranceive(cmd, 4 * BoardCount, 2000);
            Task.Delay(500).Wait();
            if (CheckChecksum(response))
            {
                BoardValuesChanged?.Invoke(this, null);
                return true;
            }

            return false;
        }


        public bool SetRelais(int relaisNr, bool closed)
        {
            // Relay numbers run across boards in groups of eight. Example: relay 11 is board 1,
            // bit 3, so that byte gets 0x08, and the command addresses board 2 because board
            // addresses on the wire start at 1.
            var boardAdr = GetBoardAddress(relaisNr);
            var relaysAdr = GetRelaisAddress(relaisNr);

            if (closed)     //Bitweise ODER-Verknüpfung
                _BoardValues[boardAdr] |= (byte)(1 << relaysAdr);
            else                //Bitweise UND-Verknüpfung
                _BoardValues[boardAdr] &= (byte)~(1 << relaysAdr);


            var cmd = new byte[] { (byte)'\x03', (byte)(boardAdr + 1), _BoardValues[boardAdr], 0 };
            SetChecksum(cmd);

            var response = Tranceive(cmd, 4, 200);
            // Waits 500 ms after the switch before reporting the result.
            Task.Delay(500).Wait();
            if (CheckChecksum(response))
            {
                BoardValuesChanged?.Invoke(this, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears are sent before sets, so a relay in both lists ends up closed. Each affected
        /// board gets one write carrying its current byte, and the event fires only if every reply
        /// passes the check.
        /// </summary>
        public bool SetMultipleRelais(List<int> setRelais, List<int> clearRelais)
        {
            var success = true;


            var boardsList = new List<int>();
            foreach (var relNr in clearRelais)
            {
                var boardAdr = GetBoardAddress(relNr);
                var relaysAdr = GetRelaisAddress(relNr);

                boardsList.Add(boardAdr);
                _BoardValues[boardAdr] &= (byte)~(1 << relaysAdr);   //Bitweise UND-Verknüpfung
            }

            foreach (var boardAdr in boardsList.Distinct())
            {
                var cmd = new byte[] { (byte)'\x03', (byte)(boardAdr + 1), _BoardValues[boardAdr], 0 };
                SetChecksum(cmd);

                var response = Tranceive(cmd, 4, 200);
                success &= CheckChecksum(response);
            }


            // The same 500 ms pause separates the clearing writes from the setting writes.
            Task.Delay(500).Wait();

            boardsList.Clear();
            foreach (var relNr in setRelais)
            {
                var boardAdr = GetBoardAddress(relNr);
                var relaysAdr = GetRelaisAddress(relNr);

                boardsList.Add(boardAdr);
                _BoardValues[boardAdr] |= (byte)(1 << relaysAdr);    //Bitweise ODER-Verknüpfung
            }

            foreach (var boardAdr in boardsList.Distinct())
            {
                var cmd = new byte[] { (byte)'\x03', (byte)(boardAdr + 1), _BoardValues[boardAdr], 0 };
                SetChecksum(cmd);

                var response = Tranceive(cmd, 4, 200);
                success &= CheckChecksum(response);
            }

            if (success)
            {
                BoardValuesChanged?.Invoke(this, null);
                return true;
            }

            return false;
        }



        private byte GetBoardAddress(int relaisNr) => Convert.ToByte(relaisNr / 8);

        private byte GetRelaisAddress(int relaisNr) => Convert.ToByte(relaisNr % 8);

        /// <summary>
        /// Example: command 0x03, address 2 and data 0x08 give the checksum 0x03 ^ 0x02 ^ 0x08 =
        /// 0x09.
        /// </summary>
        private void SetChecksum(byte[] data) => data[3] = Convert.ToByte(data[0] ^ data[1] ^ data[2]);


        private bool CheckChecksum(byte[] data)
        {
            if (data == null) return false;
            if (data.Length != 4) return false;
            // An all-zero reply would pass the XOR test, and Tranceive returns a zeroed buffer
            // when nothing is read, so such replies count as failures.
            if (data.Sum(b => b) == 0) return false;

            byte calculatedChecksum = Convert.ToByte(data[0] ^ data[1] ^ data[2]);
            return calculatedChecksum == data[3];
        }

        private byte[] Tranceive(byte[] cmd, int readCount, int timeout)
        {
            int port = -1;
            try
            {

                // Only a handle above 0 counts as opened, and the finally block closes only such a
                // handle; any exception yields null, which CheckChecksum treats as a failure.
                if ((port = Port.Open(PortType, PortAddress, 100)) > 0) //100ms
                {
                    // Sets 19200 baud, no parity, 8 data bits and 1 stop bit.
                    Port.Config(port, string.Format("{0},n,8,1", 19200));

                    Port.Write(port, cmd);

                    var buf = new byte[4];
                    // Reads into a fixed 4-byte buffer, the size CheckChecksum requires.
                    var readed = Port.Read(port, ref buf, timeout);                    
                    return buf;
                }

                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (port > 0)
                {
                    Port.Close(port);
                }
            }
        }

        /// <summary>
        /// Flattens the shadow into BoardCount times 8 flags, starting with board 0 relay 0, so
        /// each index equals the relay number.
        /// </summary>
        public bool[] GetAllStates()
        {
            var relaisStates = new List<bool>();
            foreach (var v in _BoardValues)
            {
                for (int i = 0; i < 8; i++)
                {
                    relaisStates.Add((v & (1 << i)) > 0);
                }
            }
            return relaisStates.ToArray();
        }
    }
}
