/*
 * Checks the text-protocol serial drivers one instrument at a time. Each test starts a FakeDevice
 * whose reply function maps every received request to an answer or to none, builds the driver on
 * the TCP_AutoClose port type with the fake's address, and asserts on the parsed values and on the
 * command lines the fake received. Some fakes keep local variables or a dictionary as device
 * state, so a setter followed by a read-back in the driver sees its own write. A few tests push
 * lines on connect or check the default port added to a bare host name.
 */
using System.Globalization;
using wDeviceWin.PortDrivers;
using wExtDriverPortable.CO2Sensor;
using wExtDriverPortable.DA16200;
using wExtDriverPortable.DewPointMirror;
using wExtDriverPortable.DewPointSensor;
using wExtDriverPortable.DMM;
using wExtDriverPortable.EndTestBox;
using wExtDriverPortable.Flashmaster;
using wExtDriverPortable.FlowSensor;
using wExtDriverPortable.Generator;
using wExtDriverPortable.PowerSupply;
using wExtDriverPortable.PressureSensor;
using wExtDriverPortable.Quantometer;
using wExtDriverPortable.RelaisCard;
using Xunit;

namespace wExtDriverPortable.Tests;

/// <summary>Text-protocol serial drivers, reached through a TCP serial bridge on a loopback port.</summary>
public class TextDriverTests
{
    /// <summary>
    /// Every driver is given this port driver type together with a fake's address.
    /// </summary>
    private static readonly Type Tcp = typeof(TCP_AutoClose);

    // Some drivers format and parse numbers with the current culture.
    public TextDriverTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void ArduinoCO2_queries_id_and_values()
    {
        // A single reply carries the id and both values separated by semicolons: 7 becomes the id,
        // and 400 and 21.5 become the values.
        using var dev = FakeDevice.Text(r => r == "?\r\n" ? "7;400;21.5\r\n" : null);
        var a = new ArduinoCO2(Tcp, dev.Address);
        Assert.Equal((byte)7, a.ReadID());
        Assert.Equal(new[] { 400f, 21.5f }, a.ReadValues());
    }

    [Fact]
    public void DA16200DebugUart_reads_both_wlan_macs_after_the_sys_prompt()
    {
        // The MAC list is answered only after the sys command, and its reply includes prompt
        // lines. From each WLAN line the driver must return the address between the dashes.
        using var dev = FakeDevice.Text(r => r switch
        {
            "sys\n" => "[/DA16200/NET] # sys\r\n[/DA16200/\"SYS\"] #\r\n",
            "getwlanmac\n" => "WLAN0 - 8C:CE:4E:9F:7F:9F - 0x14\r\nWLAN1 - 8C:CE:4E:9F:7F:A0 - 0x1E\r\n",
            _ => null,
        });
        Assert.Equal(new[] { "8C:CE:4E:9F:7F:9F", "8C:CE:4E:9F:7F:A0" }, new DA16200DebugUart(Tcp, dev.Address).ReadMACAddresses());
    }

    [Fact]
    public void DA16200DebugUart_finds_the_mac_in_the_defap_reply()
    {
        // The defap reply mixes status and log lines; only the text after "MAC Address :" is
        // expected back.
        using var dev = FakeDevice.Text(r => r switch
        {
            "net\n" => "[/DA16200/\"NET\"] #\r\n",
            "defap\n" => "Soft-AP Mode... Enabled\r\nSSID        : Renesas-4AAB\r\nMAC Address : 78:9C:85:DB:3C:4B\r\n001) 02:30:25:926 NOTICE> DHCP Server Start IF1\r\n003) Soft-AP is Ready\r\n",
            _ => null,
        });
        Assert.Equal("78:9C:85:DB:3C:4B", new DA16200DebugUart(Tcp, dev.Address).RestartInDefaultApModeAndReturnMACAddress());
    }

