// Stand-in for the HygroLog drivers of the maker's driver library (namespaces RoDevicePortable.Driver.HygroLog.*):
// every request is answered by the stand-in logger at the port and bus address (StandIn/StandInDevice.cs).
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using RoDevicePortable.StandIn;
using static RoDevicePortable.PortDriver.AsciiProtocoll;

namespace RoDevicePortable.Driver.HygroLog
{
    public class HygroLogBase
    {
        public enum HygroLogDriverType
        {
            HygroLogNT = 0,
            HygroLogNTF = 1,
            HygroFlex = 2,
        }

        public HygroLogBase(Type portType, string portAddress, char deviceId, int deviceAddress, bool slave)
        {
            PortType = portType;
            PortAddress = StandInDevice.PortKey(portAddress);
            DeviceID = deviceId;
            DeviceAddress = deviceAddress;
            Slave = slave;
        }

        public HygroLogDriverType DriverType { get; private set; }
        public int Baudrate { get; set; }
        public Type PortType { get; }
        public string PortAddress { get; }
        public char DeviceID { get; }
        public int DeviceAddress { get; set; }
        public int ReceiveAddress { get; private set; }
        public bool Slave { get; }

        public void AutoDetectDriverType()
        {
            if (Enum.TryParse(StandInDevice.FamilyAt(PortAddress, DeviceAddress), out HygroLogDriverType type))
                DriverType = type;
        }

        private protected Code Request(Func<StandInDevice, Code> request)
        {
            var code = StandInDevice.Call(PortAddress, DeviceAddress, false, 0, request);
            if (code != Code.Timeout)
                ReceiveAddress = DeviceAddress;
            return code;
        }
    }
}

namespace RoDevicePortable.Driver.HygroLog.HygroFlex
{
    public class Flex : HygroLogBase
    {
        public Flex(Type portType, string portAddress, char deviceId, int deviceAddress, bool slave)
            : base(portType, portAddress, deviceId, deviceAddress, slave)
        {
        }

        public Code ReadProperties(FlexProperties props, int writeTimeout, int readTimeout) => Request(d => d.Read(props));

        public Code WriteProperties(FlexProperties props, int writeTimeout, int readTimeout) => Request(d => d.Write(props));
    }
}

namespace RoDevicePortable.Driver.HygroLog.HygroLogNT
{
    public class HLNT : HygroLogBase
    {
        public HLNT(Type portType, string portAddress, char deviceId, int deviceAddress, bool slave)
            : base(portType, portAddress, deviceId, deviceAddress, slave)
        {
        }

        public Code ReadMeasurementData(HygroLogMeasurement meas, int writeTimeout, int readTimeout) => Request(d => d.Read(meas));

        public Code ReadStatusData(HLNTStatus status, int writeTimeout, int readTimeout) => Request(d => d.Read(status));

        public Code ReadProperties(HLNTProperties props, int writeTimeout, int readTimeout) => Request(d => d.Read(props));

        public Code WriteProperties(HLNTProperties props, int writeTimeout, int readTimeout) => Request(d => d.Write(props));

        public Code ReadLogConfig(HLNTLogConfig cfg, int writeTimeout, int readTimeout) => Request(d => d.Read(cfg));

        public Code WriteLogConfig(HLNTLogConfig cfg, int writeTimeout, int readTimeout) => Request(d => d.Write(cfg));

        public Code ReadDirectory(List<HLNTDirectoryEntry> entries, int writeTimeout, int readTimeout) => Request(d => d.ReadDirectory(entries));

        public Code ReadFile(HLNTLogFile file, int writeTimeout, int readTimeout) => Request(d => d.ReadFile(file));

        public Code DeleteFile(HLNTDirectoryEntry entry, int writeTimeout, int readTimeout) => Request(d => d.DeleteFile(entry.FileName));

        public Code StopProbeLogging(int probe, int writeTimeout, int readTimeout) => Request(d => d.StopLogging(probe));

        public Code UpdateTime(DateTime time, int writeTimeout, int readTimeout) => Request(d => d.SetClock(time));

        public Code WriteDeviceLock(bool locked, string password, int writeTimeout, int readTimeout) => Request(d => d.SetLock(locked, password));

        public Code WriteTest(int number, int writeTimeout, int readTimeout) => Request(d => d.LoggerTest(number));
    }

    public partial class HLNTLogFile
    {
        // The file as read from the logger (layout: see StandInDevice.Content).
        internal byte[] Content;

        public HLNTLogFileContent ConvertFromBinary()
        {
            if (Content == null)
                return null;
            var content = new HLNTLogFileContent();
            using var reader = new BinaryReader(new MemoryStream(Content));
            try
            {
                while (reader.BaseStream.Position < Content.Length)
                {
                    var time = new DateTime(reader.ReadInt64());
                    var values = new float[reader.ReadByte()];
                    for (var i = 0; i < values.Length; i++)
                        values[i] = reader.ReadSingle();
                    content.Data.Add(new HLNTLogFileContent.DataEntry { TimeStamp = time, Values = values });
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            return content;
        }
    }
}
