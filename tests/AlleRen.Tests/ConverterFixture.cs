using System.Net;
using System.Net.Sockets;
using AlleRen.Controller;
using AlleRen.Model;
using CloudService;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using wDevicePortable.Driver.Enums;
using Xunit;

namespace AlleRen.Tests;

/// <summary>
/// The converter (MainController), made safe first (software mode, shims for the host commands it may call),
/// pointed at the cloud stand-in on a loopback port, without a radio dongle. The cloud configures one
/// 8-channel current input module (a Modbus TCP device on loopback).
/// </summary>
public sealed class ConverterFixture : IDisposable
{
    public const int DeviceSqlId = 1;

    public WebApplication CloudApp { get; }
    public CloudState Cloud { get; }
    public string CloudAddress { get; }
    public ModbusInputModule Module { get; }
    public MainController Main { get; }
    public uint Serial => Settings.Instance.DeviceSerial;

    public ConverterFixture()
    {
        var dir = Directory.CreateTempSubdirectory("alleren-converter-").FullName;
        foreach (var cmd in new[] { "passwd", "reboot", "route", "date", "supervisorctl", "modprobe" })
        {
            var path = Path.Combine(dir, cmd);
            File.WriteAllText(path, "#!/bin/sh\nexit 0\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER", "true");
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Environment.SetEnvironmentVariable("RF_DONGLE_FILE", null);

        Module = new ModbusInputModule();

        CloudApp = CloudService.Program.Build(["--urls", "http://127.0.0.1:0"]);
        CloudApp.StartAsync().GetAwaiter().GetResult();
        CloudAddress = new Uri(CloudApp.Urls.First()).Authority;
        Cloud = CloudApp.Services.GetRequiredService<CloudState>();

        // Set on the settings, not through RMS_CONVERTER_* variables: those are read once per process, and the
        // next fixture's converter would be sent back to this one's cloud.
        Settings.Instance.WebServiceAddress = CloudAddress;
        Settings.Instance.WebServicePath = Settings.DEFAULTPATH;
        Settings.Instance.WebServiceHttps = false;
        Settings.Instance.AutoRespondPairingCommand = false;
        Settings.Instance.AESKey = null;
        Settings.Instance.DeviceId = 0;
        Settings.Instance.Save();

        // The converter starts without devices, connects to a cloud that has none for it and is enabled; only
        // then it gets the module. A configuration change restarts monitoring from the thread that took it,
        // and two restarts at once (at start-up: MainController's own start, the watchdog's stop while the
        // first connect waits for that restart) leave the controller broken (see the stand-in author's report).
        ForgetDevices();
        var conv = Cloud.Touch(Serial, false);
        conv.Enabled = true;
        conv.CmdInterval = 1;
        Main = new MainController(new WebServiceHttpClient());
        Main.Start();
        WaitFor(() => Main.WebServiceIsEnabled(), 30);
        Cloud.DefaultConfigXml = ModuleConfig(5);
        SendDirect(RfCommand.UpdateMonitoringConfig);
    }

    private static void ForgetDevices()
    {
        var db = Path.Combine(AppContext.BaseDirectory, "alleren.db");
        if (!File.Exists(db))
            return;
        using var con = new SqliteConnection($"Data Source={db}");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM [Devices]";
        try { cmd.ExecuteNonQuery(); } catch (SqliteException) { }
    }

    /// <summary>Monitoring configuration with the input module as device 1 polled every <paramref name="interval"/> s.</summary>
    public string ModuleConfig(int interval) => $"""
        <ArrayOfMonitoringConfig>
          <MonitoringConfig>
            <Id>{DeviceSqlId}</Id><Serial>0</Serial><Intervall>{interval}</Intervall>
            <Address><Mode>Item7</Mode><IpAddress>{Module.Address}</IpAddress><SlaveAddress>1</SlaveAddress>
              <IsSlave>false</IsSlave><UseAc300x>false</UseAc300x><DriverId>0</DriverId></Address>
            <UsedProbes><int>0</int><int>1</int><int>2</int><int>3</int><int>4</int><int>5</int><int>6</int><int>7</int></UsedProbes>
          </MonitoringConfig>
        </ArrayOfMonitoringConfig>
        """;

    public static T WaitFor<T>(Func<T> probe, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var v = probe();
            if (v is bool b ? b : v != null)
                return v;
            if (DateTime.UtcNow > end)
                throw new TimeoutException($"nothing within {seconds} s");
            Thread.Sleep(100);
        }
    }

    /// <summary>Queues a command in the cloud and waits for the converter's answer to it.</summary>
    public CommandResponse Send(byte gatewayMode, uint deviceId, RfCommand command, byte[] data, int seconds = 20, ushort timeout = 60)
    {
        var cmd = Cloud.Queue(Serial, gatewayMode, deviceId, (byte)command, timeout, data);
        return WaitFor(() => Cloud.Responses(Serial).FirstOrDefault(r => r.CommandId == cmd.CommandId), seconds);
    }

    public CommandResponse SendDirect(RfCommand command, params byte[] data) => Send(0, 0, command, data);

    public CommandResponse SendToModule(RfCommand command, params byte[] data) => Send(4, DeviceSqlId, command, data);

    /// <summary>Pairing request from the cloud, confirmed on the converter as the user does.</summary>
    public CommandResponse Pair(byte[] data)
    {
        var cmd = Cloud.Queue(Serial, 0, 0, (byte)RfCommand.PairingRequest, 60, data);
        return WaitFor(() =>
        {
            Main.ConfirmPairingCommand(cmd.CommandId);
            return Cloud.Responses(Serial).FirstOrDefault(r => r.CommandId == cmd.CommandId);
        });
    }

    /// <summary>Paired, so measurements are uploaded.</summary>
    public void EnsureEnabled()
    {
        if (!Cloud.Find(Serial).Enabled)
            Pair([]);
        WaitFor(() => Main.WebServiceIsEnabled());
    }

    public void Dispose()
    {
        Main.Stop();
        CloudApp.StopAsync().GetAwaiter().GetResult();
        Module.Dispose();
    }
}

/// <summary>
/// An 8-channel current input module on a loopback TCP port (Modbus TCP, function 4): name "8017" in
/// input registers 3-4, channel i reads (4 + i) mA in registers 40-47.
/// </summary>
public sealed class ModbusInputModule : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public ModbusInputModule()
    {
        _listener.Start();
        Task.Run(AcceptLoop);
    }

    public string Address => $"127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    private static ushort Register(int addr) => addr switch
    {
        3 => (ushort)('8' | '0' << 8),
        4 => (ushort)('1' | '7' << 8),
        >= 40 and < 48 => (ushort)((4 + addr - 40) * 1000),
        _ => 0,
    };

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private static async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var req = new byte[12];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(req);
                    int addr = req[8] << 8 | req[9], count = req[10] << 8 | req[11];
                    var resp = new List<byte> { req[0], req[1], 0, 0, 0, (byte)(3 + 2 * count), req[6], req[7], (byte)(2 * count) };
                    for (int i = 0; i < count; i++)
                    {
                        ushort v = Register(addr + i);
                        resp.Add((byte)(v >> 8));
                        resp.Add((byte)v);
                    }
                    await stream.WriteAsync(resp.ToArray());
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException) { }
        }
    }

    public void Dispose() => _listener.Stop();
}
