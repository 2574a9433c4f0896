/*
 * Keeps differential-pressure adjustment points for CRP devices in memory and turns them into
 * device commands and a serialized status block. Each public operation gets its device's point
 * list from a shared dictionary keyed by port and bus address and changes it. When asked, it
 * finishes by calling ReadAdjustInfoDiffP so the caller receives the updated block. AdjustDiffP
 * and AcquireAdjustDiffP first read the FDA record, stamp it with the current time and this
 * instrument's serial, and write it back. They then send a zero-point or gain command depending on
 * the single stored reference. AdjustInfoDataCRPDiffP lays the data out as bytes, with values
 * scaled by 100.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AlleRen.Tools;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.CRP;
using RoDevicePortable.PortDriver;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.A3000F
{
  /// <summary>
  /// Acquired points live only in memory, in one list per device (port and bus address), and are
  /// lost on restart.
  /// </summary>
  public static class CRPFunctionsAdjust
  {
    /// <summary>
    /// Maps a "port/address" key to that device's point list; entries are created on first use and
    /// nothing in this class removes them, so lists last for the process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<AcquiredItem>> _acqData = new();

    /// <summary>
    /// Two device objects with the same port and bus address share one list, e.g. port P and
    /// address 5 both give the key "P/5".
    /// </summary>
    private static List<AcquiredItem> AcquiredPoints(DeviceBase dev) => _acqData.GetOrAdd($"{dev.PortAddress}/{dev.DeviceAddress}", _ => new());


    /// <summary>
    /// dies fragt beim Gerät den AdjustStatus ab
    /// </summary>
    public static AdjustCommandResult ReadAdjustInfoDiffP(DeviceBase dev)
    {
      var acqData = AcquiredPoints(dev);
      dev.ComViaHCC = false;

      CRPFDA fda = new CRPFDA();
      // Only this read's code decides whether a status block or an error is returned.
      var code = dev.Read(fda, 1000, 1000);

      CRPInternalData internalData = new CRPInternalData();
      dev.Read(internalData, 1000, 1000);

      if (code == AsciiProtocoll.Code.NoError)
      {
        // Die Antwort zum Lesen von Abgleichs-Informationen besteht aus der obligatorischen Strukturgröße (erstes Byte) und aufsteigend sortierten Abschnitten von Gerätedaten für
        // den Abgleich.
        AdjustInfoDataCRPDiffP adjInfo = new AdjustInfoDataCRPDiffP();
        adjInfo.Status = AdjustStatus.Undefined;

        adjInfo.FactoryAdjustCount = 255;
        // The user date is the field AdjustDiffP and AcquireAdjustDiffP set to the current time,
        // so after an adjustment it shows when that ran; the factory date comes from a field none
        // of these methods change.
        adjInfo.FactoryAdjustDate = fda.OriginalPressureAdjustDate;
        // Reference arrays are MAXACQ zeros, so the serialized block always carries MAXACQ
        // reference slots of value 0.
        adjInfo.FactoryAdjustRefs = new float[AdjustInfoDataCRPDiffP.MAXACQ];

        adjInfo.UserAdjustCount = 255;
        adjInfo.UserAdjustDate = fda.PressureAdjustDate;
        adjInfo.UserAdjustRefs = new float[AdjustInfoDataCRPDiffP.MAXACQ];
        
        // Clamped to MAXACQ so the copy loop cannot run past the array; with MAXACQ 1 and one
        // stored point the count is 1, with an empty list it is 0.
        int acquiredCount = Math.Min(acqData.Count, (int)AdjustInfoDataCRPDiffP.MAXACQ);
        adjInfo.AcquiredCount = (byte)acquiredCount;
        // Every slot is filled first so unused slots serialize as default items; a null slot would
        // throw in SerializeReadParameter when its Time is read. The loop then copies the stored
        // points into the leading slots.
        adjInfo.Acquired = Enumerable.Range(0, AdjustInfoDataCRPDiffP.MAXACQ).Select(x => new AcquiredItem()).ToArray();

        for (int i = 0; i < acquiredCount; i++)
        {
          adjInfo.Acquired[i] = new AcquiredItem();
          adjInfo.Acquired[i].Time = acqData[i].Time;
          adjInfo.Acquired[i].Reference = acqData[i].Reference;
          adjInfo.Acquired[i].Measured = acqData[i].Measured;
        }
        return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, adjInfo.SerializeReadParameter());
      }
      else
        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.Error);
    }

    /// <summary>
    /// CRP-Adjust-Point temporär aufnehmen
    /// dies ist eine Temporäre Aufnahme! alles nur im Speicher
    /// </summary>
    public static AdjustCommandResult AcquireDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, float refValue, bool returnAdjustInfos)
    {
      var acqData = AcquiredPoints(baseDev);
      // Rejects a new point once MAXACQ (1) points are stored, so a second AcquireDiffP without an
      // adjust or delete in between returns an error.
      if (acqData.Count >= AdjustInfoDataCRPDiffP.MAXACQ)
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);

      // The measured value is paired with the caller's reference; if no probe reports differential
      // pressure it is 0.
      float measuredPressure = GetMeasuredDiffPressure(dev);

      // Liste, in die wir unsere Abgleichspunkte hinzufügen
      acqData.Add(new AcquiredItem()
      {
        Time = DateTime.Now,
        Reference = refValue,
        Measured = measuredPressure
      });

      // The point is already stored when the read-back runs, so an error result here does not undo
      // the acquisition.
      if (returnAdjustInfos)
      {
        AdjustCommandResult adjustInfoDataResult = ReadAdjustInfoDiffP(baseDev);
        if (adjustInfoDataResult.Status == AdjustStatus.Success)
          return AdjustCommandResult.Success(RfAdjustCommand.Acquire, adjustInfoDataResult.Data);
        else
          return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
      }

      return AdjustCommandResult.Success(RfAdjustCommand.Acquire, Array.Empty<byte>());
    }

    public static AdjustCommandResult DeleteAcquiredDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, byte ptIdx, bool returnAdjustInfos)
    {
      var acqData = AcquiredPoints(baseDev);
      // ptIdx is zero-based; with an empty list every index fails, and with one point only 0 is
      // accepted.
      if (ptIdx >= acqData.Count)
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);

      // Later points shift down by one index.
      acqData.RemoveAt(ptIdx);

      if (returnAdjustInfos)
      {
        AdjustCommandResult adjustInfoDataResult = ReadAdjustInfoDiffP(baseDev);
        if (adjustInfoDataResult.Status == AdjustStatus.Success)
          return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, adjustInfoDataResult.Data);
        else
          return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);
      }

      return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, Array.Empty<byte>());
    }

    /// <summary>
    /// macht den Abgleich und schreibt die Daten ins Gerät
    /// </summary>
    public static AdjustCommandResult AdjustDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, bool deleteAcquiredPoints, bool returnAdjustInfos)
    {
      var acqData = AcquiredPoints(baseDev);
      baseDev.ComViaHCC = false;
      
      CRPFDA fda = new CRPFDA();
      // The FDA record is stamped and written back before any adjust command, so the user date and
      // ID change even if the command below fails or no point is stored.
      var code = baseDev.Read(fda, 1000, 1000);
      if (code != AsciiProtocoll.Code.NoError)
        return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
      
      fda.PressureAdjustDate = DateTime.Now;
      fda.PressureAdjustID = (int)Settings.Instance.DeviceSerial;
      dev.WriteObject(fda);

      // Only a single stored point sends a command: exactly 0 selects the zero-point adjust, any
      // other reference a gain adjust to that value (e.g. 0.001 is a gain adjust). With an empty
      // list nothing is sent and the method still succeeds.
      int count = acqData.Count;
      if (count == 1 && acqData[0].Reference == 0)
      {
        if (!ZeroPointAdjust(dev))
          return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
        // The list is cleared only once the device accepted the command.
        acqData.Clear();
      }
      else if (count == 1)
      {
        if (!DoGainAdjust(dev, acqData[0].Reference))
          return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
        acqData.Clear();
        // Runs only after a successful gain adjust and blocks this thread for about four seconds
        // (see ResetCRP).
        ResetCRP(dev);
      }

      if (returnAdjustInfos)
      {
        AdjustCommandResult adjustInfoDataResult = ReadAdjustInfoDiffP(baseDev);
        if (adjustInfoDataResult.Status == AdjustStatus.Success)
          return AdjustCommandResult.Success(RfAdjustCommand.Adjust, adjustInfoDataResult.Data);
        else
          return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error);
      }
      return AdjustCommandResult.Success(RfAdjustCommand.Adjust, Array.Empty<byte>());
    }

    /// <summary>
    /// für die Einpunktkalibrierung
    /// </summary>
    public static AdjustCommandResult AcquireAdjustDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, float refValue, bool returnAdjustInfos)
    {
      // Acquires and adjusts in one call. The new point is appended without a MAXACQ check, and
      // the zero/gain choice below fires only when it is the sole stored point. For example, with
      // a leftover point from AcquireDiffP the count is 2, neither command is sent and the method
      // still reports success.
      var acqData = AcquiredPoints(baseDev);
      baseDev.ComViaHCC = false;

      // Die Parameter zum Speichern von Fabrikabgleichsinformationen oder Benutzerabgleichsinformationen müssen aktualisiert werden.
      // Die Parameter umfassen den Datums-/Zeitstempel und die Kundenkennung des Instruments, das den Abgleich durchgeführt hat.
      CRPFDA fda = new CRPFDA();
      var code = baseDev.Read(fda, 1000, 1000);
      if (code != AsciiProtocoll.Code.NoError)
        return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.Error);

      fda.PressureAdjustDate = DateTime.Now;
      fda.PressureAdjustID = (int)Settings.Instance.DeviceSerial;
      dev.WriteObject(fda);

      float measuredPressure = GetMeasuredDiffPressure(dev);

      // Liste, in die wir unsere Abgleichspunkte hinzufügen
      acqData.Add(new AcquiredItem()
      {
        Time = DateTimeExtensions.FromUInt(0xFFFFFFFF),
        Reference = refValue,
        Measured = measuredPressure
      });

      int count = acqData.Count;
      // Stays true when no command is sent, so that case counts as success.
      var adjusted = true;
      if (count == 1 && acqData[0].Reference == 0)
      {
        adjusted = ZeroPointAdjust(dev);
        // Here the list is cleared whether or not the device accepted the command; a failure is
        // reported only afterwards, at the check below.
        acqData.Clear();
      }
      else if (count == 1)
      {
        adjusted = DoGainAdjust(dev, acqData[0].Reference);
        acqData.Clear();
        ResetCRP(dev);
      }
      if (!adjusted)
        return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.Error);

      if (returnAdjustInfos)
      {
        AdjustCommandResult adjustInfoDataResult = ReadAdjustInfoDiffP(baseDev);
        if (adjustInfoDataResult.Status == AdjustStatus.Success)
          return AdjustCommandResult.Success(RfAdjustCommand.AcquireAdjust, adjustInfoDataResult.Data);
        else
          return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.Error);
      }

      return AdjustCommandResult.Success(RfAdjustCommand.AcquireAdjust, Array.Empty<byte>());
    }

    public static AdjustCommandResult DeleteDiffPAdjust(MeasureDeviceA3000 dev, DeviceBase baseDev, bool returnAdjustInfos)
    {
      // Sends command 47 to clear the user adjustment and leaves the in-memory point list
      // untouched. A failed write or a failed read-back is reported with status UserCleared.
      var cmd = new CRPTest()
      {
        Number = 47,
        Parameter = $"{2};"
      };

      var deleted = dev.WriteObject(cmd);
      if (deleted)
      {
        if (returnAdjustInfos)
        {
          AdjustCommandResult adjustInfoDataResult = ReadAdjustInfoDiffP(baseDev);
          if (adjustInfoDataResult.Status == AdjustStatus.Success)
            return AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, adjustInfoDataResult.Data);
          else
            return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.UserCleared);
        }

        return AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, Array.Empty<byte>());
      }

      return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.UserCleared);
    }

    /// <summary>
    /// Blocks the calling thread for 4 s after command 1, whether or not the write succeeded.
    /// </summary>
    private static bool ResetCRP(MeasureDeviceA3000 dev)
    {
      var cmd = new CRPTest()
      {
        Number = 1,
      };
      var success = dev.WriteObject(cmd);
      Thread.Sleep(4000);
      return success;
    }

    private static bool ZeroPointAdjust(MeasureDeviceA3000 dev)
    {
      // Sends fixed parameters only; no reference value is passed for the zero point.
      var cmd = new CRPTest()
      {
        Number = 46,
        Parameter = $"{2};{50};{5};",
      };
      return dev.WriteObject(cmd);
    }

    private static bool DoGainAdjust(MeasureDeviceA3000 dev, float refValue)
    {
      var cmd = new CRPTest()
      {
        Number = 45,
        Parameter = $"{2};{20};{refValue.ToString(CultureInfo.InvariantCulture)};",
      };
      return dev.WriteObject(cmd);
    }

    private static bool WriteOffsetAndGain(MeasureDeviceA3000 dev, float offset, float gain)
    {
      // The selector 0x308 is interpolated as the decimal text 776; the gain write below uses
      // 0x308 | 4, i.e. 780. Only the second write's result is returned.
      var cmd = new CRPTest()
      {
        Number = 32,
        Parameter = $"{0x308};{offset};",
      };
      dev.WriteObject(cmd);
      
      cmd.Number = 32;
      cmd.Parameter = $"{0x308 | 4};{gain};";
      return dev.WriteObject(cmd);
    }

    private static bool WriteOffset(MeasureDeviceA3000 dev, float offset)
    {
      var cmd = new CRPTest()
      {
        Number = 32,
        Parameter = $"{0x308};{offset};",
      };
      return dev.WriteObject(cmd);
    }

    /// <summary>
    /// ermittelt die Differenz-Druck-Messung
    /// </summary>
    private static float GetMeasuredDiffPressure(MeasureDeviceA3000 dev)
    {
      // Scans every value of every probe; the last differential-pressure value found wins, and 0
      // is returned if there is none.
      float measuredPressure = default;
      foreach (var probe in dev.Probes)
      {
        foreach (var value in probe.Values)
        {
          if (value.Type == MeasurePointType.DifferentialPressure)
            measuredPressure = value.Value;
        }
      }
      return measuredPressure;
    }
  }

  /// <summary>
  /// Status block for one differential-pressure channel. Index, maximum count and factor are fixed
  /// and their setters ignore assignments, so only counts, dates, reference arrays and acquired
  /// items vary.
  /// </summary>
  public class AdjustInfoDataCRPDiffP : AdjustInfoData, ISerializeReadParameter
  {
    /// <summary>
    /// Used both as the array size for references and acquired items and as the limit on stored
    /// points.
    /// </summary>
    public static readonly byte MAXACQ = 1;

    public override MeasurePointType ValueType => MeasurePointType.DifferentialPressure;

    public override byte Index { get => 0; set { } }

    public override AdjustStatus Status { get; set; }

    public override byte MaxAcquireCount { get => MAXACQ; set { } }

    public override byte FactoryAdjustCount { get; set; }

    public override byte Factor { get => 100; set { } }

    public override DateTime FactoryAdjustDate { get; set; }

    public override float[] FactoryAdjustRefs { get; set; }

    public override byte UserAdjustCount { get; set; }

    public override DateTime UserAdjustDate { get; set; }

    public override float[] UserAdjustRefs { get; set; }

    public override byte AcquiredCount { get; set; }

    public override AcquiredItem[] Acquired { get; set; }

    /// <summary>
    /// Writes in order: max count, factory count, factor, factory date and references; then user
    /// count, a zero byte, user date and references; then acquired count, a zero byte, and each
    /// item's time, reference and measured value.
    /// </summary>
    public byte[] SerializeReadParameter()
    {
      using (MemoryStream stream = new MemoryStream())
      {
        stream.Write(MaxAcquireCount);
        stream.Write(FactoryAdjustCount);
        stream.Write(Factor);
        stream.Write(FactoryAdjustDate);
        foreach (var v in FactoryAdjustRefs)
        {
          // Values are stored as value × Factor in an Int16, e.g. 12.34 becomes 1234.
          // Convert.ToInt16 rounds to the nearest integer and throws OverflowException beyond
          // about ±327.67.
          var tempShort = Convert.ToInt16(v * Factor);
          stream.Write(tempShort);
        }

        stream.Write(UserAdjustCount);
        stream.WriteByte(0);
        stream.Write(UserAdjustDate);
        foreach (var v in UserAdjustRefs)
        {
          var tempShort = Convert.ToInt16(v * Factor);
          stream.Write(tempShort);
        }

        stream.Write(AcquiredCount);
        stream.WriteByte(0);
        // Walks the whole array, so all MAXACQ slots are written, including default items beyond
        // AcquiredCount.
        foreach (var a in Acquired)
        {
          stream.Write(a.Time);
          var tempShort = Convert.ToInt16(a.Reference * Factor);
          stream.Write(tempShort);
          tempShort = Convert.ToInt16(a.Measured * Factor);
          stream.Write(tempShort);
        }

        return stream.ToArray();
      }
    }
  }
}
