/*
 * Tests binary-frame serial drivers by giving each the TCP_AutoClose port type and a FakeDevice
 * address, where the test's lambda plays the device. The lambda receives the bytes sent so far; it
 * returns null while the request is shorter than a full frame, an empty array for a frame it
 * rejects, and otherwise the reply bytes. Device state lives in captured locals, so later asserts
 * can check exactly what the driver wrote. The last test covers DpCorrection.CorrectValue without
 * any port.
 */
using wDeviceWin.PortDrivers;
using wExtDriverPortable.CO2Sensor;
using wExtDriverPortable.MassFlowController;
using wExtDriverPortable.Model;
using wExtDriverPortable.PressureRegulator;
using wExtDriverPortable.PressureSensor;
using wExtDriverPortable.RelaisCard;
using Xunit;

namespace wExtDriverPortable.Tests;

/// <summary>Binary-frame serial drivers through a TCP serial bridge on a loopback port, and the correction table.</summary>
public class BinaryDriverTests
{
    /// <summary>
    /// Drivers take the port class as a Type plus the address text; every test here uses the TCP
    /// variant.
    /// </summary>
    private static readonly Type Tcp = typeof(TCP_AutoClose);

    /// <summary>
    /// XOR of all bytes, the checksum the Buerkert8712 and RCSCI lambdas verify and the Conrad8R
    /// lambda produces.
    /// </summary>
    private static byte Xor(IEnumerable<byte> b) => b.Aggregate((byte)0, (a, x) => (byte)(a ^ x));

    [Fact]
    public void CM1106_reads_co2_from_the_8_byte_reply_and_fails_on_a_short_one()
    {
        byte co2Hi = 0x01;
        // co2Hi is captured, so setting it to 0 later switches the reply to a two-byte one.
        using var dev = new FakeDevice(r => r.Length < 4 ? null : co2Hi == 0 ? new byte[] { 0x16, 0x05 } : new byte[] { 0x16, 0x05, 0x01, co2Hi, 0x90, 0, 0, 0x53 });
        var s = new CM1106(Tcp, dev.Address);
        // 400 is 0x0190, built from reply bytes 3 and 4 with the high byte first.
        Assert.Equal((ushort)400, s.ReadMeasurement());
        Assert.Equal(new byte[] { 0x11, 0x01, 0x01, 0xED }, dev.Requests[0]);
        co2Hi = 0;
        // A two-byte reply is too short, so ReadMeasurement returns null instead of throwing.
        Assert.Null(s.ReadMeasurement());
    }

    [Fact]
    public void Buerkert8712_writes_and_reads_the_setpoint_and_reads_the_flow()
    {
        float setpoint = 0;
        using var dev = new FakeDevice(r =>
        {
            // Every frame needs 7 bytes; a 0x92 write also waits for the r[5] data bytes that
            // follow.
            if (r.Length < 7 || r.Length < 7 + r[5] && r[4] == 0x92) return null;
            // The checksum covers index 2 up to, but not including, the last byte; a mismatch gets
            // an empty reply.
            if (Xor(r[2..^1]) != r[^1]) return Array.Empty<byte>();
            // Floats travel big-endian, so BitConverter's byte order is reversed in both
            // directions.
            byte[] be(float f) => BitConverter.GetBytes(f).Reverse().ToArray();
            // A write stores the float from bytes 7 to 10, so a later 0x03 read returns it.
            if (r[4] == 0x92) setpoint = BitConverter.ToSingle(r[7..11].Reverse().ToArray());
            // The flow reply carries its float at offset 9 and the setpoint reply at offset 18;
            // any other command gets 14 zero bytes.
            return r[4] switch
            {
                0x01 => new byte[9].Concat(be(12.5f)).Concat(new byte[1]).ToArray(),
                0x03 => new byte[18].Concat(be(setpoint)).ToArray(),
                _ => new byte[14],
            };
        });
        var b = new Buerkert8712(Tcp, dev.Address);
        Assert.True(b.WriteSetPoint(42.5f));
        Assert.Equal(42.5f, setpoint);
        Assert.Equal(42.5f, b.ReadSetPoint());
        Assert.Equal(12.5f, b.ReadFlow());
        Assert.ThrowsAny<Exception>(() => b.WriteSetPoint(150));
    }

    [Fact]
    public void Regtronic_reads_config_and_sends_clamped_setpoints()
    {
        // Only the 'i' query gets a reply: ESC-led text padded to 39 characters; every other
        // command gets an empty reply.
        using var dev = new FakeDevice(r => r.Length < 2 ? null : r[1] == 'i'
            ? System.Text.Encoding.ASCII.GetBytes("\u001BP01500b050".PadRight(39, ' ')) : Array.Empty<byte>());
        var reg = new Regtronic(Tcp, dev.Address);
        var cfg = reg.ReadConfigAndMeasurement();
        Assert.Equal((1500, 50), (cfg.Pressure, cfg.DeadBand));
        // 12000 goes out clamped to 10000 and dead band 5 goes out raised to 10, as the commands
        // checked below show.
        reg.SetPressure(12000);
        reg.SetDeadBand(5);
        Assert.True(dev.Received("\u001BP10000") && dev.Received("\u001Bb010"));
    }

