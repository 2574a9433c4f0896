/*
 * Declares the web service operations as abstract methods and supplies the byte formats that
 * implementations share. Outgoing collector and radio updates are written field by field into a
 * MemoryStream. Incoming RequestCommand answers are checked for length, routed on their first byte
 * to a format-0 or a format-2/3 parser, and rebuilt as RequestCommand objects with their command
 * lists. Both parsers read radio settings only when MainController.IsRfDevTypeConverter accepts
 * the device type.
 */
using AlleRen.Controller;
using wDevicePortable;
using wDevicePortable.Driver;
using wDevicePortable.Wireless.PortDriver;

namespace AlleRen.Model.WebServiceImpl
{
    /// <summary>
    /// Base Class for WebService implementations which can be used to inject alternative webservice client implementations during unittest
    /// </summary>
    public abstract class BaseWebServiceImpl
    {
        public abstract DateTime CmdGetTime();

        public abstract WebService.RequestCommand CmdRequestCommand(byte devType, uint lastCmdId, bool initFlag);

        public abstract List<WebService.MonitoringConfig> CmdRequestMonitoringConfig();

        public abstract void CmdUpdateCollector(List<WebService.DeviceUpdateCollectorData> queue);

        public abstract void CmdUpdateGateway(List<WebService.DeviceUpdateRFData> queue);

        public abstract void CmdResponseCommand(uint cmdId, WebService.WebServiceCommand.ResponseStatus status, byte[] data);

        /// <summary>
        /// Converts a queued update data object to the format expected by the webservice method 'UpdateCollectorChunked'
        /// </summary>
        protected static byte[] ConvertUpdateDataToByteArray(WebService.DeviceUpdateCollectorData ud)
        {
            // By type width the header is 19 bytes (1+2+4+1+4+4+1+1+1), then 5 bytes per probe
            // (serial 4, count 1) and 6 per value; e.g. one probe with two values gives 19 + 5 +
            // 12 = 36 bytes.
            using (MemoryStream buff = new())
            {
                buff.Write(ud.FormatVersion);       // FormatVersion     [BYTE]   (v3)
                buff.Write(ud.RSSI);                // RSSI              [uint16] (v3)
                buff.Write(ud.ID);                  // ID                [uint32] (v3)
                buff.Write(ud.Type);                // Type              [BYTE]
                buff.Write(ud.Serial);              // Serial            [uint32]

                buff.Write(ud.TimeStamp);

                buff.Write((byte)ud.Flags);         // Flags (DeviceStatusFlags)    [BYTE] (v3)
                buff.Write(ud.Battery);             // Battery (%)       [BYTE] (v3)
                // Counts are sent as one byte, so each list must hold 255 entries or fewer for the
                // count to match the entries written.
                buff.Write((byte)ud.Probes.Count);

                foreach (WebService.DeviceUpdateCollectorData.ProbeUpdateCollectorData probeData in ud.Probes)
                {
                    buff.Write(probeData.Serial);
                    buff.Write((byte)probeData.Values.Count);

                    foreach (var value in probeData.Values)
                    {
                        buff.Write(value.ValueType);
                        // The flags enum is narrowed to one byte to fit the format.
                        buff.Write((byte)value.ValueFlags);
                        buff.Write(value.Value);
                    }
                }

                return buff.ToArray();
            }
        }

        /// <summary>
        /// Converts a queued update data object to the format expected by the webservice method 'UpdateGatewayChunked2'
        /// </summary>
        protected static byte[] ConvertRFUpdateDataToByteArray(WebService.DeviceUpdateRFData ud)
        {
            // A 19-byte header (1+1+1+1+4+4+1+1+4+1) is followed by 6 bytes per value; e.g. two
            // values give 19 + 12 = 31 bytes.
            using (MemoryStream buff = new())
            {
                // Data Begin

                byte pairBit = (byte)(ud.Paired ? 1 : 0);
                buff.Write(pairBit);                // Pairing Bit         [BYTE]
                buff.Write(ud.Address);             // Address             [BYTE]
                buff.Write(ud.RSSI);                // RSSI                [BYTE]
                buff.Write(ud.Type);                // Type                [BYTE]
                buff.Write(ud.Serial);              // Serial              [uint32]
                buff.Write(ud.TimeStamp);           // TimeStamp           [uint32]       (UNIX-Timestamp call '01.01.1970 TimeZoneInfo.Local' Sekunden )
                buff.Write(ud.Flags);               // Flags               [BYTE]
                buff.Write(ud.Battery);             // Battery             [BYTE]
                buff.Write(ud.ProbeSerial);         // ProbeSerial         [uint32]
                buff.Write((byte)ud.Values.Count);  // ValueCount          [BYTE]

                foreach (var value in ud.Values)
                {
                    buff.Write(value.ValueType);    // Value[ValueType]    [BYTE]
                    buff.Write(value.ValueFlags);   // Value[ValueFlags]   [BYTE]
                    buff.Write(value.Value);        // Value[Value]        [Single]
                }

                // Data End

                return buff.ToArray();
            }
        }

