using System;
using System.Collections.Generic;
using System.Threading;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.Interfaces;
using wDevicePortable.PortInfoClasses;
using AlleRen.Model.Monitoring.Probes;

namespace AlleRen.Model.Monitoring
{
    using PCR = Monitoring.A3000F.PropertyCommandResult;
    using ACR = Monitoring.A3000F.AdjustCommandResult;

    public abstract class BaseDevice
    {
        public int SQLID { get; }
        public TimeSpan Interval { get; protected set; }
        public List<int> UsedProbes { get; protected set; }
        public DateTime LastUpdateStartTime { get; set; } // Nicht erreichbare Geräte blockieren sonst den Update-Thread förmlich, deshalb hier die Zeit halten, zu der ein Intervall-Update angestoßen wurde => Noch nicht fertig geupdated => Kein Update starten
        public ManualResetEventSlim Updated { get; protected set; } // die Write-Methoden in RoManager müssen signalisieren können, ob schon ein Dt.Objekt in die SQLite übergeben wurde
        public string Description { get; protected set; }
        public string Serial { get; protected set; }
        public short? Signal { get; protected set; }
        public byte? Battery { get; protected set; }
        public bool Available { get; set; }

        public List<MeasureProbe> Probes { get; }

        public class UpdateDoneEventArgs : EventArgs
        {
            public DateTime TimeStamp { get; set; }
            public bool Result { get; set; }
            // Wenn false: StatusMsg, was schief ging
            // Wenn true: StatusMsg = empty, mehr gibt's dazu nix zu sagen
            public string StatusMsg { get; set; }
        }

        public event EventHandler<UpdateDoneEventArgs>? UpdateDone;

        // c'Tor nimmt nur die gemeinsamen Properties an und initialisiert alle mit Defaults
        public BaseDevice(int sqlid, int intervall, List<int> usedProbes)
        {
            SQLID = sqlid;
            // The interval is given in seconds, e.g. 60 becomes one minute.
            Interval = TimeSpan.FromSeconds(intervall);
            // The caller's list is stored, not copied, so later changes on either side are shared.
            UsedProbes = usedProbes;

            // MinValue marks that no interval update has been started yet.
            LastUpdateStartTime = DateTime.MinValue;
            Description = "?";
            Serial = "?";
            Probes = new List<MeasureProbe>();
            // Starts signaled, so a wait before the first write returns at once.
            Updated = new ManualResetEventSlim(true);
        }

        public abstract void Update(); // update immer vollständig (alle benutzten Messstellen), dann einfach alles wegschreiben und die UsedProbes-Property ggf. zur Laufzeit anpassen
        public abstract void Check(); // Check ohne Update, für schnelle Geschichten (kommt dann im UI/WEB irgendwie zum einsatz, wenn's ein Schnellcheck sein soll zum Test, Schnellupdate oder was auch immer)

        public abstract PCR ReadProperties();
        public abstract PCR WriteProperties(byte[] data);
        public abstract ACR ReadAdjustInfo(byte probeIndex, MeasurePointType type);
        public abstract ACR Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos);
        public abstract ACR DeleteAcquired(byte probeIndex, MeasurePointType type, byte ptIdx, bool returnAdjustInfos);
        public abstract ACR Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate);
        public abstract ACR AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate);
        public abstract ACR DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate);
        public abstract bool SwitchRelais(int probeIndex, int value);
        public abstract List<Database.Value> GetLogData(DateTime from, DateTime to);

        public virtual uint GetNumericSerial()
        {
            return GetNumericSerial(Serial);
        }

        // OnUpdateDone: UpdateDone feuern
        protected void OnUpdateDone(UpdateDoneEventArgs e)
        {
            // With no subscribers, raising the event does nothing.
            UpdateDone?.Invoke(this, e);
        }

        // Versucht, den anzulegenden Treiber aus dem Nmae Source-String anhand der enthaltenen Schlüsselwörter rauszusieben
        protected static Type ParseDriverName(string portType)
        {
            var ptNeedle = portType.ToLower();
            // Checks run in order, so a description containing both "tcp" and "usb" gets the TCP
            // driver. Matching ignores case.
            if (ptNeedle.Contains("tcp"))
            {
                return typeof(wDeviceWin.PortDrivers.TCP_AutoClose);
            }
            else if (ptNeedle.Contains("ftdi") || ptNeedle.Contains("usb"))
            {
                return typeof(wDeviceWin.PortDrivers.USB_FTDI_AutoClose);
            }
            else if (ptNeedle.Contains("serial") || ptNeedle.Contains("232"))
            {
                return typeof(wDeviceWin.PortDrivers.RS232_AutoClose);
            }
            else
            {
                // Descriptions with no known keyword also fall back to RS232.
                return typeof(wDeviceWin.PortDrivers.RS232_AutoClose); // default ist RS232
            }
        }

        protected static bool AllNotNull(params object[] objs)
        {
            // An empty argument list returns true.
            return Array.TrueForAll(objs, o => o != null);
        }

        protected static uint GetNumericSerial(string serialStr)
        {
            if (serialStr == null)
            {
                serialStr = string.Empty;
            }
            // Only the digits are kept, so "SN-0042" gives 42. A serial with no digits, or one
            // whose digits exceed uint.MaxValue, gives 0.
            serialStr = new(Array.FindAll(serialStr.ToCharArray(), c => char.IsDigit(c)));
            if (uint.TryParse(serialStr, out uint oSerial))
            {
                return oSerial;
            }
            return 0;
        }

        protected static bool IsNumericSerialDifferent(string left, string right)
        {
            // Both sides are reduced to digits, so "A42" and "B42" match. Two serials without
            // digits both become 0 and also match.
            uint lval = GetNumericSerial(left), rval = GetNumericSerial(right);
            return lval != rval;
        }

        protected static bool HasExpectedSerialChanged(string expected, string received)
        {
            // An empty expected serial means nothing is expected, so it never counts as a change.
            // Only digits are compared, so letter-only differences are ignored.
            return expected != string.Empty && IsNumericSerialDifferent(received, expected);
        }
    }
}
