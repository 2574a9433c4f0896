/*
 * Tests the helpers that need no network or gateway. These cover the serial taken from a MAC
 * address and hex parsing. They also cover battery life estimation, array slicing and tick
 * timeouts. The rest checks how DeviceParameters splits into addressed writes and how
 * IdentifyEntry and HelloEntry decode their records. Each case is given as input bytes or numbers
 * paired with the expected result.
 */
using System.Net.NetworkInformation;
using JaldaTro.Model;
using Xunit;

namespace JaldaTro.Tests;

/// <summary>
/// The part of discovery that runs without a network: Discover() itself broadcasts on every Ethernet/Wi-Fi
/// adapter and skips loopback, so it is not run here) and the pure hex helpers.
/// </summary>
public class HelperTests
{
	[Theory]
	[InlineData("AA-BB-CC-12-34-56", 0x123456u)]
	[InlineData("00-04-A3-3C-91-79", 0x3C9179u)]
	public void SerialFromMac_TakesTheLastThreeBytes(string mac, uint serial)
	{
		var result = new Discovery.DiscoveryResult { MAC = PhysicalAddress.Parse(mac) };

		// The last three MAC bytes are read as a big-endian number: 12-34-56 gives 0x123456.
		Assert.Equal(serial, result.SerialFromMac());
	}

	[Theory]
	[InlineData("0A1", new byte[] { 0x0A })]
	[InlineData("ff00", new byte[] { 0xFF, 0x00 })]
	[InlineData("", new byte[0])]
	public void HexStringToByteArray_TakesPairs(string hex, byte[] bytes)
	{
		Assert.Equal(bytes, Tools.HexStringToByteArray(hex));
	}

	[Fact]
	public void HexStringToByteArray_ThrowsOnNonHex()
	{
		Assert.Throws<FormatException>(() => Tools.HexStringToByteArray("0G"));
	}

	[Theory]
	[InlineData(2000u, 10u, 4200.0)]  // 7000 left / 100 a day = 70 days of 60 s
	[InlineData(9500u, 10u, 0.0)]     // below the offset: nothing left
	public void CalculateRemainingBatteryLife_FollowsTheDailyConsumption(uint energyCount, uint batOffset, double seconds)
	{
		var life = Tools.CalculateRemainingBatteryLife(energyCount, 10000, 10, 2, 5, 30, batOffset);

		// Consumption past the offset gives zero rather than a negative time.
		Assert.Equal(seconds, life.TotalSeconds, 6);
	}

	[Fact]
	public void SubArray_CopiesAndOptionallyReverses()
	{
		byte[] data = [1, 2, 3, 4, 5];

		Assert.Equal([2, 3, 4], Tools.SubArray(data, 1, 3));
		Assert.Equal([4, 3, 2], Tools.SubArray(data, 1, 3, true));
	}

	[Fact]
	public void TimedOut_ComparesTheElapsedTicks()
	{
		Assert.False(Ticks.TimedOut(Environment.TickCount, 10000));
		// A start 20000 ticks back exceeds the 10000 limit, while a start at the current tick does
		// not.
		Assert.True(Ticks.TimedOut(Environment.TickCount - 20000, 10000));
	}

	[Fact]
	public void DeviceParameters_SplitIntoAddressed128ByteWrites()
	{
		// 0x280 + 96 = 736 bytes are kept. They are written in 128-byte blocks from 0x0880, which
		// takes six writes, the last holding 96 bytes.
		var parameters = new DeviceParameters(new byte[0x280 + 3 * 32 + 10]);

		var writes = parameters.CreateWriteParameters();

		Assert.Equal(3, parameters.Channels.Count); // the partial record is dropped
		Assert.Equal(["0880", "0900", "0980", "0A00", "0A80", "0B00"], writes.Select(w => w[2..6]));
		// 96 bytes take 192 hex characters, plus a 7-character command with the address.
		Assert.Equal(7 + 96 * 2, writes[^1].Length);
		Assert.Equal(0x280 + 96, parameters.GetParamBytes().Length);
	}

	[Theory]
	[InlineData("Room 1", "Room 1")]
	[InlineData("  A very long description text  ", "A very long descript")]
	public void DeviceParameters_DescriptionKeeps20Bytes(string text, string stored)
	{
		var parameters = new DeviceParameters(new byte[0x280]) { Description = text };

		// Leading and trailing spaces are dropped, and the text is cut to 20 characters: "A very
		// long descript".
		Assert.Equal(stored, parameters.Description);
	}

	[Theory]
	[InlineData(0x6D23, IdentifyEntry.DeviceType.HLRCB, 2.3f)]
	[InlineData(0x7315, IdentifyEntry.DeviceType.NEO_MIDI, 1.5f)]
	[InlineData(0x0A2B, IdentifyEntry.DeviceType.Unkown, 0f)] // unknown type, version digit B
	public void IdentifyEntry_TypeAndVersionFromTheTypeWord(int typeSw, IdentifyEntry.DeviceType type, float version)
	{
		// As these cases show, the high byte picks the type and the low byte's two hex digits give
		// the version: 0x23 gives 2.3. A type that is not known, or a digit above 9, gives version
		// 0.
		var entry = new IdentifyEntry(Rec.UShort(156, typeSw));

		Assert.Equal(type, entry.Type);
		Assert.Equal(version, entry.Version);
	}

	[Fact]
	public void DecodeMemory_FirstRecordOfAChannelWins()
	{
		// A second record for the same channel (0x222) is ignored; a different record still sets
		// Signal.
		var entry = new HelloEntry(Rec.Int(141, 0x111) + Rec.Int(141, 0x222) + Rec.UShort(159, 0x8005));

		Assert.Equal(0x111u, entry.Serial);
		Assert.Equal(0x8005u, entry.Signal);
	}
}
