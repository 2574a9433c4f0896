/*
 * Turns device data into channel values in two ways. DecodeMemory reads a hex string as a run of
 * records, each a lead byte that picks a channel number and value width followed by a big-endian
 * value, and returns the first value per channel; the entry classes look up the HK_ channel
 * numbers in that dictionary. DecodeLogfile hands a log file to an external decoder, so
 * DecoderPath and DecoderExecutable must be set first, then parses the CSV it leaves beside the
 * input into timestamped float rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JaldaTro.Model
{
  /// <summary>Class to decode correspondence tables of PROBOX</summary>
  public static class Decode
  {
    public static string DecoderPath { get; set; }
    public static string DecoderExecutable { get; set; }

    #region Decode PROBOX hex tables
    internal class ChannelEntry
    {
      public int Nr { get; set; }
      public int? ValueInteger { get; set; }
      public float? ValueFloat { get; set; }
    }

    /// <summary>
    /// Walks the bytes once; the lead byte chooses channel and reader, and the reader moves the
    /// stream past the value. Empty input gives an empty dictionary, because ReadByte returns -1
    /// and the loop ends; a truncated value makes ReadExactly throw EndOfStreamException.
    /// </summary>
    internal static Dictionary<int, ChannelEntry> DecodeMemory(string hex)
    {
      byte[] data = Tools.HexStringToByteArray(hex);
      Dictionary<int, ChannelEntry> result = new Dictionary<int, ChannelEntry>();
      int C_Dbl = 0;
      MemoryStream ms = new MemoryStream(data);
      do
      {
        int b = ms.ReadByte();
        if (b >= 0 && b <= 0xFF)
        {
          // Lead bytes 0xC0–0xFF carry 16-bit values: six-bit values 0–47 stay channels 0–47 and
          // go to the signed reader, while 48–63 become 144–159 and go to the unsigned reader.
          // Example: 0xF8 gives 56, then 152 (HK_AGE), read unsigned; 0xC8 gives channel 8, read
          // signed.
          if (b >= 0xc0)
          {
            //Bits: 11-00-0000 third byte 4 lowest bits channel number + 48
            b &= 0x3f; // cut out other bits
            if (b >= 48) //if short value
            {
              b += 96; //correct channel number
            }
            if (b >= 136)
            {
              ChannelEntry entry = GetUShortEntry(b, ms);
              C_Dbl += SafeAddDictionary(entry, result);
            }
            else
            {
              ChannelEntry entry = GetShortEntry(b, ms);
              C_Dbl += SafeAddDictionary(entry, result);
            }
          }
          else if (b < 0x7F)
          {
            // Bits: 0-xxxx xxxx Float value
            b &= 0x7f; // cut out other bits
            // Lead bytes below 0x7F name the channel directly, so 0x02 carries a float for channel
            // 2.
            ChannelEntry entry = GetFloatEntry(b, ms);
            C_Dbl += SafeAddDictionary(entry, result);
          }
          else // 0x80 - 0xBF
          {
            // Signed 32-bit integers; six-bit values 48–63 map to channels 128–143, so 0xBF gives
            // 143 (HK_RTC_2) and 0x80 gives channel 0.
            b &= 0x3f;
            if (b >= 48)
            {
              b += 80;
            }
            ChannelEntry entry = GetIntEntry(b, ms);
            C_Dbl += SafeAddDictionary(entry, result);
          }
        }
      }
      while (ms.Position < ms.Length);

      return result;
    }

    /// <summary>
    /// The first value seen for a channel is kept; a later record with the same number is dropped
    /// and counted by returning 1.
    /// </summary>
    private static int SafeAddDictionary(ChannelEntry entry, Dictionary<int, ChannelEntry> result)
    {
      if (!result.ContainsKey(entry.Nr))
      {
        result.Add(entry.Nr, entry);
        return 0;
      }
      return 1;
    }

    /// <summary>
    /// The two bytes arrive most significant first and are reversed for BitConverter, then shifted
    /// to a signed range: 0x80 0x05 gives 32773 − 32768 = 5, and 0x00 0x00 gives −32768.
    /// </summary>
    private static ChannelEntry GetShortEntry(int nr, Stream ms)
    {
      ChannelEntry entry = new ChannelEntry();
      entry.Nr = nr;

      byte[] value = new byte[2];
      ms.ReadExactly(value, 0, value.Length);
      Array.Reverse(value);

      // The result is the unsigned 16-bit value minus 32768.
      int iValue = BitConverter.ToUInt16(value, 0) - 0x8000;

      entry.ValueInteger = iValue;
      return entry;
    }

    /// <summary>
    /// Flips the top bit while keeping 0–65535: 0x00 0x05 gives (5 − 32768) &amp; 0xFFFF = 32773,
    /// and 0x80 0x05 gives 5.
    /// </summary>
    private static ChannelEntry GetUShortEntry(int nr, Stream ms)
    {
      ChannelEntry entry = new ChannelEntry();
      entry.Nr = nr;

      byte[] value = new byte[2];
      ms.ReadExactly(value);
      Array.Reverse(value);

      int iValue = BitConverter.ToUInt16(value, 0);
      iValue = (iValue - 0x8000) & 0xFFFF;

      entry.ValueInteger = iValue;
      return entry;
    }

    /// <summary>
    /// Four big-endian bytes read as a signed integer; entry classes cast to uint where they want
    /// unsigned values.
    /// </summary>
    private static ChannelEntry GetIntEntry(int nr, Stream ms)
    {
      ChannelEntry entry = new ChannelEntry();
      entry.Nr = nr;

      byte[] data = new byte[4];
      ms.ReadExactly(data);
      Array.Reverse(data);

      int iValue = BitConverter.ToInt32(data, 0);
      entry.ValueInteger = iValue;



      return entry;
    }

    /// <summary>
    /// Four big-endian bytes reinterpreted as an IEEE 754 single; ValueInteger stays null.
    /// </summary>
    private static ChannelEntry GetFloatEntry(int nr, Stream ms)
    {
      ChannelEntry entry = new ChannelEntry();
      entry.Nr = nr;
      byte[] data = new byte[4];
      ms.ReadExactly(data);
      Array.Reverse(data);

      float fValue = BitConverter.ToSingle(data, 0);
      entry.ValueFloat = fValue;


      return entry;
    }
    #endregion

    #region Decode Logfile
    public class LogFile
    {
      public string[] HeaderItems { get; set; }
      public List<LogItem> LogEntries { get; set; }
      public LogFile()
      {
        LogEntries = new List<LogItem>();
      }
    }
    public class LogItem
    {
      public DateTime TimeStamp { get; set; }
      public float[] Values { get; set; }
    }

    /// <summary>
    /// Channel numbers as DecodeMemory yields them: 128–143 come from 0x80–0xBF lead bytes as
    /// 32-bit integers, 147–159 from 0xC0–0xFF lead bytes as unsigned 16-bit values.
    /// </summary>
    internal readonly static int HK_MAX_MEM = 128;
    internal readonly static int HK_SAPOS_MEM = 130;

    internal readonly static int HK_AGE_ND = 136;
    internal readonly static int HK_RTC_DEVICE = 137;
    internal readonly static int HK_DONGLESNO = 139;
    internal readonly static int HK_ENERGY_CNT = 140;
    internal readonly static int HK_SNO = 141;
    internal readonly static int HK_COOKIE = 142;
    internal readonly static int HK_RTC_2 = 143;
    internal readonly static int HK_BAT_USED = 147;
    internal readonly static int HK_NET = 149;
    internal readonly static int HK_AGE = 152;
    internal readonly static int HK_BAT = 155;
    internal readonly static int HK_TYP_SW = 156;
    internal readonly static int HK_SIGNAL = 159;

    /// <summary>
    /// Returns null when no decoder path is set or when no CSV with the input's base name exists in
    /// its folder afterwards.
    /// </summary>
    internal static LogFile DecodeLogfile(string filename)
    {
      if (string.IsNullOrEmpty(DecoderPath)) return null;

      string file = Path.Combine(DecoderPath, DecoderExecutable); // Path name of the runnable file
	    string directory = Path.GetDirectoryName(filename);
      string outfile = Path.Combine(directory, Path.GetFileNameWithoutExtension(filename) + ".csv"); // Path name of the *.csv file
      ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = file;
        startInfo.Arguments = string.Format("\"{0}\"", filename); // String with arguments (here file name and paths)
        startInfo.CreateNoWindow = true;
        startInfo.UseShellExecute = false; // Do not use operation system shell
        startInfo.RedirectStandardOutput = true; // Can read StandardOutput
		

      Process p = Process.Start(startInfo);
      // Standard output is drained before WaitForExit so a full redirected pipe cannot stall the
      // decoder while this waits.
      string s = p.StandardOutput.ReadToEnd();
      p.WaitForExit();			
			
      if(File.Exists(outfile))
      {
        string[] lines = File.ReadAllLines(outfile);

        // Both files are removed only after parsing, so a failed parse leaves them to rerun.
        LogFile log = ParseCSVFile(lines);
        File.Delete(filename);
        File.Delete(outfile);

        return log;
      }
      return null;
		}

    /// <summary>
    /// Lines starting with "&lt;" are skipped, the first line starting with "no" in any case
    /// becomes the header, and all other lines are data rows.
    /// </summary>
    private static LogFile ParseCSVFile(string[] lines)
    {
      List<string> dataLines = new List<string>();
      string extraLine = string.Empty;
      foreach (string line in lines)
      {
        if (line.StartsWith("<")) continue;
        if (line.StartsWith("no", StringComparison.OrdinalIgnoreCase))
        {
          if (string.IsNullOrEmpty(extraLine))
          {
            extraLine = line;
          }
          continue;
        }
        dataLines.Add(line);
      }

      var numberFormat = new System.Globalization.NumberFormatInfo();
      // Comma decimal separator, so "21,5" parses as 21.5 whatever the current culture is.
      numberFormat.NumberDecimalSeparator = ",";
      LogFile log = new LogFile();

      log.HeaderItems = extraLine.Split(';', StringSplitOptions.RemoveEmptyEntries);
      foreach (string line in dataLines)
      {
        string[] values = line.Split(';');
        LogItem item = new LogItem();
        item.TimeStamp = DateTime.MinValue;
        // Column 1 holds the timestamp; a format mismatch leaves DateTime.MinValue.
        if (DateTime.TryParseExact(values[1] + "", "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dt))
        {
          item.TimeStamp = dt;
        }
        // The first two header columns are not measurements. Example: header "No;Date;T1;RH" gives
        // two values, and row "1;<time>;21,5;" gives [21.5, NaN], because missing or unparseable
        // cells stay NaN.
        item.Values = new float[log.HeaderItems.Length-2];
        for (int i = 0; i < item.Values.Length; ++i)
        {
          item.Values[i] = float.NaN;
          float fValue;
          if (values.Length > i + 2 && float.TryParse(values[i + 2], NumberStyles.Float, numberFormat, out fValue))
          {
            item.Values[i] = fValue;
          }
        }
        log.LogEntries.Add(item);
      }
      return log;
    }
    #endregion
  }
}
