/*
 * Reads, writes and repairs settings of a PF5 module reached through an A3000 measuring device,
 * and switches its relay with a PF5 test command. Reads and writes both fetch three blocks: the
 * manufacturing block, retried once on null, the PF5 property block and the current measurement.
 * They go on only when all three arrived. Device values are wrapped in a web-properties object
 * that serializes them for the caller. A write deserializes the caller's bytes into such an
 * object, copies them onto the freshly read property block, writes the block and answers with a
 * new read. CheckProperties overwrites a fixed set of 32 fields with allowed values whenever any
 * one of them differs.
 */
using System;
using System.Linq;

using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.PF5;

namespace AlleRen.Model.Monitoring.A3000F
{
    public static class PF5Functions
    {
        /// <summary>
        /// Liest aktuelle PF5 Werte vom Gerät
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static PropertyCommandResult ReadProperties(MeasureDeviceA3000 dev)
        {
            // A null result counts as a failed read and is retried once; a second null makes the
            // method return Error below.
            var mfg = dev.ReadSpecific<PF5MFG>(true);
            if (mfg == null)
            {
                // 2. Versuch
                mfg = dev.ReadSpecific<PF5MFG>(true);
            }

            var pf5Properties = dev.ReadSpecific<PF5Properties>(true);
            // The measurement is read with false instead of true. All three reads run even if an
            // earlier one returned null, and the null check comes afterwards.
            var dm = dev.ReadSpecific<DeviceMeasurement>(false);

            if (pf5Properties != null && mfg != null && dm != null)
            {
                // The mfg argument is passed, but the helper returns a new PF5WebProperties in
                // every case.
                var prp = ConstructWebServicePropertiesTypeFromDevice(mfg);
                // TakeDeviceProperties fills the object from the three device blocks.
                // SerializeWriteParameter then turns it into the byte payload carried by the
                // success result.
                prp.TakeDeviceProperties(pf5Properties, mfg, dm);
                return PropertyCommandResult.Success(prp.SerializeWriteParameter());
            }

            return PropertyCommandResult.Error();
        }

        /// <summary>
        /// FF5 Properties Setzen
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="fwId"></param>
        /// <param name="prpId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static PropertyCommandResult WriteProperties(MeasureDeviceA3000 dev, wDevicePortable.Driver.Enums.FirmwareID fwId, ushort prpId, byte[] data)
        {
            // Only Pf5DiffP firmware is handled. Any other fwId returns Error without any device
            // access.
            if (fwId == wDevicePortable.Driver.Enums.FirmwareID.Pf5DiffP)
            {
                // Same read sequence as ReadProperties, so the property block written back later
                // starts from the values just read from the device.
                var mfg = dev.ReadSpecific<PF5MFG>(true);
                if (mfg == null)
                {
                    // 2. Versuch
                    mfg = dev.ReadSpecific<PF5MFG>(true);
                }

                var pf5Properties = dev.ReadSpecific<PF5Properties>(true);
                var dm = dev.ReadSpecific<DeviceMeasurement>(false);

                if (pf5Properties != null && mfg != null && dm != null)
                {
                    var prpDev = ConstructWebServicePropertiesTypeFromDevice(mfg);
                    // The caller's property id chooses the class by reflection; the result is null
                    // when no class declares that id.
                    var prpApp = ConstructWebServicePropertiesTypeFromPropertyId(prpId);
                    // GetType values are compared, so the id must resolve to exactly the runtime
                    // type the device side uses (PF5WebProperties); a subclass does not match. On
                    // a mismatch the data is not applied and Error is returned.
                    if (prpApp != null && Equals(prpDev.GetType(), prpApp.GetType()))
                    {
                        prpApp.DeserializeReadAnswer(data);
                        prpApp.PutDeviceProperties(pf5Properties);
                        // && short-circuits: if WriteObject fails, no wait happens and result is
                        // false. Otherwise the call waits for the communication, up to 15 seconds.
                        var result = dev.WriteObject(pf5Properties) && dev.WaitForCommunicationOrTimeout(TimeSpan.FromSeconds(15));
                        // On success the answer is a fresh ReadProperties, so the caller sees the
                        // values as the device now reports them, not the bytes it sent.
                        if (result)
                            return ReadProperties(dev);
                    }
                }
            }

            return PropertyCommandResult.Error();
        }

