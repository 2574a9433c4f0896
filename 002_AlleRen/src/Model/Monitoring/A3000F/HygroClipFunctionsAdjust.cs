/*
 * Performs humidity and temperature adjustment of a HygroClip probe through a DeviceBase: it reads
 * the current adjustment state, acquires and deletes reference points, and applies or removes a
 * user adjustment. All reads and writes of adjustment objects go through ReadRetry and WriteRetry.
 * Most operations first poll a measurement with WakeUpAndMeasureHC2; AcquireTemp always does this,
 * and the others only when ComViaHCC or ComViaHygroLog is set. Humidity adjustment is finished by
 * the device through DeviceAdjust commands, while temperature adjustment is computed here from the
 * PT100 coefficients and written back. When returnAdjustInfos is set, an operation re-reads the
 * state through ReadAdjustInfoHumi or ReadAdjustInfoTemp and returns that data under its own
 * command code; otherwise it returns an empty payload.
 */
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.HygroClip;
using static RoDevicePortable.PortDriver.AsciiProtocoll;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Driver.Enums;
using JaldaTro.Model;

namespace AlleRen.Model.Monitoring.A3000F;

/// <summary>
/// Holds no fields: all state lives on the device, and each operation re-reads what it needs before
/// writing.
/// </summary>
public static class HygroClipFunctionsAdjust
{
    /// <summary>
    /// Reads the acquired humidity points and the FDA record and packs both into an
    /// AdjustInfoDataHC2Humi. If either read still fails after its retries, an Error result is
    /// returned.
    /// </summary>
    public static AdjustCommandResult ReadAdjustInfoHumi(DeviceBase dev)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var sensorData    = new HygroClipSensorData();
        var adjData       = new HygroClipFDA();
        var readSensorRes = ReadRetry(dev, sensorData);
        var readFDARes    = ReadRetry(dev, adjData);

