/*
 * Tests Modbus RTU drivers against ModbusMap, which holds input and holding registers for one unit
 * and serves them through ServeRtu at an address the drivers reach with the TCP_AutoClose port
 * type. Each test preloads registers with Set, then checks the values a driver decodes and the
 * registers it writes. One theory instead replays a prepared reply frame through FakeDevice to
 * show that a wrong unit or CRC is refused. The last test also covers the default port and an
 * address nothing answers.
 */
using wDeviceWin.PortDrivers;
using wExtDriverPortable.CO2Sensor;
using wExtDriverPortable.FlowSensor;
using wExtDriverPortable.Generator;
using wExtDriverPortable.ParticleCounter;
using Xunit;

namespace wExtDriverPortable.Tests;

/// <summary>Modbus RTU drivers through a TCP serial bridge on a loopback port (the fake checks unit and CRC).</summary>
public class ModbusRtuDriverTests
{
    private static readonly Type Tcp = typeof(TCP_AutoClose);

    [Fact]
    public void SenseAirS8_reads_co2_from_unit_254_and_gets_nothing_from_another_unit()
    {
        // SenseAirS8 defaults to unit 254, so a driver built for unit 1 gets no answer and returns
        // null.
        var m = new ModbusMap { Unit = 254 };
        m.Set(m.Input, 3, 850);
        using var dev = m.ServeRtu();
        Assert.Equal(850f, new SenseAirS8(Tcp, dev.Address).ReadCO2());
        Assert.Null(new SenseAirS8(Tcp, dev.Address, 1).ReadCO2());
    }

    [Fact]
    public void SmartGasBasicEvo_identifies_and_reads_co2_serial_and_type()
    {
        var m = new ModbusMap { Unit = 3 };
        m.Set(m.Holding, 0xC0, 0x0003);
        m.Set(m.Holding, 79, 0x0102); // unit code 2: tenths
        // 2500 in tenths gives the 250 read below.
        m.Set(m.Holding, 10, 2500);
        // 0x3230 supplies "20", 0x1807 splits into 24 and 07, and 5 is padded to "005", matching
        // the serial asserted below.
        m.Set(m.Holding, 0x86, 0x3230, 0x1807, 5, 0);
        m.Set(m.Holding, 0x80, ModbusMap.Text("BasicEvo"));
        using var dev = m.ServeRtu();
        var s = new SmartGasBasicEvo(Tcp, dev.Address, 3);
        Assert.True(s.Identify());
        Assert.Equal(250f, s.ReadCO2());
        Assert.Equal("20-2407-005", s.ReadSerial());
        Assert.Equal("BasicEvo", s.ReadType());
        // Unit 4 gets no reply from a map serving unit 3.
        Assert.False(new SmartGasBasicEvo(Tcp, dev.Address, 4).Identify());
    }

    [Fact]
    public void AiryP231_identifies_counts_and_starts_the_counter()
    {
        var m = new ModbusMap();
        m.Set(m.Holding, 19, ModbusMap.Text("P231"));
        m.Set(m.Holding, 23, 57);
        // Count1 spans two registers high word first: 0x0001, 0x0002 is 65538.
        m.Set(m.Holding, 11, 0x0001, 0x0002);
        m.Set(m.Holding, 15, 0x0021);
        using var dev = m.ServeRtu();
        var a = new AiryP231(Tcp, dev.Address);
        Assert.True(a.Identify());
        // The serial joins the 231 from the product text with register 23 padded to three digits,
        // 057.
        Assert.Equal(231057u, a.ReadSerial());
        Assert.Equal(65538u, a.ReadCount1());
        var st = a.ReadStatus();
        Assert.True(st.SampleReady && st.CountingStatus && !st.SensorFailure);
        Assert.True(a.WriteStartStopCounter(true));
        Assert.Equal(1, m.Holding[101]);
    }

    [Fact]
    public void AiryP231_reads_count2_in_the_same_order_as_count1()
    {
        var m = new ModbusMap();
        // Count2 follows count1 with the same high-word-first layout, so both read 65538.
        m.Set(m.Holding, 11, 0x0001, 0x0002, 0x0001, 0x0002);
        using var dev = m.ServeRtu();
        var a = new AiryP231(Tcp, dev.Address);
        Assert.Equal((65538u, 65538u), (a.ReadCount1(), a.ReadCount2()));
    }

