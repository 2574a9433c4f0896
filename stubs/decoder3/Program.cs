// Stand-in for the logger maker's external program "decoder3" (run by JaldaTro.Model.Decode.DecodeLogfile).
// Usage: decoder3 <log file>. The log file is the device log memory the FG2 gateway sent: a run of tagged records as
// Decode.DecodeMemory reads them, each sample starting with the device clock record (HK_RTC_DEVICE, 2-second units
// since 1998-01-01) followed by its value channels (0..127). Writes "<log file without extension>.csv" beside it:
//   no;time;#1(ch0);#2(ch1);…      one column per value channel found, "#<channel + 1>"
//   1;13.12.2026 10:00:00;21,5;45,25   (decimal comma, empty cell where a sample lacks the channel)
// A file it cannot read as such records gives no .csv and exit code 1.
using System.Globalization;
using JaldaTro.Model;

if (args.Length != 1)
{
	Console.Error.WriteLine("usage: decoder3 <log file>");
	return 2;
}

var logFile = args[0];
var csvFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(logFile)), Path.GetFileNameWithoutExtension(logFile) + ".csv");
const int ClockTag = 0x80 | (137 - 80); // HK_RTC_DEVICE as a four-byte integer record

var number = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "" };
List<(DateTime time, Dictionary<int, string> values)> samples = new();
try
{
	var data = File.ReadAllBytes(logFile);
	var start = 0;
	for (var pos = 0; pos <= data.Length; )
	{
		if (pos == data.Length || (data[pos] == ClockTag && pos > start))
		{
			if (pos > start)
				samples.Add(ReadSample(data[start..pos], number));
			start = pos;
			if (pos == data.Length)
				break;
		}

		// A record is its tag and a big-endian value: two bytes for tags from 0xC0, else four.
		pos += 1 + (data[pos] >= 0xC0 ? 2 : 4);
		if (pos > data.Length)
			throw new InvalidDataException("Record cut short at the end of the file");
	}
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
{
	Console.Error.WriteLine("decoder3: " + logFile + ": " + exception.Message);
	return 1;
}

var channels = samples.SelectMany(s => s.values.Keys).Distinct().Order().ToList();
using (var csv = new StreamWriter(csvFile))
{
	csv.WriteLine(string.Join(";", new[] { "no", "time" }.Concat(channels.Select(c => "#" + (c + 1) + "(ch" + c + ")"))));
	for (var i = 0; i < samples.Count; i++)
	{
		var (time, values) = samples[i];
		var cells = channels.Select(c => values.GetValueOrDefault(c, ""));
		csv.WriteLine(string.Join(";", new[] { (i + 1).ToString(), time.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) }.Concat(cells)));
	}
}

Console.WriteLine(samples.Count + " samples written to " + csvFile);
return 0;

static (DateTime, Dictionary<int, string>) ReadSample(byte[] record, NumberFormatInfo number)
{
	var entries = Decode.DecodeMemory(Convert.ToHexString(record));
	if (record[0] != ClockTag)
		throw new InvalidDataException("Sample without device clock record");
	var time = new DateTime(1998, 1, 1).AddSeconds((uint)entries[137].ValueInteger.Value * 2.0);
	var values = entries.Values
		.Where(e => e.Nr < 128)
		.ToDictionary(e => e.Nr, e => e.ValueFloat.HasValue ? e.ValueFloat.Value.ToString(number) : e.ValueInteger.Value.ToString(number));
	return (time, values);
}