    [Fact]
    public void TTI1906_identifies_scales_readings_and_checks_the_event_status_after_settings()
    {
        string reading = "12.5 MV\r\n";
        // A request holding *ESR? gets 32 if it also holds RANGE 7 and 0 otherwise, so only range
        // 7 reports a nonzero event status and makes SetRange return false.
        using var dev = FakeDevice.Text(r => r.Contains("*ESR?") ? (r.Contains("RANGE 7") ? "32\r\n" : "0\r\n")
            : r == "*IDN?\n" ? "THURLBY-THANDAR,1906,0,1.10\r\n" : r == "READ?\n" ? reading : null);
        var m = new TTI1906(Tcp, dev.Address);
        Assert.True(m.Identify());
        // Readings carry a unit suffix that the driver scales: 12.5 MV becomes 0.0125, and 2.2
        // KOHM becomes 2200.
        Assert.Equal(0.0125f, m.Read());
        reading = "2.2 KOHM\r\n";
        Assert.Equal(2200f, m.Read());
        Assert.True(m.SetUnit(TTI1906.Unit.VDC) && m.SetRange(TTI1906.Range.MaxOHMS) && m.SetFilter(12));
        // These lines pin the driver's own mapping of the filter and range arguments to command
        // values.
        Assert.True(dev.Received("FILTER 9\n") && dev.Received("RANGE 5\n"));
        Assert.False(m.SetRange((TTI1906.Range)7));
    }

    [Fact]
    public void ASL250_streams_dew_point_and_temperature_until_aborted()
    {
        // QP identifies the device with "P 250"; every other command is acknowledged with OK.
        using var dev = FakeDevice.Text(r => r == "QP\n" ? "P 250\n" : "OK\n");
        var asl = new ASL250(Tcp, dev.Address);
        Assert.True(asl.Identify());
        int n = 0;
        // Each new connection gets one pushed line, alternating: the first call (n = 1) gives the
        // B temperature line, the second (n = 2) the A dew-point line.
        dev.OnConnect = () => Interlocked.Increment(ref n) % 2 == 0 ? "A -12.5 C\n" : "B 21.0 C\n";
        Assert.True(asl.Update());
        Assert.Equal((-12.5f, 21f), (asl.DewFrostPoint, asl.Temp));
        // Update leaves the instance listed as running until Abort removes it. A3 and A4 must have
        // been sent along the way.
        Assert.Contains(asl, ASL250.RunningInstances);
        asl.Abort();
        Assert.DoesNotContain(asl, ASL250.RunningInstances);
        Assert.True(dev.Received("A3\n") && dev.Received("A4\n"));
    }

    [Fact]
    public void MBWDP3_listens_for_dew_point_and_temperature_lines()
    {
        // The device answers no request and only pushes CR-separated lines on connect. The leading
        // zero in 021.500 still reads as 21.5, and the unknown XX line does not make Update fail.
        using var dev = FakeDevice.Text(_ => null);
        dev.OnConnect = () => "DP:    -12.345\rDT:    021.500\rXX\r";
        var d = new MBWDP3(Tcp, dev.Address);
        Assert.True(d.Update());
        Assert.Equal((-12.345f, 21.5f), (d.DewPoint, d.Temp));
    }

    [Fact]
    public void MBWx73_reads_values_and_sets_controls_by_reading_them_back()
    {
        var state = new Dictionary<string, string> { ["Pump"] = "0" };
        using var dev = FakeDevice.Text(r =>
        {
            var cmd = r.Split('\r')[0];
            // Name=value commands are stored and answered with OK. A PreCooler set skips the store
            // and falls through to the query branch, which answers with the stored value or x.
            if (cmd.Contains('=') && !cmd.StartsWith("PreCooler")) { state[cmd.Split('=')[0]] = cmd.Split('=')[1]; return "OK\r\n"; }
            return cmd switch { "ID?" => "DPM 373LX\r\n", "DP?" => "-12.50\r\n", _ => state.GetValueOrDefault(cmd.TrimEnd('?'), "x") + "\r\n" };
        });
        var m = new MBWx73(Tcp, dev.Address);
        Assert.True(m.Identify());
        Assert.Equal(-12.5f, m.ReadDewPoint());
        Assert.True(m.SetPump(true));
        Assert.Equal("1", state["Pump"]);
        Assert.True(m.SetPumpPower(80));
        // The read-back for PreCooler finds x instead of the value that was set, so the setter
        // returns false.
        Assert.False(m.SetPreCooler(true)); // the device keeps it off
    }