    [Theory]
    [InlineData(3, 2, 0)] // holding register answered by another unit
    [InlineData(3, 1, 1)] // holding register with a corrupted byte
    [InlineData(4, 254, 1)] // input register with a corrupted byte
    public void ModbusRTU_reads_refuse_a_reply_from_another_unit_or_with_a_wrong_crc(byte fc, byte unit, byte flip)
    {
        // A valid read reply with byte count 2 and data 0x0352, CRC appended low byte first; flip
        // corrupts the last data byte, and with 0 only the unit 2 differing from the P231 driver's
        // unit makes it fail.
        var frame = new byte[] { unit, fc, 2, 0x03, 0x52 };
        ushort crc = ModbusMap.Crc(frame, 5);
        var reply = frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        reply[4] ^= flip;
        // Any request of at least 8 bytes, the length of a full read request, gets the prepared
        // reply.
        using var dev = new FakeDevice(r => r.Length < 8 ? null : reply);
        // Function 3 reads a holding register through AiryP231 and function 4 an input register
        // through SenseAirS8; both must return null.
        Assert.Null(fc == 3 ? (object)new AiryP231(Tcp, dev.Address).ReadProductID() : new SenseAirS8(Tcp, dev.Address).ReadCO2());
    }

    [Fact]
    public void AF1_reads_flow_serial_and_date_and_writes_output_config_and_adjust_points()
    {
        var m = new ModbusMap();
        m.Set(m.Holding, 1024, 0x0000, 0x3F80); // 1.0f, low word first
        m.Set(m.Holding, 48, 0x4641, 0x3031, 0, 0, 0, 0, 0, 0xFFFF); // "AF10", low byte first
        m.Set(m.Holding, 636, 2024);
        // 0x0C1F packs month 12 in the high byte and day 31 in the low byte, with the year in
        // register 636.
        m.Set(m.Holding, 638, 0x0C1F);
        using var dev = m.ServeRtu();
        var f = new AF1(Tcp, dev.Address);
        Assert.Equal(1f, f.ReadFlow());
        Assert.Equal("AF10", f.ReadSerial());
        Assert.Equal(new DateTime(2024, 12, 31), f.ReadCalibrationDate());

        // The configuration is read back from the same registers, so negative and fractional
        // fields must survive encoding and decoding unchanged.
        var cfg = new AF1.AF1OutputConfig { RangeUpper = 20, ScaleLower = -5, AlarmUpper = -1.5f, AlarmOnOutputUpper = 2.5f };
        Assert.True(f.WriteOut1Configuration(cfg));
        var back = f.ReadOut1Configuration();
        Assert.Equal((20, -5, -1.5f, 2.5f), (back.RangeUpper, back.ScaleLower, back.AlarmUpper, back.AlarmOnOutputUpper));
        Assert.True(f.AcquireAdjustPoint(12.34f));
        // 12.34 is stored as 1234 in register 769, in hundredths, alongside 0x0902 in 768.
        Assert.Equal(new ushort[] { 0x0902, 1234 }, new[] { m.Holding[768], m.Holding[769] });
    }

    [Fact]
    public void MKT240_and_MKF240_write_setpoints_and_read_floats_low_word_first()
    {
        var m = new ModbusMap();
        m.Set(m.Holding, 4521, 0x0000, 0x41BC); // 23.5f
        m.Set(m.Holding, 4557, 0x0000, 0x4248); // 50f
        using var dev = m.ServeRtu();
        var t = new MKF240(Tcp, dev.Address);
        Assert.True(t.Identify());
        Assert.Equal((23.5f, 50f), (t.ReadTemp(), t.ReadHumi()));
        // Both setpoints are written low word first into 5505 to 5508: 0xC1A00000 is -20 and
        // 0x42A00000 is 80.
        Assert.True(t.SetTemp(-20f) && t.SetHumi(80f));
        Assert.Equal(1 << 11, m.Holding[6690]);
        Assert.Equal(new ushort[] { 0x0000, 0xC1A0, 0x0000, 0x42A0 }, new[] { m.Holding[5505], m.Holding[5506], m.Holding[5507], m.Holding[5508] });
        // A host without a port gets 10001 appended.
        Assert.Equal("chamber:10001", new MKT240(Tcp, "chamber").PortAddress);
        // Nothing listens on port 1, so ReadTemp returns NaN instead of throwing.
        Assert.True(float.IsNaN(new MKT240(Tcp, "127.0.0.1:1").ReadTemp()));
    }
}