        if (readSensorRes == Code.NoError && readFDARes == Code.NoError)
        {
            var adjInfo = new AdjustInfoDataHC2Humi();
            adjInfo.Status      = AdjustStatus.Success;
            adjInfo.FactoryAdjustCount  = adjData.OriginalHumiCount;
            adjInfo.FactoryAdjustDate      = adjData.OriginalHumiDate;
            adjInfo.FactoryAdjustRefs      = new float[AdjustInfoDataHC2Humi.MAXACQ];
            // A count of zero user points is reported as byte.MaxValue. For example,
            // HumiAdjustCount 0 gives 255, while 3 stays 3.
            adjInfo.UserAdjustCount = (adjData.HumiAdjustCount > 0) ? adjData.HumiAdjustCount : byte.MaxValue;
            adjInfo.UserAdjustDate     = adjData.HumiAdjustDate;
            adjInfo.UserAdjustRefs     = new float[AdjustInfoDataHC2Humi.MAXACQ];
            adjInfo.AcquiredCount  = sensorData.AquireCount;
            // Prefilled with MAXACQ default items so that slots beyond AcquiredCount still hold an
            // object; the loop below overwrites only the acquired ones.
            adjInfo.Acquired       = Enumerable.Range(0, AdjustInfoDataHC2Humi.MAXACQ).Select(x => new AcquiredItem()).ToArray();
            for (var i = 0; i < adjData.OriginalHumiCount; i++) adjInfo.FactoryAdjustRefs[i] = adjData.OriginalHumiPoints[i];
            for (var i = 0; i < adjData.HumiAdjustCount; i++) adjInfo.UserAdjustRefs[i] = adjData.HumiAdjustPoints[i];
            for (var i = 0; i < sensorData.AquireCount; i++)
            {
                // Measured is rebuilt from the stored raw and temperature values, and Reference is
                // the stored nominal value divided by 100, so 7530 becomes 75.3.
                adjInfo.Acquired[i] = new AcquiredItem
                {
                    Time     = DateTimeExtensions.FromUInt(uint.MaxValue), //Zeit wird beim Akquirieren nicht gespeichert
                    Measured = ConvertRawToMeasure(sensorData, i),
                    Reference = sensorData.NominalValues[i] / 100.0f
                };
            }

            // These serialized bytes become the result data that the write operations pass on when
            // returnAdjustInfos is set.
            return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, adjInfo.SerializeReadParameter());
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.Error);
    }

    /// <summary>
    /// Same shape as ReadAdjustInfoHumi, but the acquired points come from HygroClipTempAcquire,
    /// which has only two point slots.
    /// </summary>
    public static AdjustCommandResult ReadAdjustInfoTemp(DeviceBase dev)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var sensorData    = new HygroClipTempAcquire();
        var adjData       = new HygroClipFDA();
        var readSensorRes = ReadRetry(dev, sensorData);
        var readFDARes    = ReadRetry(dev, adjData);

        if (readSensorRes == Code.NoError && readFDARes == Code.NoError)
        {
            // A stored count of 255 is read as zero points, so the loop below runs no times and
            // AcquiredCount is 0.
            if (sensorData.AquireCount == 255) sensorData.AquireCount = 0;

            var adjInfo = new AdjustInfoDataHC2Temp();
            adjInfo.Status      = AdjustStatus.Success;
            adjInfo.FactoryAdjustCount  = adjData.OriginalTempCount;
            adjInfo.FactoryAdjustDate      = adjData.OriginalTempDate;
            adjInfo.FactoryAdjustRefs      = new float[AdjustInfoDataHC2Temp.MAXACQ];
            adjInfo.UserAdjustCount = (adjData.TempAdjustCount > 0) ? adjData.TempAdjustCount : byte.MaxValue;
            adjInfo.UserAdjustDate     = adjData.TempAdjustDate;
            adjInfo.UserAdjustRefs     = new float[AdjustInfoDataHC2Temp.MAXACQ];
            adjInfo.AcquiredCount  = sensorData.AquireCount;
            adjInfo.Acquired       = Enumerable.Range(0, AdjustInfoDataHC2Temp.MAXACQ).Select(x => new AcquiredItem()).ToArray();
            for (var i = 0; i < adjData.OriginalTempCount; i++) adjInfo.FactoryAdjustRefs[i] = adjData.OriginalTempPoints[i];
            for (var i = 0; i < adjData.TempAdjustCount; i++) adjInfo.UserAdjustRefs[i] = adjData.TempAdjustPoints[i];
            for (var i = 0; i < sensorData.AquireCount; i++)
            {
                var acq = adjInfo.Acquired[i] = new AcquiredItem
                {
                    Time        = DateTimeExtensions.FromUInt(uint.MaxValue), //Zeit wird beim Akquirieren nicht gespeichert
                };
                // Only two slots exist in the record, so any index above 1 keeps just the Time set
                // above.
                if (i == 0)
                {
                    acq.Measured  = sensorData.NominalValue1;
                    acq.Reference = sensorData.RefValue1;
                }
                else if (i == 1)
                {
                    acq.Measured  = sensorData.NominalValue2;
                    acq.Reference = sensorData.RefValue2;
                }
            }

            return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, adjInfo.SerializeReadParameter());
        }

        return AdjustCommandResult.Error(RfAdjustCommand.ReadAdjustInfo, AdjustStatus.Error);
    }

    /// <summary>
    /// Lets the device take the humidity point itself: the reference value travels in a
    /// DeviceAdjust Acquire command for probe 0, and no measurement is read here.
    /// </summary>
    public static AdjustCommandResult AcquireHumi(DeviceBase dev, float refValue, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var cmd = new DeviceAdjust
        {
            Action       = DeviceAdjust.eAdjAction.Acquire,
            Parameter    = DeviceAdjust.eAdjParameter.Humi,
            ProbeNumber  = 0,
            RefValue = refValue
        };
        var result = WriteRetry(dev, cmd);
        if (result == Code.NoError)
        {
            if (returnAdjustInfos)
            {
                var readRes = ReadAdjustInfoHumi(dev);
                return readRes != null ? AdjustCommandResult.Success(RfAdjustCommand.Acquire, readRes.Data) : AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
            }

            return AdjustCommandResult.Success(RfAdjustCommand.Acquire, Array.Empty<byte>());
        }

        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
    }

    /// <summary>
    /// Takes temperature points on the host side: the current probe 0 temperature becomes the
    /// measured value and refValue the reference, and both go into the next free slot of the
    /// acquire record.
    /// </summary>
    public static AdjustCommandResult AcquireTemp(DeviceBase dev, float refValue, bool returnAdjustInfos)
    {
        var acquireCmd = new HygroClipTempAcquire();
        // Called unconditionally because its measurement is needed. A null return, meaning no
        // defined value arrived before the deadline, ends in the Error result below.
        var tempMeas   = WakeUpAndMeasureHC2(dev);
        var readRes    = ReadRetry(dev, acquireCmd);

        if (readRes == Code.NoError && tempMeas != null)
        {
            if (acquireCmd.AquireCount == 255) acquireCmd.AquireCount = 0;
            // With two points already stored the slots are full, so nothing is written and Error
            // is returned. For example, a count of 1 fills the second slot and the count becomes
            // 2.
            if (acquireCmd.AquireCount < 2)
            {
                if (acquireCmd.AquireCount == 0)
                {
                    acquireCmd.NominalValue1 = tempMeas.Probe[0].Temp;
                    acquireCmd.RefValue1     = refValue;
                }
                else if (acquireCmd.AquireCount == 1)
                {
                    acquireCmd.NominalValue2 = tempMeas.Probe[0].Temp;
                    acquireCmd.RefValue2     = refValue;
                }

                acquireCmd.AquireCount++;

                var writeRes = WriteRetry(dev, acquireCmd);
                if (writeRes == Code.NoError)
                {
                    if (returnAdjustInfos)
                    {
                        var result = ReadAdjustInfoTemp(dev);
                        return result != null ? AdjustCommandResult.Success(RfAdjustCommand.Acquire, result.Data) : AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
                    }

                    return AdjustCommandResult.Success(RfAdjustCommand.Acquire, Array.Empty<byte>());
                }
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.Error);
    }

    /// <summary>
    /// Removes one acquired humidity point by index, or all of them when ptIdx is byte.MaxValue,
    /// then writes the record back.
    /// </summary>
    public static AdjustCommandResult DeleteAcquiredHumi(DeviceBase dev, byte ptIdx, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var sensorData = new HygroClipSensorData_AcquiredOnly();
        var readRes    = ReadRetry(dev, sensorData);
        if (readRes == Code.NoError)
        {
            if (ptIdx != byte.MaxValue)
            {
                // The three parallel arrays are shifted together so each index stays matched, and
                // ptIdx must lie inside them. For example, nominal values [a,b,c,0] with count 3
                // and ptIdx 1 become [a,c,0,0] with count 2.
                var nominalValues = sensorData.NominalValues.ToList();
                nominalValues.RemoveAt(ptIdx);
                var rawValues = sensorData.RawValues.ToList();
                rawValues.RemoveAt(ptIdx);
                var temperatureValues = sensorData.TemperatureValues.ToList();
                temperatureValues.RemoveAt(ptIdx);

                // Appending a zero keeps each array at its original length for the write.
                nominalValues.Add(0);
                rawValues.Add(0);
                temperatureValues.Add(0);
                sensorData.NominalValues     = nominalValues.ToArray();
                sensorData.RawValues         = rawValues.ToArray();
                sensorData.TemperatureValues = temperatureValues.ToArray();

                sensorData.AquireCount--;
            }
            else
            {
                // Clearing all resets only the count; the stored values remain but lie beyond it.
                sensorData.AquireCount = 0;
            }

            var writeRes = WriteRetry(dev, sensorData);
            if (writeRes == Code.NoError)
            {
                if (returnAdjustInfos)
                {
                    var result = ReadAdjustInfoHumi(dev);
                    return result != null ? AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, result.Data) : AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);
                }

                return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, Array.Empty<byte>());
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);
    }

    /// <summary>
    /// Deletes temperature points in the two-slot record. Index 1 drops the last slot by lowering
    /// the count, index 0 first moves slot 2 into slot 1, byte.MaxValue clears the count, and any
    /// other index writes the record unchanged.
    /// </summary>
    public static AdjustCommandResult DeleteAcquiredTemp(DeviceBase dev, byte ptIdx, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var sensorData = new HygroClipTempAcquire();
        var readRes    = ReadRetry(dev, sensorData);
        if (readRes == Code.NoError)
        {
            if (sensorData.AquireCount == 255) sensorData.AquireCount = 0;
            if (ptIdx == 1)
            {
                sensorData.AquireCount--;
            }
            else if (ptIdx == 0)
            {
                // For example, with two points stored, deleting index 0 leaves the former second
                // point as the single point.
                sensorData.NominalValue1 = sensorData.NominalValue2;
                sensorData.RefValue1     = sensorData.RefValue2;
                sensorData.AquireCount--;
            }
            else if (ptIdx == byte.MaxValue)
            {
                sensorData.AquireCount = 0;
            }

            var writeRes = WriteRetry(dev, sensorData);
            if (writeRes == Code.NoError)
            {
                if (returnAdjustInfos)
                {
                    var result = ReadAdjustInfoTemp(dev);
                    return result != null ? AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, result.Data) : AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);
                }

                return AdjustCommandResult.Success(RfAdjustCommand.DeleteAcquired, Array.Empty<byte>());
            }
        }

        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.Error);
    }

    /// <summary>
    /// Turns the acquired humidity points into a user adjustment. The points are recorded in the
    /// user FDA, the device is told to save the acquired values, and the acquired count is restored
    /// if requested.
    /// </summary>
    public static AdjustCommandResult AdjustHumi(DeviceBase dev, DateTime adjustDate, bool deleteAcquiredPoints, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var sensorData = new HygroClipSensorData_AcquiredOnly();
        // Every failure in this method, reads included, returns Error_WriteParam.
        if (ReadRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        var acquiredCount = sensorData.AquireCount; //to be able to restore AquireCount at the end (if deleteAcquiredPoints == false)

        var fdaData = new HygroClipFDA_UserOnly_Humi();
        if (ReadRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        // The FDA stores the first AquireCount nominal values divided by 100, with the adjust ID
        // taken from Settings.Instance.DeviceSerial cast to int.
        fdaData.HumiAdjustCount  = sensorData.AquireCount;
        fdaData.HumiAdjustDate   = adjustDate;
        fdaData.HumiAdjustPoints = sensorData.NominalValues.Take(sensorData.AquireCount).Select(s => s / 100.0f).ToArray();
        fdaData.HumiAdjustID     = (int)Settings.Instance.DeviceSerial;
        if (WriteRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);

        var cmd = new DeviceAdjust
        {
            Action      = DeviceAdjust.eAdjAction.SaveAcquiredValues,
            Parameter   = DeviceAdjust.eAdjParameter.Humi,
            ProbeNumber = 0
        };
        // The save command gets 9000 ms extra, so the second timeout passed to Write is 10000
        // instead of 1000.
        if (WriteRetry(dev, cmd, addTimeout: 9000) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);

        if (!deleteAcquiredPoints)
        {
            // The record is re-read before writing so that only the count differs from what the
            // device now holds.
            if (ReadRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
            sensorData.AquireCount = acquiredCount;
            if (WriteRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        }

        if (returnAdjustInfos)
        {
            var res = ReadAdjustInfoHumi(dev);
            return res != null ? AdjustCommandResult.Success(RfAdjustCommand.Adjust, res.Data) : AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        }

        return AdjustCommandResult.Success(RfAdjustCommand.Adjust, Array.Empty<byte>());
    }

    /// <summary>
    /// Computes the temperature adjustment here. The acquired points are recorded in the user FDA;
    /// then one point sets only TempOffset, two points also refit the first PT100 coefficient, and
    /// any other count writes no sensor data.
    /// </summary>
    public static AdjustCommandResult AdjustTemp(DeviceBase dev, DateTime adjustDate, bool deleteAcquiredPoints, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var tmpAcqData = new HygroClipTempAcquire();
        if (ReadRetry(dev, tmpAcqData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);

        var sensorData = new HygroClipSensorData_TempOnly();
        if (ReadRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);

        var fdaData = new HygroClipFDA_UserOnly_Temp();
        if (ReadRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        fdaData.TempAdjustCount  = tmpAcqData.AquireCount;
        fdaData.TempAdjustDate   = adjustDate;
        // Any count other than 1 writes both references.
        fdaData.TempAdjustPoints = (tmpAcqData.AquireCount == 1) ? new[] { tmpAcqData.RefValue1 } : new[] { tmpAcqData.RefValue1, tmpAcqData.RefValue2 };
        fdaData.TempAdjustID     = (int)Settings.Instance.DeviceSerial;

        if (WriteRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);

        if (tmpAcqData.AquireCount == 1)
        {
            // x is the count the sensor gives for the measured NominalValue1 at the current
            // offset, and y is the offset under which RefValue1 yields that same count. With
            // A=0.0039, B=0, TempImportance 1 and offset 0, a measured 25 gives x=110, and a
            // reference of 24 gives 110/109.36−1 ≈ 0.00585.
            var x = CalcPT100Count(tmpAcqData.NominalValue1, sensorData);
            var y = CalcPT100Offset(tmpAcqData.RefValue1, x, sensorData);

            sensorData.TempOffset = y;
            if (WriteRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        }
        else if (tmpAcqData.AquireCount == 2)
        {
            var t1   = tmpAcqData.RefValue1;
            var v1   = tmpAcqData.NominalValue1;
            var t2   = tmpAcqData.RefValue2;
            var v2   = tmpAcqData.NominalValue2;

            // The points are ordered so that t1/v1 is the lower reference; the offset is then fit
            // at the lower point and the coefficient at the upper one.
            if (t1 > t2)
            {
               t1   = tmpAcqData.RefValue2;
               v1   = tmpAcqData.NominalValue2;
               t2   = tmpAcqData.RefValue1;
               v2   = tmpAcqData.NominalValue1;
            }

            var pt100Coeffs = sensorData.PT100Koefficients.ToArray();
            // The second coefficient is held fixed; only the first is refit.
            var pt100_b = pt100Coeffs[1];

            // Both counts are computed once, using the offset stored before this adjustment, so
            // they stay fixed targets during the loop.
            var x2 = CalcPT100Count(v1, sensorData);
            var y2 = CalcPT100Count(v2, sensorData);

            sensorData.TempOffset = 0.0f;
            // Nine fixed passes alternate two solves. First the offset that maps t1 to count x2
            // under the current first coefficient, then the first coefficient that maps t2 to
            // count y2 under that offset, by solving u2 = 100·(1 + a·T2 + b·T2²) for a.
            // CalcPT100Offset reads the coefficients from sensorData, so each pass uses the value
            // stored by the previous one.
            for (var i = 0; i < 9; i++)
            {
                var subY1 = CalcPT100Offset(t1, x2, sensorData);
                sensorData.TempOffset = subY1;
                var u2    = (y2 / (sensorData.TempImportance + sensorData.TempOffset));

                var T2          = t2;
                var pt100_a     = (u2 - 100.0f - (100.0f * pt100_b * T2 * T2)) / (100.0f * T2);
                pt100Coeffs[0]  = pt100_a;
                sensorData.PT100Koefficients = pt100Coeffs;
            }

            if (WriteRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        }

        // Unlike AdjustHumi, the count is reset only on request; otherwise the acquire record is
        // left as read.
        if (deleteAcquiredPoints)
        {
            tmpAcqData.AquireCount = 0;
            if (WriteRetry(dev, tmpAcqData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        }

        if (returnAdjustInfos)
        {
            var res = ReadAdjustInfoTemp(dev);
            return res != null ? AdjustCommandResult.Success(RfAdjustCommand.Adjust, res.Data) : AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.Error_WriteParam);
        }

        return AdjustCommandResult.Success(RfAdjustCommand.Adjust, Array.Empty<byte>());
    }

    /// <summary>
    /// Runs AcquireHumi without info, then AdjustHumi with the caller's flags. A failure in either
    /// step becomes a plain Error under AcquireAdjust, and the adjust step's data is passed on.
    /// </summary>
    public static AdjustCommandResult AcquireAdjustHumi(DeviceBase dev, float refValue, DateTime adjustDate, bool deleteAcquiredPoints, bool returnAdjustInfos)
    {
        if (AcquireHumi(dev, refValue, false).Status == AdjustStatus.Success)
        {
            var adjRes = AdjustHumi(dev, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
            if (adjRes.Status == AdjustStatus.Success)
                return AdjustCommandResult.Success(RfAdjustCommand.AcquireAdjust, adjRes.Data);
        }

        return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.Error);
    }

    /// <summary>
    /// Same pairing for temperature: AcquireTemp without info first, then AdjustTemp.
    /// </summary>
    public static AdjustCommandResult AcquireAdjustTemp(DeviceBase dev, float refValue, DateTime adjustDate, bool deleteAcquiredPoints, bool returnAdjustInfos)
    {
        if (AcquireTemp(dev, refValue, false).Status == AdjustStatus.Success)
        {
            var adjRes = AdjustTemp(dev, adjustDate, deleteAcquiredPoints, returnAdjustInfos);
            if (adjRes.Status == AdjustStatus.Success)
                return AdjustCommandResult.Success(RfAdjustCommand.AcquireAdjust, adjRes.Data);
        }

        return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.Error);
    }

    /// <summary>
    /// Removes the humidity user adjustment. The user FDA gets count 0, the delete date, zeroed
    /// points of the same length and the adjust ID, then a DeviceAdjust Delete command for probe 0
    /// is sent.
    /// </summary>
    public static AdjustCommandResult DeleteHumiAdjust(DeviceBase dev, DateTime deleteDate, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var fdaData = new HygroClipFDA_UserOnly_Humi();
        if (ReadRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);
        fdaData.HumiAdjustCount  = 0;
        fdaData.HumiAdjustDate   = deleteDate;
        fdaData.HumiAdjustPoints = new float[fdaData.HumiAdjustPoints.Length];
        fdaData.HumiAdjustID     = (int)Settings.Instance.DeviceSerial;

        if (WriteRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);

        var cmd = new DeviceAdjust
        {
            Action      = DeviceAdjust.eAdjAction.Delete,
            Parameter   = DeviceAdjust.eAdjParameter.Humi,
            ProbeNumber = 0
        };
        if (WriteRetry(dev, cmd) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);

        if (returnAdjustInfos)
        {
            var res = ReadAdjustInfoHumi(dev);
            return res != null ? AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, res.Data) : AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);
        }

        return AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, Array.Empty<byte>());
    }

    /// <summary>
    /// Removes the temperature user adjustment by clearing the user FDA as DeleteHumiAdjust does.
    /// It then restores the default PT100 coefficients and a zero TempOffset in the sensor data,
    /// sending no device command.
    /// </summary>
    public static AdjustCommandResult DeleteTempAdjust(DeviceBase dev, DateTime deleteDate, bool returnAdjustInfos)
    {
        if (dev.ComViaHCC || dev.ComViaHygroLog) WakeUpAndMeasureHC2(dev);

        var fdaData = new HygroClipFDA_UserOnly_Temp();
        if (ReadRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);
        fdaData.TempAdjustCount  = 0;
        fdaData.TempAdjustDate   = deleteDate;
        fdaData.TempAdjustPoints = new float[fdaData.TempAdjustPoints.Length];
        fdaData.TempAdjustID     = (int)Settings.Instance.DeviceSerial;
        if (WriteRetry(dev, fdaData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);

        var sensorData = new HygroClipSensorData_TempOnly();
        if (ReadRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);
        sensorData.PT100Koefficients = HygroClipSensorData.GetDefaultPT100Coefficients();
        sensorData.TempOffset        = 0;
        if (WriteRetry(dev, sensorData) != Code.NoError) return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);

        if (returnAdjustInfos)
        {
            var res = ReadAdjustInfoTemp(dev);
            return res != null ? AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, res.Data) : AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.Error_WriteParam);
        }

        return AdjustCommandResult.Success(RfAdjustCommand.DeleteUserAdjust, Array.Empty<byte>());
    }

    /// <summary>
    /// Polls probe 0 until a reading has a defined humidity or temperature (nDef false for either
    /// one), sleeping 100 ms between tries. It returns null once 2000 ms of Environment.TickCount
    /// have passed since the start. Each read may wait up to its own timeouts, so the total can
    /// exceed two seconds.
    /// </summary>
    private static DeviceMeasurement WakeUpAndMeasureHC2(DeviceBase dev)
    {
        var tTime    = Environment.TickCount;
        var measData = new DeviceMeasurement();
        do
        {
            var res = dev.Read(measData, 1000, 1000);
            if (res == Code.NoError)
            {
                if (!measData.Probe[0].Humi.nDef() || !measData.Probe[0].Temp.nDef())
                {
                    return measData;
                }
            }

            Thread.Sleep(100);
        } while (!Ticks.TimedOut(tTime, 2000));

        return null;
    }

    /// <summary>
    /// Returns the count for temperature temp as round(100·(1 + A·t + B·t²)·(TempImportance +
    /// TempOffset)), using the first two PT100 coefficients. For example, A=0.0039, B=0, t=25 and a
    /// factor of 1 give 109.75, which rounds to 110.
    /// </summary>
    private static int CalcPT100Count(float temp, HygroClipSensorData_TempOnly sensorData)
    {
        var ptA = sensorData.PT100Koefficients[0];
        var ptB = sensorData.PT100Koefficients[1];
        return Convert.ToInt32(100.0f * (1.0f + ptA * temp + ptB * temp * temp) * (sensorData.TempImportance + sensorData.TempOffset));
    }

    /// <summary>
    /// Inverse of CalcPT100Count for the offset: it returns the TempOffset under which temp would
    /// yield cnt, computed as cnt / (100·(1 + A·t + B·t²)) − TempImportance. It does not read the
    /// current TempOffset.
    /// </summary>
    private static float CalcPT100Offset(float temp, int cnt, HygroClipSensorData_TempOnly sensorData)
    {
        var ptA = sensorData.PT100Koefficients[0];
        var ptB = sensorData.PT100Koefficients[1];
        var x   = 100.0f * (1.0f + ptA * temp + ptB * temp * temp);
        var y   = cnt / x - sensorData.TempImportance;
        return y;
    }

    /// <summary>
    /// Returns the code of the last attempt. It waits 100 ms after every failure, including the
    /// last one. With retry = 0 it returns NoError without any read.
    /// </summary>
    private static Code ReadRetry(DeviceBase dev, IReadObject ro, byte retry = 3, int addTimeout = 0)
    {
        var ret = Code.NoError;
        for (var r = 0; r < retry; r++)
        {
            ret = dev.Read(ro, 1000, 1000 + addTimeout);
            if (ret == Code.NoError) break;
            Thread.Sleep(100);
        }

        return ret;
    }

    /// <summary>
    /// Like ReadRetry but with 800 as the first timeout. It makes up to retry attempts, sleeps 100
    /// ms after each failure and returns the last code; with retry 0 it returns NoError without
    /// writing.
    /// </summary>
    private static Code WriteRetry(DeviceBase dev, IWriteObject wo, byte retry = 3, int addTimeout = 0)
    {
        var ret = Code.NoError;
        for (var r = 0; r < retry; r++)
        {
            ret = dev.Write(wo, 800, 1000 + addTimeout);
            if (ret == Code.NoError) break;
            Thread.Sleep(100);
        }

        return ret;
    }

    /// <summary>
    /// Rebuilds the measured humidity of point i from values stored in hundredths. Raw and
    /// temperature are divided by 100, then three corrections are chained, each computed on the
    /// value already corrected by the ones before, and the total is returned.
    /// </summary>
    private static float ConvertRawToMeasure(HygroClipSensorData sensorData, int i)
    {
        var rawValue  = sensorData.RawValues[i] / 100.0f;
        var tempValue = sensorData.TemperatureValues[i] / 100.0f;
        var a1        = sensorData.CalcA1(rawValue);
        var a2        = sensorData.CalcA2(rawValue + a1);
        var tk        = sensorData.CalcTK(rawValue + a1 + a2, tempValue);
        return rawValue + a1 + a2 + tk;
    }
}