    [Fact]
    public void DMT152_reads_serial_frost_point_and_status()
    {
        // The help reply has eighteen filler lines before the serial line, so the driver has to
        // read past them to find it.
        using var dev = FakeDevice.Text(r => r switch
        {
            "?\r" => string.Concat(Enumerable.Range(0, 18).Select(i => $"line {i}\r\n")) + "Serial number  : K1234567\r\n",
            "SEND 0\r" => "-40.25\r\n",
            "STAT\r" => "0010\r\n",
            _ => null,
        });
        var d = new DMT152(Tcp, dev.Address);
        Assert.Equal("K1234567", d.ReadSerial());
        Assert.Equal(-40.25f, d.ReadFrostPoint());
        // Each digit of 0010 fills one status field in order, so only Settling is 1.
        var st = d.ReadStatus();
        Assert.Equal((0, 0, 1, 0), (st.Purge, st.OutFrozen, st.Settling, st.Status));
    }

    [Fact]
    public void RE1Box_sends_braced_commands_and_needs_the_ack()
    {
        // Replies echo the command without its braces plus " ack". The closing brace is passed as
        // the request end because these commands have no line terminator. "Load on" gets no ack,
        // so SetLoadMode fails.
        using var dev = FakeDevice.Text(r => r == "{Load on}" ? "nothing\r" : r.Trim('{', '}') + " ack", "}");
        var box = new RE1Box(Tcp, dev.Address);
        Assert.True(box.Identify());
        Assert.True(box.SetSupply(RE1Box.SupplyMode.S24V));
        Assert.True(box.SetMeasureChannel(RE1Box.MeasureChannel.Channel1));
        Assert.True(dev.Received("{Analog 1 Measure}"));
        Assert.False(box.SetLoadMode(RE1Box.LoadMode.LoadOn));
    }

    [Fact]
    public void PGFP5_reads_prm_info_and_uploads_a_file_after_the_loading_prompt()
    {
        // Works on raw bytes: prm answers an info block ending in the > prompt, downprm answers
        // with the loading prompt, and data ending in END gets PASS and a new prompt; anything
        // else gets an empty reply.
        using var dev = new FakeDevice(b =>
        {
            var s = System.Text.Encoding.ASCII.GetString(b);
            return System.Text.Encoding.ASCII.GetBytes(s switch
            {
                "prm\r" => "prm\r\nArea Ctrl PR5 ESF\r\nA1 R5F100 1A2B 3C4D\r\n-\r\n-\r\n-\r\n>",
                "downprm\r" => "Now loading...",
                _ when s.EndsWith("END") => "\r\nPASS\r\n>",
                _ => "",
            });
        });
        var p = new PGFP5(Tcp, dev.Address);
        var prm = p.ReadPRMInfos();
        // The four fields come from the line after the header.
        Assert.Equal(("A1", "R5F100", "1A2B", "3C4D"), (prm.Area, prm.Controller, prm.PR5Checksum, prm.ESFChecksum));
        Assert.True(p.UploadPR5(System.Text.Encoding.ASCII.GetBytes("DATA END")));
    }

    [Theory]
    [InlineData(nameof(BronkhorstElFlow))]
    [InlineData(nameof(BronkhorstMassView))]
    public void Bronkhorst_meters_decode_hex_flow_capacity_and_serial(string meter)
    {
        // The fake picks its reply by the parameter code in the request; both meter classes must
        // decode the same replies to the same flow, capacity and serial.
        using var dev = FakeDevice.Text(r => r.Contains("0120") ? ":06800201213E80\r\n"
            : r.Contains("014D") ? ":0A8002014D42C80000\r\n" : r.Contains("6371") ? ":0D80027163714D3132333400\r\n" : null);
        dynamic m = meter == nameof(BronkhorstElFlow) ? new BronkhorstElFlow(Tcp, dev.Address) : new BronkhorstMassView(Tcp, dev.Address);
        Assert.Equal(50f, (float?)m.ReadFlow());
        Assert.Equal(100f, (float?)m.ReadCapacity100Percent());
        Assert.Equal("M1234", (string)m.ReadSerial());
    }