        /// <summary>
        /// Parses the answer from calling 'RequestCommand'
        /// </summary>
        protected static WebService.RequestCommand ParseRequestCommandAnswer(byte devType, byte[] data)
        {
            // Ten bytes is the smallest format-0 header (type 1, interval 4, time 4, disabled 1);
            // anything shorter returns null instead of throwing.
            if (data.Length < 10)
            {
                return null;
            }

            byte format = data[0];

            // Formats 2 and 3 need a 17-byte header (format 1, type 1, interval 4, time 4, millis
            // 2, disabled 1, command interval 2, keep-alive 2) and share one parser.
            if (format == 2 && data.Length >= 17)
            {
                return ParseFormat_2_3_RequestCommandAnswer(devType, data);
            }

            if (format == 3 && data.Length >= 17)
            {
                return ParseFormat_2_3_RequestCommandAnswer(devType, data);
            }

            // Format 0 has no format byte; its first byte is the device type itself. Order
            // matters: for devType 2, an answer of 17 or more bytes starting with 2 is parsed as
            // format 2, while a 12-byte one falls through to format 0.
            if (format == devType)
            {
                return ParseFormat0RequestCommandAnswer(devType, data);
            }

            // Any other first byte fails the call with an exception rather than returning null.
            throw new HttpRequestException($"Invalid RequestCommand answer [unknown format '{format}']");
        }

        /// <summary>
        /// Parses a Format-0 answer from 'RequestCommand'
        /// </summary>
        protected static WebService.RequestCommand ParseFormat0RequestCommandAnswer(byte devType, byte[] data)
        {
            WebService.RequestCommand command = new WebService.RequestCommand();

            using (MemoryStream buff = new MemoryStream(data))
            {
                command.DeviceType = buff.ReadBYTE();
                command.Interval = buff.ReadUInt();
                command.UnixTime = buff.ReadUInt();
                // Format 0 has no millisecond, command-interval or keep-alive fields, so fixed
                // values of 0, 5 and 0 are used.
                command.UnixMillis = 0;
                command.Disabled = buff.ReadBool();
                command.CmdInterval = 5;
                command.CmdKeepAlive = 0;

                // Converters add 5 bytes after the header: milliseconds (2), NetId, Channel and
                // Address; Index and Count are fixed at 0 and 1.
                if (MainController.IsRfDevTypeConverter(devType))
                {
                    command.UnixMillis = buff.ReadUShort();
                    command.RFConfig = new RFGatewayController.GatewayRfConfig()
                    {
                        NetId = buff.ReadBYTE(),
                        Channel = (Amb8626Channel)buff.ReadBYTE(),
                        Address = buff.ReadBYTE(),
                        Index = 0,
                        Count = 1
                    };

                    // The Address byte is still read above so the position stays aligned for the
                    // command entries.
                    command.RFConfig.Address = 254; // fix Gateway-Address for Converter
                }

                // The remaining bytes are command entries, each a 14-byte header (id 4, mode 1,
                // device 4, command 1, timeout 2, data length 2) followed by the data; e.g. an
                // entry with 3 data bytes takes 17 bytes.
                while (buff.Position < data.Length)
                {
                    WebService.RequestCommand.RequestCommandEntry cmd = new WebService.RequestCommand.RequestCommandEntry()
                    {
                        CommandId = buff.ReadUInt(),
                        GatewayMode = buff.ReadBYTE(),
                        DeviceId = buff.ReadUInt(),
                        Command = buff.ReadBYTE(),
                        Timeout = buff.ReadUShort()
                    };

                    // The 2-byte length sizes the payload array, so a length of 0 gives an empty
                    // array and reads nothing.
                    cmd.CommandData = new byte[buff.ReadUShort()];
                    buff.Read(cmd.CommandData, 0, cmd.CommandData.Length);

                    command.Commands.Add(cmd);
                }
            }

            return command;
        }

        /// <summary>
        /// Parses a Format-2 or Format-3 answer from 'RequestCommand'
        /// </summary>
        protected static WebService.RequestCommand ParseFormat_2_3_RequestCommandAnswer(byte devType, byte[] data)
        {
            WebService.RequestCommand command = new WebService.RequestCommand();

            using (MemoryStream buff = new MemoryStream(data))
            {
                // Skips the format byte that ParseRequestCommandAnswer already checked.
                buff.ReadBYTE();

                command.DeviceType = buff.ReadBYTE();
                command.Interval = buff.ReadUInt();
                command.UnixTime = buff.ReadUInt();
                command.UnixMillis = buff.ReadUShort();
                command.Disabled = buff.ReadBool();

                command.CmdInterval = buff.ReadUShort();
                command.CmdKeepAlive = buff.ReadUShort();

                // Here milliseconds are part of the common header, and converters add five bytes:
                // NetId, Channel, Address, Index and Count.
                if (MainController.IsRfDevTypeConverter(devType))
                {
                    command.RFConfig = new RFGatewayController.GatewayRfConfig()
                    {
                        NetId = buff.ReadBYTE(),
                        Channel = (Amb8626Channel)buff.ReadBYTE(),
                        Address = buff.ReadBYTE(),
                        Index = buff.ReadBYTE(),
                        Count = buff.ReadBYTE()
                    };

                    command.RFConfig.Address = 254; // fix Gateway-Address for Converter
                    // A Count of 0 is raised to 1; e.g. Index 2 with Count 0 becomes Index 2 with
                    // Count 1.
                    command.RFConfig.Count = Math.Max(command.RFConfig.Count, (byte)1);
                }

                // Entries use the same 14-byte header plus data layout as format 0.
                while (buff.Position < data.Length)
                {
                    WebService.RequestCommand.RequestCommandEntry cmd = new WebService.RequestCommand.RequestCommandEntry()
                    {
                        CommandId = buff.ReadUInt(),
                        GatewayMode = buff.ReadBYTE(),
                        DeviceId = buff.ReadUInt(),
                        Command = buff.ReadBYTE(),
                        Timeout = buff.ReadUShort()
                    };

                    cmd.CommandData = new byte[buff.ReadUShort()];
                    buff.Read(cmd.CommandData, 0, cmd.CommandData.Length);

                    command.Commands.Add(cmd);
                }
            }

            return command;
        }
    }
}
