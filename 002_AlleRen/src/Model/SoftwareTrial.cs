namespace AlleRen.Model;

/// <summary>
/// Genrates a device serial number as a software trial period
/// which is enabled directly after the software starts.
/// </summary>
internal static class SoftwareTrial
{
    /// <summary>
    /// The duration of the software trial period.
    /// The software is allowed to run for this duration without a valid license.
    /// </summary>
    internal static readonly TimeSpan Duration = TimeSpan.FromHours(4);

    /// <summary> Serials for the Software-Trial range from 99000001 to 99000099 </summary>
    /// <remarks> 99000100 is excluded becuase it also depends on the random algorithm used<br/>
    /// between the minimum (inclusive) and the maximum value (exclusive)</remarks>
    internal const uint MinimumSerial = 99000001;

    /// <summary> Serials for the Software-Trial range from 99000001 to 99000099 </summary>
    /// <remarks> 99000100 is excluded becuase it also depends on the random algorithm used<br/>
    /// between the minimum (inclusive) and the maximum value (exclusive)</remarks>
    internal const uint MaximumSerial = 99000099;

    /// <summary>
    /// Checks if the software trial should be applied depending on the license key
    /// and if the software is running as a service instance or with the desktop gui
    /// </summary>
    /// <returns>
    /// True if the software is running with the desktop gui and
    /// the licensekey is null or empty
    /// </returns>
    internal static bool IsApplicable(bool isRunningAsSoftware, string licenseKey)
    {
        // A whitespace-only key counts as no licence.
        return isRunningAsSoftware && string.IsNullOrWhiteSpace(licenseKey);
    }

    /// <summary> Generates the new software trial device serial </summary>
    /// <returns> A random serial in the range of 99000001 - 99000099 </returns>
    internal static uint GenerateSerial()
    {
        // Random.Next excludes its upper bound, so the +1 makes 99000099 reachable, giving 99
        // possible serials. Both bounds fit in int, so the casts cannot overflow.
        return (uint)Random.Shared.Next((int)MinimumSerial, (int)(MaximumSerial + 1));
    }
}
