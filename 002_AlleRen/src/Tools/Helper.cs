/*
 * Static platform and device helpers. They detect the OS and container environment, find the first
 * active Ethernet or Wi-Fi interface, and run shell commands through StartProcessSilent. Those
 * commands drive an LED trigger, feed the watchdog, count eth0 addresses and restart the service.
 * Most device actions do nothing unless IsLinux is true.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AlleRen.Tools
{
    public static class Helper
    {
#pragma warning disable CA2211

        public static bool IsLinux => Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX || (int)Environment.OSVersion.Platform == 128;

        public static bool IsDocker => Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

        public static bool RunningIntegrationTest => Environment.GetEnvironmentVariable("RunningIntegrationTest") == "1";

        /// <summary>
        /// True in a container or on a non-Linux host. It is false only on bare Linux.
        /// </summary>
        public static bool IsRunningAsSoftware => IsDocker || !IsLinux;

#pragma warning restore CA2211

        /// <summary>
        /// Returns the first interface of either type that is up. First throws
        /// InvalidOperationException when no interface qualifies.
        /// </summary>
        public static NetworkInterface GetPrimaryNetworkInterface()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).Where(ni => ni.OperationalStatus == OperationalStatus.Up).First();
        }

        public static PhysicalAddress GetMACAddress()
        {
            return GetPrimaryNetworkInterface().GetPhysicalAddress();
        }

        /// <summary>
        /// Allows only letters, digits, underscore, dot and hyphen, because the value is pasted
        /// unquoted into a sh -c command line.
        /// </summary>
        private static bool IsSafeShellToken(string value)
        {
            return value == null || Regex.IsMatch(value, "^[A-Za-z0-9_.\\-]*$");
        }

        /// <summary>
        /// A trigger that fails the token check is silently ignored.
        /// </summary>
        public static void SetLed(string trigger)
        {
            if (IsLinux)
            {
                if (!IsSafeShellToken(trigger))
                {
                    return;
                }

                StartProcessSilent("/bin/sh", $"-c \"echo {trigger} > /sys/class/leds/beaglebone\\:green\\:usr0/trigger\"", false);
            }
        }

        public static void FeedWatchdog(string trigger)
        {
            if (IsLinux)
            {
                if (!IsSafeShellToken(trigger))
                {
                    return;
                }

                StartProcessSilent("/bin/sh", $"-c \"echo {trigger} > {"/dev/watchdog"}\"", false);
            }
        }

        /// <summary>
        /// Returns the output of wc -l as text, for example "1\n" when one line matches, or null if
        /// the command has not exited within 5 seconds. Off Linux it always returns "99".
        /// </summary>
        public static string DeviceHasEthernetAddress()
        {
            if (IsLinux)
            {
                return StartProcessSilent("/bin/sh", "-c \"/sbin/ifconfig eth0 | grep 'inet addr:' | wc -l\"", false, 5000);
            }
            else
            {
                //development not eth0 should be found!
                return "99";
            }
        }

        public static void RestartConverterSoftware()
        {
            if (IsLinux)
            {
                StartProcessSilent("supervisorctl", "restart alleren", false, 10000);
            }
        }

        /// <summary>
        /// Output is returned only when waitForExit is above zero, the process exits within that
        /// many milliseconds, and useShell is false. In every other case the result is null. With
        /// waitForExit 0 the method returns at once and does not wait for the process.
        /// </summary>
        public static string StartProcessSilent(string cmd, string arguments, bool useShell = false, int waitForExit = 0, bool killOnTimeout = true)
        {
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = cmd,
                    Arguments = arguments,
                    UseShellExecute = useShell,
                    RedirectStandardOutput = !useShell,
                    CreateNoWindow = true
                };
                p.Start();
                if (waitForExit > 0)
                {
                    bool retIt = p.WaitForExit(waitForExit);

                    if (!retIt && killOnTimeout)
                    {
                        p.Kill();
                    }

                    if (retIt && !useShell)
                    {
                        // Standard output is redirected only when useShell is false, so it can be
                        // read only in that case.
                        return p.StandardOutput.ReadToEnd();
                    }
                }

                return null;
            }
        }

        public static string GetIPFromURL(string url)
        {
            Uri uri = new Uri(url);
            // Uses the first address returned by DNS for the URL's host. A malformed URL makes the
            // Uri constructor throw.
            return Dns.GetHostAddresses(uri.Host)[0].ToString();
        }

        public static ushort GetFirmwareVersionUShort()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Places Minor in the low byte and Major in the high byte on a little-endian machine.
            // For example, version 3.7 gives 3*256+7 = 775.
            return BitConverter.ToUInt16(new byte[] { (byte)version.Minor, (byte)version.Major }, 0);
        }

        public static bool ContainsInvalidCharacters(string value)
        {
            // Reports whether the value contains any of the control characters U+0001, U+0002 or
            // U+0003.
            return value.IndexOfAny(new char[] { '\x1', '\x2', '\x3' }) != -1;
        }
    }
}
