/*
 * Runs each FG2 session operation against the fake gateway and checks both the data that comes
 * back and the commands the gateway received. Connect must succeed first: every logger job is
 * refused or returns null on a client that is not connected. The commands show the order each job
 * follows. It first selects the logger by net id and serial, then reads or writes memory, and ends
 * with "s7 0 $1 $0". Helper methods place parameter bytes and network parameter files into the
 * fake logger and gateway before a read.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JaldaTro.Model;
using Xunit;

namespace JaldaTro.Tests;

/// <summary>
/// The gateway session jobs through FG2 against the fake gateway. The gateway listens on 127.0.0.2 (loopback): FG2
/// treats 127.0.0.1 as a gateway on this machine and then takes files from Decode.DecoderPath instead of the protocol.
/// </summary>
public sealed class FG2SessionTests : IDisposable
{
	private readonly FakeFG2Gateway _gateway = new();
	private readonly FakeLogger _logger = new();
	private readonly FG2 _fg2;

	public FG2SessionTests()
	{
		_gateway.Loggers.Add(_logger);
		_fg2 = _gateway.Client();
	}

	public void Dispose()
	{
		_fg2.Disconnect();
		_gateway.Dispose();
	}

	/// <summary>
	/// Every test that talks to a logger calls this first, because the jobs need an open session.
	/// </summary>
	private void Connect() => Assert.True(_fg2.Connect());

	[Theory]
	[InlineData(true)]  // info in the greeting
	[InlineData(false)] // info asked with "i"
	public void Connect_ReadsTheInterfaceInfos(bool infoInGreeting)
	{
		_gateway.InfoInGreeting = infoInGreeting;

		Connect();
		var info = _fg2.ReadInterfaceInfos();

		Assert.Equal(0x3C917912u, info.Serial);
		Assert.Equal(InterfaceEntry.EInterfaceType.ProBox2, info.Type);
		Assert.Equal(2.3f, info.Version);
		Assert.Equal(_gateway.Time, info.InterfaceTime);
		// "i" is sent only when the greeting carries no interface info.
		Assert.Equal(infoInGreeting ? 0 : 1, _gateway.Commands.Count(c => c == "i"));

		_fg2.Disconnect();
		// Disconnect ends the session with "x" as the last command.
		Assert.Equal("x", _gateway.Commands[^1]);
	}

	[Fact]
	public void Connect_FailsWhenNothingListens()
	{
		// Binding to port 0 and stopping at once gives a free port on which nothing listens.
		var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();

		var fg2 = new FG2("127.0.0.2", port);

		Assert.False(fg2.Connect());
		// A failed connect leaves no interface info to read.
		Assert.Null(fg2.ReadInterfaceInfos());
	}

	[Theory]
	[InlineData("BUSY\n")]       // no OK
	[InlineData("OK:ZZ\n")]      // info that is no hex record
	public void Connect_FailsOnABadGreeting(string greeting)
	{
		_gateway.Greeting = greeting;

		Assert.False(_fg2.Connect());
		Assert.Null(_fg2.ReadInterfaceInfos());
	}

	[Fact]
	public void ReadHelloList_ListsTheLoggersHeard()
	{
		Connect();

		var hello = Assert.Single(_fg2.ReadHelloList());

		Assert.Equal(_logger.Serial, hello.Serial);
		// SerialString is the serial written in hex.
		Assert.Equal("1C10042", hello.SerialString);
		Assert.Equal(0xAu, hello.NetId);
		Assert.Equal(42u, hello.Signal);
		Assert.Equal(7u, hello.AGE_ND);
		// The hello list is read with "h" once "s7 0 $1 $0" has been sent.
		Assert.Equal(["s7 0 $1 $0", "h"], _gateway.Commands[^2..]);
	}

	[Fact]
	public void ReadHelloLiveList_GivesLiveValues()
	{
		Connect();

		var live = Assert.Single(_fg2.ReadHelloLiveList());

		Assert.Equal(_logger.Serial, live.Serial);
		Assert.True(live.HasValue());
		Assert.Equal((21.5f, 45.25f, 410f), (live.Value0, live.Value1, live.Value2));
		Assert.Equal(_logger.Time, live.UpdateDate);
		Assert.Equal(3.012f, live.Voltage);
		Assert.Equal(12.5f, live.BatteryUsed);
		Assert.Equal(12u, live.AGE);
	}

	[Fact]
	public void ReadIdentifyDevice_DescribesTheLogger()
	{
		// One sample makes MemPos differ from zero, so the check against the log's byte count
		// means something.
		_logger.AddSample(_logger.Time, 1f);
		Connect();

		var id = _fg2.ReadIdentifyDevice(_logger.Serial, _logger.NetId);

		Assert.Equal(IdentifyEntry.DeviceType.HLRCB, id.Type);
		Assert.Equal(2.3f, id.Version);
		Assert.Equal(0x12345678u, id.Cookie);
		Assert.Equal(_logger.Time, id.DeviceTime);
		Assert.Equal((uint)_logger.Log.Count, id.MemPos);
		Assert.Equal(0x10000u, id.MemMax);
		Assert.Equal(2000u, id.EnergyCounter);
		// Identify selects the logger with its net id and its serial in hex. It then sends g3, m
		// and p, and finally returns with s7.
		Assert.Equal(["s$1d 0 $A $1C10042", "g3", "m", "p", "s7 0 $1 $0"], _gateway.Commands[^5..]);
	}

	private void PutParameters()
	{
		// The parameter block starts at 0x880. Channel records start at 0x280 into the block and
		// are 32 bytes each, so channel 1 starts at 0x2A0. Byte 25 of a record gives the channel
		// kind, and numbers are big-endian.
		var memory = _logger.ParamMemory;
		BinaryPrimitives.WriteUInt16BigEndian(memory.AsSpan(0x880 + 10), 150); // LogPeriode2Sec
		Encoding.UTF8.GetBytes("Room 1\0").CopyTo(memory, 0x880 + 24);      // Description
		memory[0x880 + 44] = 2;                                                // LiveMode
		BinaryPrimitives.WriteSingleBigEndian(memory.AsSpan(0x880 + 0x280), 0.5f); // channel 0 offset
		memory[0x880 + 0x280 + 25] = 0x01;                                     // channel 0 Temp1
		memory[0x880 + 0x2A0 + 25] = 0x03;                                     // channel 1 RH1
	}

	[Fact]
	public void ReadDeviceParameters_ReadsSettingsAndChannels()
	{
		PutParameters();
		Connect();

		var parameters = _fg2.ReadDeviceParameters(_logger.Serial, _logger.NetId);

		Assert.Equal(150, parameters.LogPeriode2Sec);
		Assert.Equal("Room 1", parameters.Description);
		Assert.Equal(2, parameters.LiveMode);
		Assert.Equal(2, parameters.Channels.Count);
		Assert.Equal(0.5f, parameters.Channels[0].Offset);
		Assert.True(parameters.Channels[0].IsTemp());
		Assert.True(parameters.Channels[1].IsHumi());
		Assert.Contains("m$0800$0880", _gateway.Commands);
		// 0xB40 - 0x880 = 0x2C0, which is 0x280 + 2 × 32. That range covers exactly the two
		// channels checked above.
		Assert.Contains("m$0880$0B40", _gateway.Commands);
	}

	[Fact]
	public void WriteParameters_WritesTheChangedBlocks()
	{
		PutParameters();
		Connect();
		var parameters = _fg2.ReadDeviceParameters(_logger.Serial, _logger.NetId);
		parameters.LogPeriode2Sec = 30;
		parameters.StopMode = 0;
		parameters.Description = "Store";

		Assert.True(_fg2.WriteParameters(_logger.Serial, _logger.NetId, parameters));

		// The logger's memory must match the block serialized after the changes, byte for byte.
		Assert.Equal(parameters.GetParamBytes(), _logger.ParamMemory[0x880..0xB40]);
		Assert.Equal("Store", _fg2.ReadDeviceParameters(_logger.Serial, _logger.NetId).Description);
	}

	[Fact]
	public void WriteParameters_StopsAtTheFirstRefusedBlock()
	{
		Connect();
		// 40 channels reach past the logger's parameter memory, so a block is refused.
		var parameters = new DeviceParameters(new byte[0x280 + 40 * 32]);

		Assert.False(_fg2.WriteParameters(_logger.Serial, _logger.NetId, parameters));

		var refused = _gateway.Commands.FindLastIndex(c => c.StartsWith("w$"));
		// After the refused write the only command sent is the return with s7, so no further
		// blocks are written.
		Assert.Equal(["s7 0 $1 $0"], _gateway.Commands[(refused + 1)..]);
	}

	[Fact]
	public void WriteDeviceTime_SetsTheLoggerClock()
	{
		Connect();
		var time = new DateTime(2026, 12, 13, 11, 22, 34);

		Assert.True(_fg2.WriteDeviceTime(_logger.Serial, _logger.NetId, time));

		Assert.Equal(time, _logger.Time);
	}

	[Fact]
	public void WriteInterfaceTime_SetsTheGatewayClock()
	{
		Connect();
		var time = new DateTime(2026, 12, 13, 11, 22, 35);

		Assert.True(_fg2.WriteInterfaceTime(time));

		// 35 seconds are stored as 34, because the gateway clock counts in 2-second steps.
		Assert.Equal(time.AddSeconds(-1), _gateway.Time); // 2-second units
	}

	[Fact]
	public void UnknownLogger_GivesNoDataAndNoSuccess()
	{
		Connect();

		// An unknown serial gives null for reads and false for writes, and the log out value is
		// null.
		Assert.Null(_fg2.ReadIdentifyDevice(0x999, 1));
		Assert.Null(_fg2.ReadDeviceParameters(0x999, 1));
		Assert.False(_fg2.WriteDeviceTime(0x999, 1, DateTime.Now));
		Assert.False(_fg2.ClearFlash(0x999, 1));
		Assert.False(_fg2.ReadLogFile(0x999, 1, out var log));
		Assert.Null(log);
	}

	[Fact]
	public void ClearFlash_ErasesTheLogMemory()
	{
		_logger.AddSample(_logger.Time, 1f);
		Connect();

		Assert.True(_fg2.ClearFlash(_logger.Serial, _logger.NetId));

		Assert.Empty(_logger.Log);
	}

	[Fact]
	public void UpdateFirmware_UploadsAndActivatesTheFile()
	{
		var file = Path.GetTempFileName();
		var firmware = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
		File.WriteAllBytes(file, firmware);
		Connect();

		try
		{
			Assert.True(_fg2.UpdateFirmware(_logger.Serial, _logger.NetId, file));
		}
		finally
		{
			File.Delete(file);
		}

		Assert.Equal(firmware, _logger.Firmware);
		// Once the file has been deleted the upload cannot read it and reports failure.
		Assert.False(_fg2.UpdateFirmware(_logger.Serial, _logger.NetId, file)); // file gone
	}

	[Fact]
	public void UpdateFirmware_NamesTheGatewayFileWithBackslashes()
	{
		var file = Path.GetTempFileName();
		File.WriteAllBytes(file, [1, 2, 3]);
		Connect();

		Assert.True(_fg2.UpdateFirmware(_logger.Serial, _logger.NetId, file));

		File.Delete(file);
		// The gateway path is built from the serial in hex with backslashes, whatever separator
		// this machine uses.
		Assert.Contains(@"g 1C10042\par\1C10042_firmware.bin", _gateway.Commands);
	}

	[Fact]
	public void AdjustCO2_SendsTheReferenceOnlyWhenConnected()
	{
		// Without a session the reference value is not sent.
		Assert.False(_fg2.AdjustCO2(_logger.Serial, _logger.NetId, 400));
		Connect();

		Assert.True(_fg2.AdjustCO2(_logger.Serial, _logger.NetId, 400));

		Assert.Equal(400, _logger.Co2Reference);
	}

	private static byte[] NetParameters(string ip, bool dhcp)
	{
		// A 320-byte network parameter file: the IP is at 288, the netmask at 292 and the DHCP
		// flag at 304.
		var data = new byte[320];
		IPAddress.Parse(ip).GetAddressBytes().CopyTo(data, 288);
		IPAddress.Parse("255.0.0.0").GetAddressBytes().CopyTo(data, 292);
		data[304] = (byte)(dhcp ? 1 : 0);
		return data;
	}

	[Fact]
	public void ReadProBoxNetParameters_ReadsTheNewestParameterFile()
	{
		_gateway.Files["3C917912/par/3C917912_1738751256.f2p"] = NetParameters("127.0.0.7", false).ToList();
		_gateway.Files["3C917912/par/3C917912_1738751300.f2p"] = NetParameters("127.0.0.8", true).ToList();
		// Suffix 900 sorts after the others as text but is the smallest number. Choosing
		// 1738751300 therefore shows that the newest file is picked by numeric value.
		_gateway.Files["3C917912/par/3C917912_900.f2p"] = NetParameters("127.0.0.9", false).ToList();
		// Before Connect no parameters can be read.
		Assert.Null(_fg2.ReadProBoxNetParameters());
		Connect();

		var parameters = _fg2.ReadProBoxNetParameters();

		Assert.Equal(IPAddress.Parse("127.0.0.8"), parameters.IP);
		Assert.Equal(IPAddress.Parse("255.0.0.0"), parameters.Netmask);
		Assert.True(parameters.DHCP);
	}

	[Fact]
	public void ReadProBoxNetParameters_SkipsTheNewparAndFirmwareFiles()
	{
		_gateway.Files["3C917912/par/3C917912_1738751256.f2p"] = NetParameters("127.0.0.7", false).ToList();
		_gateway.Files["3C917912/par/3C917912_newpar.f2p"] = NetParameters("127.0.0.8", false).ToList();
		_gateway.Files["3C917912/par/3C917912_firmware.bin"] = [1, 2, 3];
		Connect();

		Assert.Equal(IPAddress.Parse("127.0.0.7"), _fg2.ReadProBoxNetParameters().IP);
	}

	[Fact]
	public void WriteProBoxNetParameters_StoresTheNewFile()
	{
		Connect();
		var parameters = new ProBoxFileParameters(new byte[320]) { IP = IPAddress.Parse("127.0.0.9"), DHCP = false };

		Assert.True(_fg2.WriteProBoxNetParameters(parameters));

		// Storing the file ends with "Q". Reading again then returns the new IP.
		Assert.Equal("Q", _gateway.Commands[^1]);
		Assert.Equal(IPAddress.Parse("127.0.0.9"), _fg2.ReadProBoxNetParameters().IP);
	}
}
