/*
 * Runs the converter's RF gateway end to end against a simulated radio. RfConverter writes a
 * dongle description with two loggers to a temp file, points RF_DONGLE_FILE at it, gives the
 * converter's cloud record its RF fields and waits until the RF debug object appears. The tests
 * then queue RF commands in the fake cloud through Queue or F.Send, and check the responses, the
 * local RF database and the uploaded measurements. RfGatewayWithoutDongleTests gives the same
 * cloud RF settings with no dongle file and checks that the radio stays off.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CloudService;
using wDevicePortable.Driver.Enums;
using wDevicePortable.PortDriver;
using Xunit;

namespace AlleRen.Tests;

/// <summary>
/// The converter of <see cref="ConverterFixture"/> with a radio dongle and two RF loggers described in RF_DONGLE_FILE,
/// and an RF configuration in the cloud, so that MainController starts its RFGatewayController's radio.
/// </summary>
public sealed class RfConverter : IDisposable
{
    public const uint Logger1 = 20001; // already has address 5
    public const uint Logger2 = 20002; // not assigned: asks with INIT
    /// <summary>
    /// Logger1 carries two values and an Address, while Logger2 carries one value and no address;
    /// the expected payloads in the tests below are built from these serials and values.
    /// </summary>
    private const string DongleJson = """
        { "Port": "/dev/ttyRF0", "Loggers": [
          { "Serial": 20001, "DeviceType": 1, "Interval": 5, "FirmwareId": 1001, "Address": 5,
            "Values": [ { "Type": "Temperature", "Value": 21.5 }, { "Type": "Humidity", "Value": 45.25 } ] },
          { "Serial": 20002, "DeviceType": 1, "Interval": 5, "FirmwareId": 1001,
            "Values": [ { "Type": "Temperature", "Value": 4.5 } ] } ] }
        """;

    /// <summary>
    /// GetTempFileName creates the file at once; the constructor overwrites it and Dispose deletes
    /// it.
    /// </summary>
    private readonly string _dongleFile = Path.GetTempFileName();
    public ConverterFixture F { get; } = new();
    /// <summary>
    /// Taken when the fixture is built, before the radio starts, so it is a lower bound for every
    /// RF measurement stored or uploaded afterwards.
    /// </summary>
    public DateTime Started { get; } = DateTime.UtcNow;

    public RfConverter()
    {
        File.WriteAllText(_dongleFile, DongleJson);
        // The variable and the cloud record's RF net, channel and count are all set before
        // EnsureEnabled, so the converter sees both when it starts; the wait ends once
        // GetRFDebugObject is no longer null.
        Environment.SetEnvironmentVariable("RF_DONGLE_FILE", _dongleFile);
        var conv = F.Cloud.Find(F.Serial);
        conv.RfNetId = 1;
        conv.RfChannel = 106;
        conv.RfCount = 1;
        F.EnsureEnabled();
        ConverterFixture.WaitFor(() => F.Main.GetRFDebugObject() != null, 30);
    }

    public void Dispose()
    {
        // The fixture goes first, so the converter is stopped before its dongle file and variable
        // are removed.
        F.Dispose();
        Environment.SetEnvironmentVariable("RF_DONGLE_FILE", null);
        File.Delete(_dongleFile);
    }

    /// <summary>
    /// Queues one command for this converter in the fake cloud, sending the RfCommand as its byte
    /// value.
    /// </summary>
    public QueuedCommand Queue(byte gatewayMode, uint deviceId, RfCommand command, byte[] data, ushort timeout = 60)
        => F.Cloud.Queue(F.Serial, gatewayMode, deviceId, (byte)command, timeout, data);

    /// <summary>
    /// One queued command can have several responses, as the firmware update shows, so all of them
    /// are kept in cloud order.
    /// </summary>
    public List<CommandResponse> Responses(QueuedCommand cmd)
        => F.Cloud.Responses(F.Serial).Where(r => r.CommandId == cmd.CommandId).ToList();

    /// <summary>
    /// Searches the serialized debug object for the serial; the trailing comma keeps 20001 from
    /// matching inside a longer number such as 200015.
    /// </summary>
    public bool IsAssigned(uint serial)
        => JsonSerializer.Serialize(F.Main.GetRFDebugObject()).Contains($"\"SerialNumber\":{serial},");

    /// <summary>The cloud's SetRFAssignment: <c>u32 serial, bool enable, u16 interval (s), u16 address</c>; it has no answer.</summary>
    public void Assign(uint serial, byte address)
    {
        // The fields go in the order the summary gives; the interval is fixed at 5, like the
        // loggers' Interval in the dongle file, and the address is widened to u16.
        var ms = new MemoryStream();
        ms.Write(serial);
        ms.Write(true);
        ms.Write((ushort)5);
        ms.Write((ushort)address);
        // The command has no response to wait for, so success is read from the debug object
        // instead.
        Queue(0, 0, RfCommand.SetRFAssignment, ms.ToArray());
        ConverterFixture.WaitFor(() => IsAssigned(serial), 20);
    }
}

/// <summary>The radio, RF uploads, device init and assignment, LOGDATA and the RF firmware update.</summary>
[Collection("Converter")]
public class RfGatewayTests : IClassFixture<RfConverter>
{
    private readonly RfConverter _c;

    public RfGatewayTests(RfConverter c) => _c = c;

    [Fact]
    public void Radio_starts_and_both_loggers_measurements_are_stored_and_uploaded()
    {
        // The dongle file makes the module show as present, and the converter reports the RF
        // device type to the cloud.
        Assert.True(_c.F.Main.IsAmber8665ModuleAvailable());
        Assert.Equal((byte)BasicDeviceType.ConverterWithRF, _c.F.Cloud.Find(_c.F.Serial).DevType);

        // The window runs from Started to a minute ahead, so both loggers' first readings fall
        // inside it; 45.25 and 4.5 are values from the dongle JSON.
        ConverterFixture.WaitFor(() =>
            _c.F.Main.GetAllRfDbValues(RfConverter.Logger1, _c.Started, DateTime.UtcNow.AddMinutes(1)).Any(v => v.ValueType == (int)MeasurePointType.Humidity && v.Val == 45.25f)
            && _c.F.Main.GetAllRfDbValues(RfConverter.Logger2, _c.Started, DateTime.UtcNow.AddMinutes(1)).Any(v => v.Val == 4.5f), 30);

        ConverterFixture.WaitFor(() =>
        {
            // Only uploads tagged with the rf source count, so measurements from other paths of
            // the converter can't end the wait.
            var up = _c.F.Cloud.Measurements(_c.F.Serial).Where(m => m.Source == "rf").ToList();
            return up.Any(m => m.DeviceSerial == RfConverter.Logger1 && m.Value == 21.5f) && up.Any(m => m.DeviceSerial == RfConverter.Logger2 && m.Value == 4.5f);
        }, 30);
    }

    [Fact]
    public void Init_enable_device_init_and_assignment_from_the_cloud_take_effect()
    {
        // The unassigned logger's next INIT answers the open RfInitEnable
        var enable = _c.Queue(0, 0, RfCommand.RfInitEnable, [1], 30);
        // WaitFor hands back the first response, which can only come once Logger2 sends INIT while
        // the enable is open.
        var init = ConverterFixture.WaitFor(() => _c.Responses(enable).FirstOrDefault(), 30);
        Assert.Equal(0, init.Status);
        // The expected INIT report holds Logger2's serial and the Temperature type of its single
        // value from the dongle file.
        var ms = new MemoryStream();
        ms.Write((byte)1);
        ms.Write(RfConverter.Logger2);
        ms.Write((byte)1);
        ms.Write((byte)MeasurePointType.Temperature);
        Assert.Equal(ms.ToArray(), Convert.FromHexString(init.DataHex));

        // Init data to the logger, which is then assigned under the address given (in the devType field)
        ms = new MemoryStream();
        // Init data for Logger2; IsAssigned is checked right after Send returns, without a wait,
        // so the assignment must already be visible when the response arrives.
        ms.Write(RfConverter.Logger2);
        ms.Write((byte)0);
        ms.Write((byte)7);
        ms.Write((byte)0);
        ms.Write((ushort)5);
        ms.Write((ushort)0);
        Assert.Equal(0, _c.F.Send(0, 0, RfCommand.RfDeviceInit, ms.ToArray(), 30).Status);
        Assert.True(_c.IsAssigned(RfConverter.Logger2));

        // Assignment
        _c.Assign(RfConverter.Logger1, 5);
    }

    [Fact]
    public void Logdata_not_held_locally_is_read_from_the_logger()
    {
        // Each test that needs Logger1 assigned calls Assign itself, because xUnit gives no fixed
        // order to the tests sharing this fixture.
        _c.Assign(RfConverter.Logger1, 5);

        var ms = new MemoryStream();
        // The window reaches an hour past both ends of the run, so every reading since Started
        // falls inside it.
        ms.Write(_c.Started.AddHours(-1));
        ms.Write(DateTime.UtcNow.AddHours(1));
        var resp = _c.F.Send(1, RfConverter.Logger1, RfCommand.LOGDATA, ms.ToArray(), 30, 30);
        Assert.Equal(0, resp.Status);

        var data = new MemoryStream(Convert.FromHexString(resp.DataHex));
        // The two type bytes match Logger1's two values, Temperature then Humidity, in dongle-file
        // order; a timestamp and the two floats follow in the same order.
        Assert.Equal([6, 2, 0, (byte)MeasurePointType.Temperature, 0, (byte)MeasurePointType.Humidity], data.ReadByteArray(6));
        // Allows a reading stamped up to two seconds before Started.
        Assert.InRange(data.ReadDateTime(), _c.Started.AddSeconds(-2), DateTime.UtcNow);
        Assert.Equal(21.5f, data.ReadFloat());
        Assert.Equal(45.25f, data.ReadFloat());
    }

    [Fact]
    public void Firmware_update_runs_to_its_end()
    {
        _c.Assign(RfConverter.Logger1, 5);

        // Image: firmware (with a run of 0xFF parts) + [u16 id][u16 ~id][u16 CRC16]
        const ushort fwId = 1001;
        // The fixed seed gives the same 700 bytes on every run; bytes 64 to 383 are then
        // overwritten with 0xFF.
        var fw = new byte[700];
        new Random(3).NextBytes(fw);
        Array.Fill(fw, (byte)0xFF, 64, 320);
        var image = new MemoryStream();
        image.Write(fw);
        // Trailer: 1001 and its complement 64534 (0xFC16), then a CRC16 over the 704 bytes before
        // it, for a 706-byte image.
        image.Write(fwId);
        // unchecked is needed because ~ on the constant gives the int -1002, which a constant cast
        // to ushort would otherwise reject at compile time.
        image.Write(unchecked((ushort)~fwId));
        image.Write((ushort)CRC16.CalcCRC16(image.ToArray(), 0, (int)image.Length));

        // HttpListener can't take port 0, so a TcpListener borrows a free port from the system and
        // releases it for the file server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var files = new HttpListener();
        files.Prefixes.Add($"http://127.0.0.1:{port}/");
        files.Start();
        string asked = null;
        // Serves exactly one request with the whole image and records the requested path for the
        // assertion below.
        _ = Task.Run(() =>
        {
            var ctx = files.GetContext();
            asked = ctx.Request.Url!.AbsolutePath;
            ctx.Response.OutputStream.Write(image.ToArray());
            ctx.Response.Close();
        });

        var ms = new MemoryStream();
        // The payload is the base URL and the file name, each ended by a NUL, then the firmware id
        // and a zero byte; the request path asserted below shows the converter joining them into
        // /fw/logger.bin.
        ms.Write(Encoding.UTF8.GetBytes($"http://127.0.0.1:{port}/fw\0logger.bin\0"));
        ms.Write(fwId);
        ms.Write((byte)0);
        var cmd = _c.Queue(1, RfConverter.Logger1, RfCommand.FW_UPDATE, ms.ToArray(), 120);

        // The wait ends on status 0 or 128; the asserts then require that 128 never came and that
        // 10 and 100 were both reported.
        ConverterFixture.WaitFor(() => _c.Responses(cmd).Any(r => r.Status == 0 || r.Status == 128), 90);
        Assert.Equal("/fw/logger.bin", asked);
        var statuses = _c.Responses(cmd).Select(r => r.Status).ToList();
        Assert.DoesNotContain((byte)128, statuses);
        Assert.Contains((byte)10, statuses);
        Assert.Contains((byte)100, statuses);

        // back on its own channel: the logger's measurements arrive again
        var after = DateTime.UtcNow;
        ConverterFixture.WaitFor(() => _c.F.Main.GetAllRfDbValues(RfConverter.Logger1, after, DateTime.UtcNow.AddMinutes(1)).Count > 0, 20);
    }
}

/// <summary>
/// Sharing the Converter collection keeps these tests from running in parallel with the RF tests,
/// which change RF_DONGLE_FILE for the whole process.
/// </summary>
[Collection("Converter")]
public class RfGatewayWithoutDongleTests : IClassFixture<ConverterFixture>
{
    private readonly ConverterFixture _f;

    public RfGatewayWithoutDongleTests(ConverterFixture f) => _f = f;

    [Fact]
    public void Without_a_dongle_file_the_converter_runs_without_radio()
    {
        // The cloud record gets the same net and channel as in RfConverter, but no dongle file is
        // given here.
        var conv = _f.Cloud.Find(_f.Serial);
        conv.RfNetId = 1;
        conv.RfChannel = 106;
        _f.EnsureEnabled();
        // a command without answer; once the converter reports it fetched, it has polled again since
        var cmd = _f.Cloud.Queue(_f.Serial, 0, 0, (byte)RfCommand.RfInitEnable, 60, [0]);
        ConverterFixture.WaitFor(() => _f.Cloud.Commands(_f.Serial).Any(q => q.CommandId == cmd.CommandId && q.Received), 30);

        // Despite the RF settings, the converter stays a plain Converter, with no module and no
        // debug object.
        Assert.Equal((byte)BasicDeviceType.Converter, conv.DevType);
        Assert.False(_f.Main.IsAmber8665ModuleAvailable());
        Assert.Null(_f.Main.GetRFDebugObject());
    }
}
