// Stand-in for the A3000-family device driver of the maker's driver library (namespace RoDevicePortable.Driver.A3000):
// every request is answered by the stand-in device at the port and bus address (StandIn/StandInDevice.cs).
using RoDevicePortable.StandIn;
using wDevicePortable.Driver.Enums;
using static RoDevicePortable.PortDriver.AsciiProtocoll;

namespace RoDevicePortable.Driver.A3000
{
    public class DeviceBase
    {
        public enum RoDriverType
        {
            A3000F = 0,
            CRP1 = 1,
            HF5 = 2,
            HP23 = 3,
            HYGROCLIP = 4,
            PF4 = 5,
            PF5 = 6,
        }

        public DeviceBase(Type portType, string portAddress, char deviceId, int deviceAddress, bool slave)
        {
            PortType = portType;
            PortAddress = StandInDevice.PortKey(portAddress);
            DeviceID = deviceId;
            DeviceAddress = deviceAddress;
            Slave = slave;
        }

        public RoDriverType DriverType { get; private set; }
        public int Baudrate { get; set; }
        // Requests go to the probe HCCProbeNumber behind the device (HCC interface or HygroLog logger).
        public bool ComViaHCC { get; set; }
        public bool ComViaHygroLog { get; set; }
        public byte HCCProbeNumber { get; set; }
        public Type PortType { get; }
        public string PortAddress { get; }
        public char DeviceID { get; }
        public int DeviceAddress { get; set; }
        public int ReceiveAddress { get; private set; }
        public bool Slave { get; }

        public void AutoDetectDriverType(DeviceMeasurement meas)
        {
            if (Enum.TryParse(StandInDevice.FamilyAt(PortAddress, DeviceAddress), out RoDriverType type))
                DriverType = type;
        }

        public Code Read(IReadObject obj, int writeTimeout, int readTimeout) => Request(d => d.Read(obj));

        public Code Write(IWriteObject obj, int writeTimeout, int readTimeout) => Request(d => d.Write(obj));

        public Code TestCommand(ITestCommand cmd, int writeTimeout, int readTimeout) => Request(d => d.Test(cmd));

        private Code Request(Func<StandInDevice, Code> request)
        {
            var code = StandInDevice.Call(PortAddress, DeviceAddress, ComViaHCC || ComViaHygroLog, HCCProbeNumber, request);
            if (code != Code.Timeout)
                ReceiveAddress = DeviceAddress;
            return code;
        }
    }

    /// <summary>The firmware's names of the six adjust operations.</summary>
    public static class FirmwareCommandsA3000F
    {
        public const RfAdjustCommand AdjustReadLimits = RfAdjustCommand.ReadAdjustInfo;
        public const RfAdjustCommand AdjustAddPoint = RfAdjustCommand.Acquire;
        public const RfAdjustCommand AdjustDeleteAcquired = RfAdjustCommand.DeleteAcquired;
        public const RfAdjustCommand AdjustAdjust = RfAdjustCommand.Adjust;
        public const RfAdjustCommand AdjustAddAndAdjust = RfAdjustCommand.AcquireAdjust;
        public const RfAdjustCommand AdjustDeleteAdjust = RfAdjustCommand.DeleteUserAdjust;
    }
}