    [Fact]
    public void CPC2000_reads_pressure_and_sends_setpoints_in_tenths()
    {
        using var dev = FakeDevice.Text(r => r == ":pj?\r" ? ":pj 101.325;kPa\r" : "ok\r");
        var c = new CPC2000(Tcp, dev.Address);
        Assert.True(c.Identify());
        Assert.Equal(101.325f, c.ReadPressure());
        // 1.25 is 12.5 tenths, and the driver sends it as 12.
        Assert.True(c.SetPressure(1.25f) && c.Vent());
        Assert.True(dev.Received(":pr 12\r") && dev.Received(":ps 100\r") && dev.Received(":swm z\r"));
    }

    [Theory]
    [InlineData(":pj 101.325\r", 101.325f)]
    [InlineData(":p\r", float.NaN)]
    public void CPC2000_reads_a_pressure_reply_without_semicolon_or_a_short_one(string reply, float expected)
    {
        // A reply without the ;unit part still parses, and a reply too short to hold a number
        // gives NaN.
        using var dev = FakeDevice.Text(_ => reply);
        Assert.Equal(expected, new CPC2000(Tcp, dev.Address).ReadPressure());
    }

    [Fact]
    public void HartBath7103_reads_temperature_and_clamps_setpoints()
    {
        using var dev = FakeDevice.Text(r => r == "t\r" ? "t:  25.03 C\r" : "\r");
        var b = new HartBath7103(Tcp, dev.Address);
        Assert.Equal(25.03f, b.ReadTemp());
        // 250 and 50 lie above the driver's limits, so it keeps and sends 200 and 40 instead.
        b.SetTemp(250);
        b.SetStirSpeed(50);
        Assert.Equal((200f, 40), (b.TempSetpoint, b.StirSpeedSetPoint));
        Assert.True(dev.Received("s=200\r") && dev.Received("mo=40\r"));
    }

    [Fact]
    public void HartBath7103_keeps_the_sign_of_a_temperature_below_zero()
    {
        using var dev = FakeDevice.Text(r => r == "t\r" ? "t: -12.5 C\r" : null);
        Assert.Equal(-12.5f, new HartBath7103(Tcp, dev.Address).ReadTemp());
    }

