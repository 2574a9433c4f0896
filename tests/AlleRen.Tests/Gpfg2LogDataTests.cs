using System.Net;
using System.Net.Sockets;
using AlleRen.Model;
using JaldaTro;
using JaldaTro.Model;
using JaldaTro.Tests;
using wDevicePortable.Driver.Enums;
using Xunit;

namespace AlleRen.Tests;

/// <summary>
/// The log data restore for a GPFG2 device (the FG2 log reads behind it): the converter of <see cref="ConverterFixture"/> with a radio
/// logger behind the fake FG2 gateway on 127.0.0.2 (not 127.0.0.1, which FG2 takes as a gateway on this machine),
/// answering ReadLogData with the logger's samples as the decoder3 stand-in decodes them.
/// </summary>
[Collection("Converter")]
public class Gpfg2LogDataTests
{
    private const int DeviceId = 2;

    /// <summary>The converter reaches a gateway on FG2.DEFAULT_PORT only; this passes that port on to the fake's own.</summary>
    private static async Task Forward(TcpListener listener, FakeFG2Gateway gateway)
    {
        try
        {
            while (true)
            {
                var converterSide = await listener.AcceptTcpClientAsync();
                var gatewaySide = new TcpClient();
                await gatewaySide.ConnectAsync(IPAddress.Parse(gateway.Address), gateway.Port);
                _ = Task.Run(async () =>
                {
                    using (converterSide)
                    using (gatewaySide)
                    {
                        var a = converterSide.GetStream();
                        var b = gatewaySide.GetStream();
                        await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
                    }
                });
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private static string Gpfg2Config(uint serial) => $"""
        <ArrayOfMonitoringConfig>
          <MonitoringConfig>
            <Id>{DeviceId}</Id><Serial>{serial}</Serial><Intervall>5</Intervall>
            <Address><Mode>GeoPrecision</Mode><IpAddress>127.0.0.2</IpAddress><SlaveAddress></SlaveAddress>
              <IsSlave>false</IsSlave><UseAc300x>false</UseAc300x><DriverId>0</DriverId></Address>
            <UsedProbes><int>0</int></UsedProbes>
          </MonitoringConfig>
        </ArrayOfMonitoringConfig>
        """;

    /// <summary>
    /// A converter with the logger as its GPFG2 device behind the fake gateway (reached through the forwarder),
    /// once its first live value is uploaded.
    /// </summary>
    private static void WithGpfg2Device(FakeLogger logger, Action<FakeFG2Gateway, ConverterFixture> job)
    {
        using var gateway = new FakeFG2Gateway();
        var listener = new TcpListener(IPAddress.Parse(gateway.Address), FG2.DEFAULT_PORT);
        listener.Start();
        _ = Forward(listener, gateway);
        try
        {
            gateway.Loggers.Add(logger);
            using var f = new ConverterFixture();
            var started = DateTime.UtcNow;
            f.Cloud.DefaultConfigXml = Gpfg2Config(logger.Serial);
            f.SendDirect(RfCommand.UpdateMonitoringConfig);
            // Live values are uploaded once the gateway holder has read the logger's identity and parameters.
            ConverterFixture.WaitFor(() => f.Cloud.Measurements(f.Serial).Any(m => m.DeviceId == DeviceId && m.Received > started), 90);
            job(gateway, f);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void restores_the_samples_the_logger_holds_through_the_gateway()
    {
        var logger = new FakeLogger { Serial = 0x1C10043 }; // not the JaldaTro tests' logger: their log files share the temp folder
        logger.ParamMemory[0xB00 + 25] = 0x01; // channel 0: temperature
        logger.ParamMemory[0xB20 + 25] = 0x03; // channel 1: humidity
        var t1 = DateTime.UtcNow.AddHours(-2).RoundDown(TimeSpan.FromSeconds(2));
        var t2 = t1.AddMinutes(10);
        logger.AddSample(t1, 21.5f, 45.25f);
        logger.AddSample(t2, -1.75f, 50f);
        WithGpfg2Device(logger, (_, f) =>
        {
            Decode.DecoderPath = AppContext.BaseDirectory;
            Decode.DecoderExecutable = "decoder3";
            var cmdData = new MemoryStream();
            cmdData.Write(t1.AddHours(-1));
            cmdData.Write(DateTime.UtcNow);
            var r = f.Send(4, DeviceId, RfCommand.ReadLogData, cmdData.ToArray(), 60);

            Assert.Equal((byte)0, r.Status);
            var expected = new MemoryStream();
            expected.Write([6, 2, 0, (byte)MeasurePointType.Humidity, 0, (byte)MeasurePointType.Temperature]);
            expected.Write(t1);
            expected.Write(45.25f);
            expected.Write(21.5f);
            expected.Write(t2);
            expected.Write(50f);
            expected.Write(-1.75f);
            Assert.Equal(expected.ToArray(), Convert.FromHexString(r.DataHex));
        });
    }

    /// <summary>Once the converter has stopped, no GPFG2 gateway holder polls the gateway any more.</summary>
    [Fact]
    public void stop_leaves_no_holder_polling_the_gateway()
    {
        var logger = new FakeLogger { Serial = 0x1C10043 }; // not the JaldaTro tests' logger: their log files share the temp folder
        logger.ParamMemory[0xB00 + 25] = 0x01; // channel 0: temperature
        WithGpfg2Device(logger, (gateway, f) =>
        {
            f.Main.Stop();
            int seen;
            lock (gateway) seen = gateway.Commands.Count;
            // A holder polls every 10 s.
            Thread.Sleep(TimeSpan.FromSeconds(15));
            lock (gateway) Assert.Equal(seen, gateway.Commands.Count);
        });
    }
}
