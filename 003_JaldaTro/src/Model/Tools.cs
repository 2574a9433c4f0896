using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class with some tools for array, string and bit handling
  /// </summary>
  public static class Tools
  {
    /// <summary>
    /// Takes two hex digits per byte, in either case. An odd trailing digit is ignored, a non-hex
    /// pair throws FormatException, and an empty string gives an empty array. Example: "0A1" gives
    /// { 0x0A }.
    /// </summary>
    public static byte[] HexStringToByteArray(string instr)
    {
      List<byte> data = new List<byte>();
      for(int i = 0; i < instr.Length/2; ++i)
      {
        byte b = Convert.ToByte(instr.Substring(i*2, 2), 16);
        data.Add(b);
      }
      return data.ToArray();
    }

    /// <summary>
    /// Create a new subarray of existing array
    /// </summary>
    /// <param name="data">Existing input array</param>
    /// <param name="start">Start index for copy</param>
    /// <param name="length">Length for copy (result array lenght)</param>
    /// <param name="reverse">Revers bytes after copy</param>
    /// <returns></returns>
    public static byte[] SubArray(byte[] data, int start, int length, bool reverse = false)
    {
      byte[] result = new byte[length];
      Array.Copy(data, start, result, 0, length);
      if(reverse == true)
      {
        // Turns a big-endian field into the order BitConverter expects on a little-endian host.
        Array.Reverse(result);
      }
      return result;
    }

    /// <summary>
    /// Calculate the TimeSpan until loggers power is empty
    /// </summary>
    /// <param name="energyCount">Sum of all power consumption</param>
    /// <param name="battTotal">Total battery capacity of batteries</param>
    /// <param name="energyMeas">Power consumption for measurement</param>
    /// <param name="sec2sleep">Power consumption for sleep</param>
    /// <param name="en3zfp">Power consumption for a message to sossi</param>
    /// <param name="logPeriode2Sec">Configured cycle time for logger in seconds</param>
    /// <param name="batOffset">Custom offset on battery, relative to battTotal</param>
    /// <returns>Retured TimeSpan until device is power down</returns>
    public static TimeSpan CalculateRemainingBatteryLife(uint energyCount, uint battTotal, ushort energyMeas, ushort sec2sleep, ushort en3zfp, ushort logPeriode2Sec, uint batOffset = 0)
    {
      // Example: energyCount 2000, battTotal 10000 and batOffset 10 leave 7000. energyMeas 10,
      // sec2sleep 2, en3zfp 5 and logPeriode2Sec 30 give dailyConsumption 10 + 3 × 30 = 100. That
      // makes days 70 and a span of 30 × 2 × 70 = 4200 s.
      double usedEnergy = (double)energyCount / (double)battTotal;
      double energyLeft = (battTotal * (1 - usedEnergy - (batOffset / 100.0)));
      double dailyConsumption = energyMeas + ((sec2sleep + (en3zfp * 0.2)) * logPeriode2Sec); //0.2 is a factor, because 0.2 second are the "measure" of transmitting a message to sossi, so there are 0.4 (rscf + retransmission) second more not in sec2sleep counter
      // At least 1, so zero consumption figures cannot divide by zero.
      dailyConsumption = Math.Max(1, dailyConsumption);
      double days = energyLeft / dailyConsumption;

      // Negative remaining energy gives a zero span.
      TimeSpan result = TimeSpan.FromSeconds(Math.Max(logPeriode2Sec * 2 * days, 0));
      return result;
    }
  }
}