        /// <summary>
        /// Relais des PF5 schalten
        /// </summary>
        /// <param name="dev">Das MeasureDeviceA3000</param>
        /// <param name="value">Das zu setztende Relaiszustand als Integer</param>
        /// <returns>bool</returns>
        public static bool SwitchRelais(MeasureDeviceA3000 dev, int value)
        {
            // Relay switching is test command 21 with the value as its only semicolon-terminated
            // parameter; for example value 1 gives "1;". The return only says whether the write
            // call succeeded.
            var pf5Cmd = new PF5Test();
            pf5Cmd.Number = 21;
            pf5Cmd.Parameter = string.Format("{0};", value);
            return dev.WriteObject(pf5Cmd);
        }

        /// <summary>
        /// Repariert ungültige/nicht erlaubte Einstellungen
        /// </summary>
        /// <param name="dev"></param>
        public static void CheckProperties(MeasureDeviceA3000 dev)
        {
            // Nothing happens when this read returns null.
            var pf5Properties = dev.ReadSpecific<PF5Properties>(false);
            // Each term is 1 when its field already has the allowed value and 0 otherwise, and
            // AND-ing them with 1 gives 1 only if all 32 fields are allowed. Example: if only
            // UnitTemp is not C, that term is 0, the whole expression is 0 and the branch runs.
            if (pf5Properties != null &&
                // Mindestens eine Einstellung weicht vom erlaubten Wert ab
                (1 &
                    (!pf5Properties.AlarmAnalogInEnable ? 1 : 0) &
                    (!pf5Properties.AlarmCalcEnable ? 1 : 0) &
                    (!pf5Properties.AlarmDPEnable ? 1 : 0) &
                    (!pf5Properties.AlarmFlowEnable ? 1 : 0) &
                    (!pf5Properties.AlarmHumiEnable ? 1 : 0) &
                    (!pf5Properties.AlarmTempEnable ? 1 : 0) &
                    (!pf5Properties.AlarmVFlowEnable ? 1 : 0) &
                    (pf5Properties.RelaisAlarmOnDelay == 0 ? 1 : 0) &
                    (!pf5Properties.RelaisOffAfterMaxTime ? 1 : 0) &
                    (!pf5Properties.RelaisMute ? 1 : 0) &
                    (pf5Properties.RelaisAnalogInAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (pf5Properties.RelaisCalcAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (pf5Properties.RelaisDiffPressureAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (pf5Properties.RelaisFlowAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (pf5Properties.RelaisHumiAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (pf5Properties.RelaisTempAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (pf5Properties.RelaisVFlowAlarm == PF5Properties.eRelaisAlarmMode.Off ? 1 : 0) &
                    (!pf5Properties.FixValueAmbientPressureEnable ? 1 : 0) &
                    (!pf5Properties.FixValueAnalogInEnable ? 1 : 0) &
                    (!pf5Properties.FixValueCalcEnable ? 1 : 0) &
                    (!pf5Properties.FixValueDPEnable ? 1 : 0) &
                    (!pf5Properties.FixValueFlowEnable ? 1 : 0) &
                    (!pf5Properties.FixValueHumiEnable ? 1 : 0) &
                    (!pf5Properties.FixValueTempEnable ? 1 : 0) &
                    (pf5Properties.UnitHumi == PF5Properties.eHumiUnit.PercentageRh ? 1 : 0) &
                    (pf5Properties.UnitTemp == PF5Properties.eTempUnit.C ? 1 : 0) &
                    (pf5Properties.UnitFlow == PF5Properties.eFlowUnit.M3perH ? 1 : 0) &
                    (pf5Properties.UnitAmbiPressure == PF5Properties.eAmbiPressUnit.MbarAmbiPress ? 1 : 0) &
                    (pf5Properties.UnitConcentration1 == PF5Properties.eConcVolUnit.PpmByVolume ? 1 : 0) &
                    (pf5Properties.UnitConcentration2 == PF5Properties.eConcWeightUnit.PpmByWeight ? 1 : 0) &
                    (pf5Properties.UnitEnthalpy == PF5Properties.eEnthalpyUnit.KJperKg ? 1 : 0) &
                    (pf5Properties.UnitDiffPressure == PF5Properties.eDiffPressUnit.Pa ? 1 : 0)) == 0)
            {
                // Fehlerhafte Einstellungen => Ersetzen durch erlaubte Werte
                pf5Properties.AlarmAnalogInEnable = false;
                pf5Properties.AlarmCalcEnable = false;
                pf5Properties.AlarmDPEnable = false;
                pf5Properties.AlarmFlowEnable = false;
                pf5Properties.AlarmHumiEnable = false;
                pf5Properties.AlarmTempEnable = false;
                pf5Properties.AlarmVFlowEnable = false;
                pf5Properties.RelaisAlarmOnDelay = 0;
                pf5Properties.RelaisOffAfterMaxTime = false;
                pf5Properties.RelaisMute = false;
                pf5Properties.RelaisAnalogInAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.RelaisCalcAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.RelaisDiffPressureAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.RelaisFlowAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.RelaisHumiAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.RelaisTempAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.RelaisVFlowAlarm = PF5Properties.eRelaisAlarmMode.Off;
                pf5Properties.FixValueAmbientPressureEnable = false;
                pf5Properties.FixValueAnalogInEnable = false;
                pf5Properties.FixValueCalcEnable = false;
                pf5Properties.FixValueDPEnable = false;
                pf5Properties.FixValueFlowEnable = false;
                pf5Properties.FixValueHumiEnable = false;
                pf5Properties.FixValueTempEnable = false;
                pf5Properties.UnitHumi = PF5Properties.eHumiUnit.PercentageRh;
                pf5Properties.UnitTemp = PF5Properties.eTempUnit.C;
                pf5Properties.UnitFlow = PF5Properties.eFlowUnit.M3perH;
                pf5Properties.UnitAmbiPressure = PF5Properties.eAmbiPressUnit.MbarAmbiPress;
                pf5Properties.UnitConcentration1 = PF5Properties.eConcVolUnit.PpmByVolume;
                pf5Properties.UnitConcentration2 = PF5Properties.eConcWeightUnit.PpmByWeight;
                pf5Properties.UnitEnthalpy = PF5Properties.eEnthalpyUnit.KJperKg;
                pf5Properties.UnitDiffPressure = PF5Properties.eDiffPressUnit.Pa;

                // Speichern im PF5.
                Tools.CLog.Instance.Write("Writing PF5Properties " + dev.Serial, "PF5");
                // All 32 fields are reset, not only the deviating ones. The whole block read above
                // is written back, so its other fields keep the values read. The write's result is
                // not checked, and the log line is written before the attempt.
                dev.WriteObject(pf5Properties);
            }
        }

        #region Private

        /// <summary>
        /// Returns a new PF5WebProperties whatever mfg holds; WriteProperties compares the caller's
        /// type against this one.
        /// </summary>
        private static PF5WebProperties_Base ConstructWebServicePropertiesTypeFromDevice(PF5MFG mfg)
        {
            return new PF5WebProperties();
        }

        private static PF5WebProperties_Base ConstructWebServicePropertiesTypeFromPropertyId(ushort propertyId)
        {
            // Collects the concrete types in the assembly of PF5WebProperties_Base that derive
            // from it or are that type itself.
            var allTypes = typeof(PF5WebProperties_Base).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(PF5WebProperties_Base).IsAssignableFrom(t)).ToList();
            foreach (var t in allTypes)
            {
                // Types without a public static PropertyId field are skipped.
                if (t.GetField("PropertyId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) != null)
                {
                    // The unboxing cast requires the field to be declared as ushort; any other
                    // field type throws InvalidCastException. The first type in GetTypes order
                    // with a matching id is created, which needs a public parameterless
                    // constructor.
                    if ((ushort)t.GetField("PropertyId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null) == propertyId)
                        return Activator.CreateInstance(t) as PF5WebProperties_Base;
                }
            }

            // When no type has the id, the result is null, which WriteProperties turns into Error.
            return null;
        }

        #endregion
    }
}
