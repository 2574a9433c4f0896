/*
 * Process-wide singleton that moves the system clock to a server-supplied time. SyncServerTime
 * compares the given time with DateTime.UtcNow. It acts only when they differ by two seconds or
 * more and the host is Linux, running date with the new time and logging it.
 */
using System;

namespace AlleRen.Tools
{
    public sealed class Time
    {
        private static readonly object _syncRoot = new object();
        private static volatile Time _instance;

        public static Time Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new Time();
                        }
                    }
                }

                return _instance;
            }
        }

        public void SyncServerTime(DateTime serverTime)
        {
            DateTime localtime = DateTime.UtcNow;

            if (Math.Abs((serverTime - localtime).TotalSeconds) >= 2)
            {
                if (Helper.IsLinux)
                {
                    // Builds the date argument as MMDDhhmmYYYY.ss: two-digit month, day, hour and
                    // minute, then the year, a dot and two-digit seconds.
                    string timestamp = serverTime.Month.ToString("D2") + serverTime.Day.ToString("D2") + serverTime.Hour.ToString("D2") + serverTime.Minute.ToString("D2") + serverTime.Year.ToString() + "." + serverTime.Second.ToString("D2");

                    Helper.StartProcessSilent("date", timestamp, false);

                    CLog.Instance.Write($"Set new RMS-Converter date to {serverTime}", "Time");
                }
            }
        }
    }
}
