/*
 * Drives the differential-pressure adjustment of a PF5 module: reading the adjustment data,
 * acquiring reference points, adjusting, and deleting single points or the whole adjustment.
 * Commands are PF5Test objects with a number and a semicolon-terminated parameter string, written
 * through the MeasureDeviceA3000 dev. Data blocks are read through the DeviceBase baseDev with
 * ComViaHCC set to false. Most operations write their command, then send reset command 1 and sleep
 * a few seconds before judging the command's write result. When returnAdjustInfos is set, each
 * operation ends by calling ReadAdjustInfoDiffP and returns that serialized data under its own
 * command code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.PF5;
using static RoDevicePortable.PortDriver.AsciiProtocoll;

namespace AlleRen.Model.Monitoring.A3000F
{
    public static class PF5FunctionsAdjust
    {
        /// <summary>
        /// Adjust-Daten vom Gerät ermitteln
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static AdjustCommandResult ReadAdjustInfoDiffP(DeviceBase dev)
        {
            // Switches off HCC communication on the object passed in before any read; the callers
            // in this file pass baseDev here.
            dev.ComViaHCC = false;

            var fdaResult = Code.NoError;
            var fdaDataObject = new PF5FDA();
            var lookUpResult = Code.NoError;
            var lookUpFactoryAdjust = new PF5LookUpOrigAdjust();
            var acqResult = Code.NoError;
            var acqDataUser = new PF5AcquiredDataUser();
            var adjustResult = Code.NoError;
            var lookUpUserAdjustObject = new PF5LookUpUserAdjust();

            // The FDA block is read once directly and once more inside a task; the second result
            // overwrites fdaResult.
            fdaResult = dev.Read(fdaDataObject, 1000, 1000);
            // Each Task is waited on before the next one starts, so the reads run one after
            // another. The lambdas assign the captured result variables, which are checked only
            // after every Wait has returned.
            Task.Factory.StartNew(() => { return fdaResult = dev.Read(fdaDataObject, 1000, 1000); }).Wait();
            Task.Factory.StartNew(() => { return lookUpResult = dev.Read(lookUpFactoryAdjust, 1000, 1000); }).Wait();
            Task.Factory.StartNew(() => { return acqResult = dev.Read(acqDataUser, 1000, 1000); }).Wait();
            Task.Factory.StartNew(() => { return adjustResult = dev.Read(lookUpUserAdjustObject, 1000, 1000); }).Wait();

            // All four read results must succeed before the data is reported.
            if (fdaResult == Code.NoError && lookUpResult == Code.NoError && acqResult == Code.NoError && adjustResult == Code.NoError)
            {
                // The count fields are cast to byte, so a count above 255 would wrap. The three
                // arrays have MAXACQ slots each, and slots not filled below keep 0 or a default
                // AcquiredItem.
                var adi = new AdjustInfoDataPF5DiffP()
                {
                    // Adjustment Status
                    Status = wDevicePortable.Driver.Enums.AdjustStatus.NoneNeeded,
                    // Factory Adjust
                    FactoryAdjustCount = (byte)lookUpFactoryAdjust.Entries.Count,
                    FactoryAdjustDate = fdaDataObject.OriginalPressureAdjustDate,
                    FactoryAdjustRefs = new float[AdjustInfoDataPF5DiffP.MAXACQ],
                    // User Adjust
                    UserAdjustCount = (byte)255, // always 0xff
                    UserAdjustDate = fdaDataObject.PressureAdjustDate,
                    UserAdjustRefs = new float[AdjustInfoDataPF5DiffP.MAXACQ],
                    // Acquired Data
                    AcquiredCount = (byte)acqDataUser.AcquiredPoints.Count,
                    Acquired = Enumerable.Range(0, AdjustInfoDataPF5DiffP.MAXACQ).Select(x => new wDevicePortable.Driver.AdjustInfo.AcquiredItem()).ToArray()
                };

                // Factory Adjust
                for (int i = 0; i < lookUpFactoryAdjust.Entries.Count; i++)
                    adi.FactoryAdjustRefs[i] = lookUpFactoryAdjust.Entries[i].Value;

                // Acquired Item
                for (int i = 0; i < acqDataUser.AcquiredPoints.Count; i++)
                {
                    // The loops index arrays of length MAXACQ, so more entries or points than
                    // MAXACQ throw IndexOutOfRangeException. Every acquired item gets the same
                    // time, converted from UInt32.MaxValue; only the reference and measured values
                    // come from the device.
                    var acq = acqDataUser.AcquiredPoints[i];
                    adi.Acquired[i] = new wDevicePortable.Driver.AdjustInfo.AcquiredItem()
                    {
                        Time = DateTimeExtensions.FromUInt(UInt32.MaxValue),
                        Reference = acq.ReferenceValue,
                        Measured = acq.MeasuredValue
                    };
                }

                // User Adjust
                for (int i = 0; i < lookUpUserAdjustObject.Entries.Count; i++)
                    adi.UserAdjustRefs[i] = lookUpUserAdjustObject.Entries[i].Value;

                // Success carries the AdjustReadLimits code and the serialized
                // AdjustInfoDataPF5DiffP. If any read failed, an Error status is returned instead,
                // with no partial data.
                return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustReadLimits, adi.SerializeReadParameter());
            }

            return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustReadLimits, wDevicePortable.Driver.Enums.AdjustStatus.Error);
        }

        /// <summary>
        /// Additionpunkt am PF5 erfassen
        /// </summary>
        /// <param name="dev">Division für das A3000 Device zum Setzen des Vergleichsdruckes per PF5.98</param>
        /// <param name="baseDev">Das eigentliche A3000 Device</param>
        /// <param name="refValue">Der Referenzdruck</param>
        /// <param name="returnAdjustInfos">Die JustierDaten Ausgeben oder NULL?</param>
        /// <returns></returns>
        public static AdjustCommandResult AcquireDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, float refValue, bool returnAdjustInfos)
        {
            // Command 51 takes first parameter 0 and the reference value. The invariant culture
            // keeps the decimal separator a dot: refValue 12.5 gives "0;12.5;". AcquireAdjustDiffP
            // sends the same command with first parameter 1.
            var pf5Command = new PF5Test() { Number = 51, Parameter = string.Format(CultureInfo.InvariantCulture, "{0};{1};", 0, refValue) };

            // 2x senden!
            var result = false;
            // At most two attempts. The loop stops after the first successful write, so a first
            // success sends the command only once.
            for (var i = 0; i < 2; i++)
            {
                Task.Factory.StartNew(() => { return result = dev.WriteObject(pf5Command); }).Wait();
                if (result)
                {
                    break;
                }
            }

            if (result)
            {
                if (returnAdjustInfos)
                {
                    // The adjustment data is read through baseDev, not dev, and no reset is sent
                    // before this read. The AdjustAddPoint code replaces the AdjustReadLimits code
                    // in the returned result.
                    var rs = ReadAdjustInfoDiffP(baseDev);
                    if (rs.Status == wDevicePortable.Driver.Enums.AdjustStatus.Success)
                        return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustAddPoint, rs.Data);
                    return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAddPoint, wDevicePortable.Driver.Enums.AdjustStatus.Error);
                }
                // Without returnAdjustInfos, a success carries an empty payload.
                return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustAddPoint, new byte[0]);
            }

            return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAddPoint, wDevicePortable.Driver.Enums.AdjustStatus.Error);
        }

        /// <summary>
        /// Additionpunkt vom PF5 löschen
        /// </summary>
        /// <param name="dev">Division für das A3000 Device zum Setzen des Vergleichsdruckes per PF5.98</param>
        /// <param name="baseDev">Das eigentliche A3000 Device</param>
        /// <param name="ptIdx">Der Point-Index der zu löschenden Element (0-basiert)</param>
        /// <param name="returnAdjustInfos">Die JustierDaten Ausgeben oder NULL?</param>
        /// <returns></returns>
        public static AdjustCommandResult DeleteAcquiredDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, byte ptIdx, bool returnAdjustInfos)
        {
            // The 0-based index becomes 1-based in the parameter: ptIdx 0 gives "1;". ptIdx is
            // promoted to int, so 255 gives "256;" rather than wrapping.
            var pf5Command = new PF5Test() { Number = 53, Parameter = string.Format("{0};", ptIdx + 1) };

            var deleteCommandOk = false;
            Task.Factory.StartNew(() => { return deleteCommandOk = dev.WriteObject(pf5Command); }).Wait();

            // The reset and the 4-second wait run whether or not the delete write succeeded.
            // A failed delete write is then reported as an error.
            ResetPF5(dev);
            System.Threading.Thread.Sleep(4000);

            if (!deleteCommandOk)
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustDeleteAcquired, wDevicePortable.Driver.Enums.AdjustStatus.Error);

            if (returnAdjustInfos)
            {
                var rs = ReadAdjustInfoDiffP(baseDev);
                if (rs.Status == wDevicePortable.Driver.Enums.AdjustStatus.Success)
                    return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustDeleteAcquired, rs.Data);
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustDeleteAcquired, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            }
            return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustDeleteAcquired, new byte[0]);
        }

        /// <summary>
        /// Abgleichung des PF5
        /// </summary>
        /// <param name="dev">Division für das A3000 Device zum Setzen des Vergleichsdruckes per PF5.98</param>
        /// <param name="baseDev">Das eigentliche A3000 Device</param>
        /// <param name="deleteAcquiredPoints">Sollen die gemessenen Punkte verworfen werden?</param>
        /// <param name="returnAdjustInfos">Die JustierDaten Ausgeben oder NULL?</param>
        /// <returns></returns>
        public static AdjustCommandResult AdjustDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, bool deleteAcquiredPoints, bool returnAdjustInfos)
        {
            baseDev.ComViaHCC = false;
            var fdaDataObject = new PF5FDA();
            // A failed FDA read aborts before anything is written to the device.
            if (baseDev.Read(fdaDataObject, 1000, 1000) != Code.NoError)
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            // Stamps the FDA block with the local time and with Settings.Instance.DeviceSerial
            // cast to Int32. The block is read through baseDev but written through dev, and the
            // write's result is not checked.
            fdaDataObject.PressureAdjustDate = DateTime.Now;
            fdaDataObject.PressureAdjustID = (Int32)Settings.Instance.DeviceSerial;
            dev.WriteObject(fdaDataObject);

            var acqDataUser = new PF5AcquiredDataUser();
            // The read's result is not checked; the branch below depends only on the points the
            // object holds after the call.
            baseDev.Read(acqDataUser, 1000, 1000);
            // Exactly one acquired point with reference 0.0 selects the zero-point routine; two
            // points, or one point with a non-zero reference, select command 52. This zero-point
            // branch skips the reset and 4-second wait that the other branch performs.
            if ((acqDataUser.AcquiredPoints.Count == 1) && (acqDataUser.AcquiredPoints[0].ReferenceValue == 0.0f))
            {
                // Nullpunktabgleich
                if (!ZeroPointAdjust(dev))
                    return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            }
            else
            {
                // Convert.ToInt32 turns the flag into "1;" for true and "0;" for false.
                var pf5Command = new PF5Test() { Number = 52, Parameter = string.Format("{0};", Convert.ToInt32(deleteAcquiredPoints)) };
                var testCommandOk = false;
                Task.Factory.StartNew(() => { return testCommandOk = dev.WriteObject(pf5Command); }).Wait();
                // The reset and wait run even if command 52 failed; the failure is reported only
                // afterwards.
                ResetPF5(dev);
                System.Threading.Thread.Sleep(4000);
                if (!testCommandOk)
                    return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            }

            if (returnAdjustInfos)
            {
                var rs = ReadAdjustInfoDiffP(baseDev);
                if (rs.Status == wDevicePortable.Driver.Enums.AdjustStatus.Success)
                    return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustAdjust, rs.Data);
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            }
            return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustAdjust, new byte[0]);
        }

        /// <summary>
        /// Additionpunkt am PF5 erfassen und Justierung durchführen
        /// </summary>
        /// <param name="dev">Division für das A3000 Device zum Setzen des Vergleichsdruckes per PF5.98</param>
        /// <param name="baseDev">Das eigentliche A3000 Device</param>
        /// <param name="refValue">Der Referenzdruck des ersten ADD-Points</param>
        /// <param name="returnAdjustInfos">Die JustierDaten Ausgeben oder NULL?</param>
        /// <returns></returns>
        public static AdjustCommandResult AcquireAdjustDiffP(MeasureDeviceA3000 dev, DeviceBase baseDev, float refValue, bool returnAdjustInfos)
        {
            baseDev.ComViaHCC = false;
            var fdaDataObject = new PF5FDA();
            if (baseDev.Read(fdaDataObject, 1000, 1000) != Code.NoError)
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAddAndAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            fdaDataObject.PressureAdjustDate = DateTime.Now;
            fdaDataObject.PressureAdjustID = (Int32)Settings.Instance.DeviceSerial;
            dev.WriteObject(fdaDataObject);

            var acqDataUser = new PF5AcquiredDataUser();
            baseDev.Read(acqDataUser, 1000, 1000);
            var testCommandOk = true;
            // The zero-point routine runs only when the device holds no acquired points and the
            // reference is exactly 0.0. Otherwise the point is sent with command 51 and first
            // parameter 1; for example refValue 3 with existing points gives "1;3;".
            if ((acqDataUser.AcquiredPoints.Count == 0) && (refValue == 0.0f))
            {
                // Nullpunktabgleich
                testCommandOk = ZeroPointAdjust(dev);
            }
            else
            {
                var pf5Command = new PF5Test() { Number = 51, Parameter = string.Format(CultureInfo.InvariantCulture, "{0};{1};", 1, refValue) };
                testCommandOk = false;
                Task.Factory.StartNew(() => { return testCommandOk = dev.WriteObject(pf5Command); }).Wait();
            }

            // Unlike AdjustDiffP, the reset and 4-second wait also follow the zero-point routine,
            // and they run whether or not testCommandOk is true.
            ResetPF5(dev);
            System.Threading.Thread.Sleep(4000);

            if (!testCommandOk)
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAddAndAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);

            if (returnAdjustInfos)
            {
                var rs = ReadAdjustInfoDiffP(baseDev);
                if (rs.Status == wDevicePortable.Driver.Enums.AdjustStatus.Success)
                    return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustAddAndAdjust, rs.Data);
                return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustAddAndAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
            }
            return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustAddAndAdjust, new byte[0]);
        }

        /// <summary>
        /// Justierung am PF5 löschen
        /// </summary>
        /// <param name="dev">Division für das A3000 Device zum Setzen des Vergleichsdruckes per PF5.98</param>
        /// <param name="baseDev">Das eigentliche A3000 Device</param>
        /// <param name="returnAdjustInfos">Die JustierDaten Ausgeben oder NULL?</param>
        /// <returns></returns>
        public static AdjustCommandResult DeleteDiffPAdjust(MeasureDeviceA3000 dev, DeviceBase baseDev, bool returnAdjustInfos)
        {
            // Command 54 is sent without a parameter.
            var pf5Command = new PF5Test() { Number = 54 };
            var deleteCommandOk = false;
            Task.Factory.StartNew(() => { return deleteCommandOk = dev.WriteObject(pf5Command); }).Wait();

            ResetPF5(dev);
            // This path waits 5 seconds instead of the 4 used by the other operations.
            System.Threading.Thread.Sleep(5000);

            if (deleteCommandOk)
            {
                if (returnAdjustInfos)
                {
                    var rs = ReadAdjustInfoDiffP(baseDev);
                    if (rs.Status == wDevicePortable.Driver.Enums.AdjustStatus.Success)
                        return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustDeleteAdjust, rs.Data);
                    // A failed read-back after a successful delete returns Rejected here, while a
                    // failed delete write returns Error below.
                    return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustDeleteAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Rejected);
                }
                return AdjustCommandResult.Success(FirmwareCommandsA3000F.AdjustDeleteAdjust, new byte[0]);
            }
            return AdjustCommandResult.Error(FirmwareCommandsA3000F.AdjustDeleteAdjust, wDevicePortable.Driver.Enums.AdjustStatus.Error);
        }

        #region Private

        /// <summary>
        /// PF5-Test-Befehl 1 zum Reset auf den Normalbetrieb / Aquisition
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        private static bool ResetPF5(MeasureDeviceA3000 dev)
        {
            bool resetCmdOk = false;
            // Command 1 with no parameter; the method returns whether the write call succeeded.
            var pf5Command = new PF5Test() { Number = 1 };
            Task.Factory.StartNew(() => { return resetCmdOk = dev.WriteObject(pf5Command); }).Wait();
            return resetCmdOk;
        }

        /// <summary>
        /// Nullpunktabgeglich schieben
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        private static bool ZeroPointAdjust(MeasureDeviceA3000 dev)
        {
            // One PF5Test object is reused for four writes, with Number and Parameter changed
            // between them. Command 53 with "1;" is the same command DeleteAcquiredDiffP sends for
            // point index 0.
            var pf5Cmd = new PF5Test() { Number = 53, Parameter = string.Format("{0};", 1) };
            var result = dev.WriteObject(pf5Cmd);

            pf5Cmd.Number = 22;
            pf5Cmd.Parameter = string.Format("{0};", 1);
            // &= on bool does not short-circuit, so each later command is still written after an
            // earlier failure. The result is true only if all four writes succeeded.
            result &= dev.WriteObject(pf5Cmd);

            pf5Cmd.Number = 41;
            pf5Cmd.Parameter = string.Format("{0};{1};", 50, 5);
            result &= dev.WriteObject(pf5Cmd);

            // Blocks the calling thread for 13 seconds between command 41 with "50;5;" and the
            // final command 22 with "0;".
            System.Threading.Thread.Sleep(13000);

            pf5Cmd.Number = 22;
            pf5Cmd.Parameter = string.Format("{0};", 0);
            result &= dev.WriteObject(pf5Cmd);

            return result;
        }

        #endregion
    }
}