    [Fact]
    public void HartBath7103_reads_and_sends_a_decimal_point_on_a_host_with_decimal_commas()
    {
        using var dev = FakeDevice.Text(r => r == "t\r" ? "t:  25.03 C\r" : "\r");
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a decimal comma, yet the driver must still parse and format with a point. The
        // finally block puts back the invariant culture set by the constructor.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var b = new HartBath7103(Tcp, dev.Address);
            Assert.Equal(25.03f, b.ReadTemp());
            b.SetTemp(37.5f);
            Assert.True(dev.Received("s=37.5\r"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void TTI2050_sets_and_checks_the_frequency()
    {
        string freq = "0";
        // The discard-only switch lets the lambda store the frequency and still answer nothing.
        // FREQ? then reports the stored text.
        using var dev = FakeDevice.Text(r => r.StartsWith("FREQ ") ? (freq = r[5..].Trim()) switch { _ => null }
            : r == "FREQ?\n" ? freq + "\n" : r == "*IDN?\n" ? "THURLBY-THANDAR,TGR2050,0,1.0\n" : null);
        var g = new TTI2050(Tcp, dev.Address);
        Assert.True(g.Idenitfy());
        Assert.True(g.SetFrequency(433.92f));
        // 433.92 goes out as 433920, a factor of 1000.
        Assert.Equal("433920", freq);
        Assert.True(g.SetModulationMode(TTI2050.Mode.AM_EXT));
        Assert.True(dev.Received("MOD_TYPE 9\n"));
    }

    [Fact]
    public void TTIMX180TP_sets_outputs_and_reads_them_back()
    {
        var state = new Dictionary<string, string>();
        using var dev = FakeDevice.Text(r =>
        {
            // Only the first line of a request is taken as the command. A set stores its argument
            // under the command name, and if the same request also carries *ESR? the fake answers
            // 0.
            var cmd = r.Split('\n')[0];
            if (cmd == "*IDN?") return "THURLBY THANDAR, MX180TP, 0, 1.0\n";
            if (cmd.EndsWith('?')) return $"{cmd.TrimEnd('?')} {state.GetValueOrDefault(cmd.TrimEnd('?'), "0")}\n";
            state[cmd.Split(' ')[0]] = cmd.Split(' ')[1];
            return r.Contains("*ESR?") ? "0\n" : null;
        }, "\n");
        var p = new TTIMX180TP(Tcp, dev.Address);
        Assert.True(p.Idenitfy());
        Assert.True(p.SetOutput1Voltage(12.5f) && p.SetOutput1Current(1.25f));
        // Set values are sent with three decimals. A query is answered with the echoed name
        // followed by the stored value, which the driver has to strip off.
        Assert.Equal(("12.500", "1.250"), (state["V1"], state["I1"]));
        Assert.Equal(12.5f, p.ReadOutput1Voltage());
        // Given only a host name, the driver adds port 9221.
        Assert.Equal("psu:9221", new TTIMX180TP(Tcp, "psu").PortAddress);
    }

    [Fact]
    public void Thunder2500_reads_current_values_and_checks_a_humidity_setpoint()
    {
        // The plain ? reply is comma-separated, with humidity first and temperature last. ?SP
        // answers with the setpoints, whose second field, 45.00, confirms SetHumi.
        using var dev = FakeDevice.Text(r => r switch { "?\r" => "45.10,1,2,3,4,23.50\r", "?SP\r" => "0,45.00,0,23.00,10.0\r", _ => "\r" });
        var t = new Thunder2500(Tcp, dev.Address);
        Assert.True(t.Identify());
        Assert.Equal((45.1f, 23.5f), (t.Humi, t.Temp));
        Assert.True(t.SetHumi(45f));
        Assert.True(dev.Received("R2=45.00\r"));
    }

    [Fact]
    public void Thunder2500_reads_current_values_with_labels()
    {
        // In the labelled form, RH gives the humidity and TC gives the temperature (the last
        // field, not T1).
        using var dev = FakeDevice.Text(_ => "^RH=-98.85,^T1=19.00,^T2=39.47,^T3=9.46,^FR=0.00,^TC=39.47\r\n");
        var t = new Thunder2500(Tcp, dev.Address);
        Assert.True(t.ReadCurrentValues());
        Assert.Equal((-98.85f, 39.47f), (t.Humi, t.Temp));
    }

    [Fact]
    public void Thunder3900_generates_and_reads_actual_values()
    {
        int status = 0;
        // GENERATE sets status to 1, so ?RU changes from 0, Idle, to 1, Generating.
        using var dev = FakeDevice.Text(r => r switch
        {
            "?RU\r" => $"{status}\r",
            "GENERATE\r" => $"{status = 1}\r",
            "?\r" => "-40.1,-38.2,100,62,1.5,2.1,20,1.01,23,2.5,1\r",
            _ => "\r",
        });
        var t = new Thunder3900(Tcp, dev.Address);
        Assert.Equal(Thunder3900.RunStatus.Idle, t.ReadRunStatus());
        Assert.True(t.Generate());
        var v = t.ReadActualValues();
        // The actual-values reply has eleven fields: frost point is the first, flow rate the tenth
        // and the system status the last.
        Assert.Equal((-40.1f, 2.5f, Thunder3900.RunStatus.Generating), (v.FrostPoint, v.FlowRate, v.SystemStatus));
        Assert.True(t.SetDewPoint(-10.5f));
        Assert.True(dev.Received("DP=-10.5\r"));
    }

    [Fact]
    public void Hameg8143_sets_voltage_and_confirms_it_by_reading_back()
    {
        string u1 = "0.00";
        // r[4..^1] drops the SU1: prefix and the trailing CR. RU1 answers with that stored text,
        // so 12.504, sent as 12.5, reads back as the same value.
        using var dev = FakeDevice.Text(r => r.StartsWith("SU1:") ? (u1 = r[4..^1]) switch { _ => null }
            : r == "RU1\r" ? $"U1:{u1}V\r" : r == "ID?\r" ? "HAMEG Instruments,HM8143,1.0\r" : null);
        var h = new Hameg8143(Tcp, dev.Address);
        Assert.True(h.Identify());
        Assert.True(h.SetVoltage1(12.504f));
        Assert.Equal("12.5", u1);
    }

    [Theory]
    [InlineData(nameof(CSVA420), "IDNVA420\r")]
    [InlineData(nameof(ElsterQ160), "IDNQ160\r")]
    public void Quantometers_read_the_flow(string meter, string query)
    {
        // Each meter has its own query string, and both parse the same Flow=12.5 reply.
        using var dev = FakeDevice.Text(r => r == query ? "Flow=12.5\r\n" : null);
        dynamic q = meter == nameof(CSVA420) ? new CSVA420(Tcp, dev.Address) : new ElsterQ160(Tcp, dev.Address);
        Assert.Equal(12.5f, (float?)q.ReadFlow());
    }

    [Fact]
    public void XSP11x_reads_and_writes_io_nibbles()
    {
        string outputs = "OAA";
        // Each character is '@' plus a nibble, and the last one holds bits 0–3, lowest bit first.
        // In ICA, A is 1 and C is 3, giving true,false,false,false then true,true,false,false.
        // Writing bits 0 and 7 gives H (8) then A (1).
        using var dev = FakeDevice.Text(r => r switch { "I\r" => "ICA\r", "O\r" => outputs + "\r", _ => (outputs = r.TrimEnd('\r')) + "\r" });
        var x = new XSP11x(Tcp, dev.Address);
        Assert.True(x.Identify());
        Assert.Equal(new[] { true, false, false, false, true, true, false, false }, x.ReadInputs());
        Assert.True(x.WriteOutputs(new[] { true, false, false, false, false, false, false, true }));
        Assert.Equal("OHA", outputs);
        Assert.True(x.ReadOutputs()[7]);
    }

    private static string Bf2Frame(string body)
    {
        // XORs every character after the leading one and appends the result as two upper-case hex
        // digits and a CR.
        int xor = body.Skip(1).Aggregate(0, (a, c) => a ^ c);
        return $"{body}{xor:X2}\r";
    }

    [Fact]
    public void BF2_checks_frame_checksums_both_ways()
    {
        using var dev = FakeDevice.Text(r =>
        {
            var req = r.TrimEnd('\r');
            // Requests whose checksum does not match get no answer. req[3..^2] drops the first
            // three characters and the checksum, leaving the command.
            if (Bf2Frame(req[..^2]) != r) return null;
            return req[3..^2] switch
            {
                "RP0" => Bf2Frame("*01101.3"),
                "RT0" => "*0121.5" + "00\r", // wrong checksum
                "ID" => Bf2Frame("*0112345678"),
                "AD5" => Bf2Frame("*0105"),
                _ => null,
            };
        });
        var b = new BF2(Tcp, dev.Address, 1);
        Assert.Equal(101.3f, b.ReadPressure());
        // The temperature reply carries checksum 00, which does not match its body, so the driver
        // returns null.
        Assert.Null(b.ReadTemperature());
        Assert.True(b.Identify());
        Assert.Equal(12345678u, b.ReadSerial());
        Assert.True(b.WriteAddress(5));
        // Given only a host name, the driver adds port 2101.
        Assert.Equal("bf2:2101", new BF2(Tcp, "bf2").PortAddress);
    }
}