    [Fact]
    public void KellerPressureSensor_sends_crc_framed_requests_and_decodes_the_replies()
    {
        using var dev = new FakeDevice(r =>
        {
            // The CRC covers all but the last two bytes and is expected high byte first at the
            // end; a frame failing it gets null while shorter than 5 bytes and an empty reply
            // otherwise.
            ushort crc = ModbusMap.Crc(r, r.Length - 2);
            if (r.Length < 4 || (crc >> 8) != r[^2] || (byte)crc != r[^1]) return r.Length < 5 ? null : Array.Empty<byte>();
            return r[1] switch
            {
                0x30 => new byte[] { 0xFA, 0x30, 5, 20, 24, 12, 0, 0, 0, 0 },
                0x45 => new byte[] { 0xFA, 0x45, 0x00, 0x01, 0xE2, 0x40, 0, 0 }, // 123456, high byte first
                _ => new byte[] { 0xFA, 0x49, 0x3F, 0x80, 0, 0, 0, 0, 0 },
            };
        });
        var k = new KellerPressureSensor(Tcp, dev.Address);
        var init = k.ReadInitialize();
        Assert.Equal((5, 20, 24, 12), (init.Class, init.Group, init.Year, init.Week));
        Assert.Equal(123456u, k.ReadSerial());
        // 0x3F800000 in bytes 2 to 5 is the big-endian float 1.0.
        Assert.Equal(1f, k.ReadPressure());
    }

    [Fact]
    public void Conrad8R_switches_single_relays_and_checks_the_reply_checksum()
    {
        // Indexes 1 and 2 hold the last data byte written to each board.
        var boards = new byte[3];
        using var dev = new FakeDevice(r =>
        {
            if (r.Length < 4) return null;
            // A frame whose first byte is 3 and whose second byte is nonzero stores its third byte
            // as that board's state.
            if (r[0] == 3 && r[1] > 0) boards[r[1]] = r[2];
            // Reply: 255 minus the first byte, then the same address and data, then the XOR of
            // those three.
            var reply = new byte[] { (byte)(255 - r[0]), r[1], r[2], 0 };
            reply[3] = Xor(reply[..3]);
            if (r[1] == 2 && r[2] == 0xFF) reply[3] ^= 1; // board 2 answers garbled to "all on"
            return reply;
        });
        // Two boards give relays 0 to 15; relay 10 is bit 2 of board 2, hence 0x04.
        var c = new Conrad8R(Tcp, dev.Address, 2);
        Assert.True(c.Identify());
        Assert.True(c.SetRelais(10, true));
        Assert.Equal(0x04, boards[2]);
        Assert.True(c.GetAllStates()[10]);
        Assert.True(c.SetMultipleRelais(new List<int> { 0, 1 }, new List<int> { 10 }));
        Assert.Equal((0x03, 0x00), (boards[1], boards[2]));
        // Turning 8 to 15 on sends 0xFF to board 2, whose reply the lambda garbles, so the call
        // returns false.
        Assert.False(c.SetMultipleRelais(Enumerable.Range(8, 8).ToList(), new List<int>()));
    }

    [Fact]
    public void RCSCI_identifies_and_switches_relays_with_xor_checked_frames()
    {
        ushort relays = 0;
        using var dev = new FakeDevice(r =>
        {
            if (r.Length < 5) return null;
            if (Xor(r[..4]) != r[4]) return Array.Empty<byte>();
            // 0x81 switches one relay, r[2] being its 1-based number and a nonzero r[3] turning it
            // on; 0x83 loads all 16 bits, r[2] high and r[3] low.
            if (r[1] == 0x81) relays = (ushort)(r[3] != 0 ? relays | 1 << r[2] - 1 : relays & ~(1 << r[2] - 1));
            if (r[1] == 0x83) relays = (ushort)(r[2] << 8 | r[3]);
            // Command 0 answers 42,42, command 1 returns the relay word high byte first, anything
            // else is echoed.
            var reply = r[1] switch
            {
                0 => new byte[] { r[0], 0, 42, 42, 0 },
                1 => new byte[] { r[0], 1, (byte)(relays >> 8), (byte)relays, 0 },
                _ => new byte[] { r[0], r[1], r[2], r[3], 0 },
            };
            reply[4] = (byte)(Xor(reply[..4]) ^ (r[0] == 9 ? 1 : 0)); // board 9 answers with a wrong checksum
            return reply;
        });
        var card = new RCSCI(Tcp, dev.Address, 3);
        byte addr = 0;
        Assert.True(card.Identify(ref addr));
        Assert.Equal(3, addr);
        Assert.True(card.SetSingleRelais(3, true));
        Assert.True(card.ReadRelais()[2]);
        var all = new bool[16];
        all[0] = all[15] = true;
        Assert.True(card.SetMultipleRelais(all));
        // Relays 1 and 16 on make bits 0 and 15, 0x8001.
        Assert.Equal(0x8001, relays);
        Assert.Equal(all, card.ReadRelais());
        Assert.False(card.SetSingleRelais(17, true));
        // Board 9's replies fail the checksum, so Identify returns false, yet addr is still set to
        // 9.
        Assert.False(new RCSCI(Tcp, dev.Address, 9).Identify(ref addr));
        Assert.Equal(9, addr);
    }

    [Theory]
    [InlineData(5f, 7f)]   // between the points: interpolated correction 2
    [InlineData(10f, 13f)] // on a point
    [InlineData(-5f, -4f)] // below the table: first correction
    [InlineData(20f, 23f)] // above the table: last correction
    public void DpCorrection_interpolates_the_correction_between_reference_points(float value, float expected)
    {
        // Corrections are ReferenceValue minus MeasuredValue: 1 at reference 0 and 3 at reference
        // 10. The input is placed on the reference axis, so 5 is halfway and gets 2, giving 7; 10
        // hits the second point and gets 3, giving 13.
        var table = new List<DpCorrection.SollIst>
        {
            new() { ReferenceValue = 0, MeasuredValue = -1 },
            new() { ReferenceValue = 10, MeasuredValue = 7 },
        };
        // Compared to four decimal places because the interpolation runs in float.
        Assert.Equal(expected, DpCorrection.CorrectValue(table, value), 4);
    }
}
