/*
 * Checks that the fg2 log reads return the logger's samples once the decoder has turned them into
 * rows. The fake gateway holds one logger with two samples. Both full and incremental reads go
 * through the decoder found at Decode.DecoderPath. Each test then compares header, timestamps and
 * values, or checks which temporary files remain. Decode.DecoderPath and Decode.DecoderExecutable
 * are static, so the constructor sets them again for every test.
 */
using JaldaTro.Model;
using Xunit;

namespace JaldaTro.Tests;

/// <summary>
/// Log reads from the fake gateway, decoded by the decoder3 stand-in that the build puts beside the tests.
/// </summary>
public sealed class FG2LogTests : IDisposable
{
	private readonly FakeFG2Gateway _gateway = new();
	private readonly FakeLogger _logger = new();
	private readonly FG2 _fg2;

	public FG2LogTests()
	{
		// Tests that clear the decoder path would otherwise leave it empty for the tests after
		// them.
		Decode.DecoderPath = AppContext.BaseDirectory;
		Decode.DecoderExecutable = "decoder3";
		_gateway.Loggers.Add(_logger);
		// The second sample is ten minutes later and holds a negative value, so the time steps and
		// the sign both pass through the decoder.
		_logger.AddSample(new DateTime(2026, 12, 13, 10, 0, 0), 21.5f, 45.25f);
		_logger.AddSample(new DateTime(2026, 12, 13, 10, 10, 0), -1.75f, 50f);
		_fg2 = _gateway.Client();
		// Every test here relies on a live session; a refused greeting fails here before any log
		// command is sent.
		Assert.True(_fg2.Connect());
	}

	public void Dispose()
	{
		_fg2.Disconnect();
		_gateway.Dispose();
	}

	private static void AssertSamples(Decode.LogFile log, params (DateTime time, float[] values)[] expected)
	{
		// Two channels give two value columns after the number and time columns.
		Assert.Equal(["no", "time", "#1(ch0)", "#2(ch1)"], log.HeaderItems);
		Assert.Equal(expected.Select(e => e.time), log.LogEntries.Select(e => e.TimeStamp));
		Assert.Equal(expected.Select(e => e.values), log.LogEntries.Select(e => e.Values));
	}

	[Fact]
	public void ReadLogFile_ReturnsAllSamplesUpToMemPos()
	{
		Assert.True(_fg2.ReadLogFile(_logger.Serial, _logger.NetId, out var log));

		AssertSamples(log,
			(new DateTime(2026, 12, 13, 10, 0, 0), [21.5f, 45.25f]),
			(new DateTime(2026, 12, 13, 10, 10, 0), [-1.75f, 50f]));
		// The full read asks for memory from 0 up to the log's byte count, written as four hex
		// digits.
		Assert.Contains($"m$0000${_logger.Log.Count:X4}", _gateway.Commands);
	}

	[Fact]
	public void ReadLogFileIncrementalMode_ReturnsTheSamplesSinceTheLastRead()
	{
		var progress = new List<int>();
		Assert.True(_fg2.ReadLogFileIncrementalMode(_logger.Serial, _logger.NetId, out var log, progress.Add));
		Assert.Equal(2, log.LogEntries.Count);
		// The first incremental read reports progress that ends at 100 percent.
		Assert.Equal(100, progress[^1]);

		_logger.AddSample(new DateTime(2026, 12, 13, 10, 20, 0), 22f, 44.5f);
		// The second incremental read runs with no progress callback and must still succeed.
		Assert.True(_fg2.ReadLogFileIncrementalMode(_logger.Serial, _logger.NetId, out log));

		AssertSamples(log, (new DateTime(2026, 12, 13, 10, 20, 0), [22f, 44.5f]));
	}

	[Fact]
	public void DecodedLog_LeavesNoFilesBehind()
	{
		// Temporary files carry the logger's serial in hex, so files with the same name before and
		// after the read show that nothing was left behind.
		var before = Directory.GetFiles(Path.GetTempPath(), "*1C10042*");

		Assert.True(_fg2.ReadLogFileIncrementalMode(_logger.Serial, _logger.NetId, out _));

		Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "*1C10042*"));
	}

	[Fact]
	public void ReadLogFile_TakesTheFileOfAGatewayOnThisMachineFromTheDecoderPath()
	{
		using var local = new FakeFG2Gateway("127.0.0.1") { LocalFolder = Decode.DecoderPath };
		local.Loggers.Add(_logger);
		var fg2 = local.Client();
		Assert.True(fg2.Connect());

		Assert.True(fg2.ReadLogFileIncrementalMode(_logger.Serial, _logger.NetId, out var since));
		Assert.True(fg2.ReadLogFile(_logger.Serial, _logger.NetId, out var log));
		fg2.Disconnect();

		Assert.Equal(2, since.LogEntries.Count);
		Assert.Equal(2, log.LogEntries.Count);
		Assert.DoesNotContain(local.Commands, c => c.StartsWith("g "));
	}

	[Fact]
	public void ReadLogFile_ReadsTwoByteChannelsAsOffsetBinary()
	{
		_logger.Log.Clear();
		// Each two-byte channel value has 0x8000 taken away: 0x8005 gives 5 and 0x7FFB gives -5.
		_logger.Log.AddRange(Convert.FromHexString(Rec.Int(137, Rec.Units(new DateTime(2026, 12, 13, 10, 0, 0))) + "C08005" + "C17FFB"));

		Assert.True(_fg2.ReadLogFile(_logger.Serial, _logger.NetId, out var log));

		Assert.Equal([5f, -5f], Assert.Single(log.LogEntries).Values);
	}

	[Fact]
	public void ReadLogFile_FailsWithoutDecoderPath()
	{
		Decode.DecoderPath = "";

		// Without a decoder path the read fails and gives no log, even though the file has already
		// been downloaded.
		Assert.False(_fg2.ReadLogFileIncrementalMode(_logger.Serial, _logger.NetId, out var log));
		Assert.Null(log);
		foreach (var downloaded in Directory.GetFiles(Path.GetTempPath(), "*1C10042*.f2l"))
			File.Delete(downloaded); // left undecoded; the next test downloads to the same name
	}

	[Fact]
	public void ReadLogFile_FailsAndKeepsTheLogWhenTheDecoderWritesNoCsv()
	{
		// Taking away the last byte leaves a record the decoder cannot finish, so it writes no
		// csv.
		_logger.Log.RemoveAt(_logger.Log.Count - 1); // last record cut short
		var before = Directory.GetFiles(Path.GetTempPath(), "*1C10042*.f2l");

		Assert.False(_fg2.ReadLogFileIncrementalMode(_logger.Serial, _logger.NetId, out var log));

		Assert.Null(log);
		// Exactly one new .f2l file is kept for inspection after the failed decode.
		var kept = Assert.Single(Directory.GetFiles(Path.GetTempPath(), "*1C10042*.f2l").Except(before));
		File.Delete(kept);
	}
}
