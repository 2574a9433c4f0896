using Microsoft.AspNetCore.DataProtection;

using WelriNor;

using System.IO;
using System.Text;

using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.OpcUa;

/// <summary>
/// Utility class that handles the system's OPC UA monitoring configuration by
/// parsing OPC UA monitoring entries and event configurations.
/// </summary>
public static class OpcUaMonitoringConfiguration
{
    #region Public methods

    /// <summary>
    /// Parses the OPC UA probe monitoring configuration file into a given
    /// collection of OPC UA monitoring configuration entities.
    /// </summary>
    /// <param name="configurationFilePath">Path to the OPC UA probe monitoring configuration file</param>
    public static ICollection<OpcUaMonitoringConfigurationEntry> ParseConfiguration(string configurationFilePath)
    {
        // Blank lines are dropped by the split, and lines starting with '#' after trimming are
        // comments. Lines with fewer than four ';'-separated fields are skipped without any error.
        // Fields after the fourth are ignored.
        List<OpcUaMonitoringConfigurationEntry> readEntries = [];
        Dictionary<string, IOpcUaClientSecureCredentials?> credentialCache = [];

        foreach (string configurationLine in File.ReadAllText(configurationFilePath, Encoding.UTF8)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!configurationLine.Trim().StartsWith('#'))
            {
                string[] fields = configurationLine.Split(';');

                if (fields.Length >= 4)
                {
                    // Unescape delimiter char
                    for (int i = 0; i < fields.Length; i++)
                        fields[i] = fields[i].Replace('¦', ';');

                    string opcUaHost = fields[0].Trim();
                    // Credentials are resolved before type and serial are checked, so a plaintext
                    // credentials file is encrypted even if this line is rejected. Here the
                    // credentials file is looked up next to the configuration file itself.
                    IOpcUaClientSecureCredentials? credentials = GetCredentials(credentialCache, configurationFilePath, opcUaHost);

                    string opcUaNodeId = fields[1].Trim();
                    // Case-sensitive, and the field is not trimmed first. Anything unparseable
                    // becomes NotPresent, which rejects the line.
                    MeasurePointType type = Enum.TryParse(fields[2], out MeasurePointType readType) ? readType : MeasurePointType.NotPresent;
                    int serial = int.TryParse(fields[3], System.Globalization.CultureInfo.InvariantCulture, out int readSerial) ? readSerial : 0;

                    // Only lines with a known type and a serial of 1 or more produce an entry. A
                    // serial of 0, a negative serial or an unparseable one drops the line
                    // silently.
                    if (type != MeasurePointType.NotPresent && serial > 0)
                    {
                        readEntries.Add(new OpcUaMonitoringConfigurationEntry()
                        {
                            OpcUaHost = opcUaHost,
                            OpcCredentials = credentials,
                            OpcUaNodeId = opcUaNodeId,
                            Type = type,
                            Serial = serial
                        });
                    }
                }
            }
        }

        return readEntries;
    }

    /// <summary>
    /// Parses the OPC UA event configuration file into a given collection of
    /// OPC UA event configuration entries.
    /// </summary>
    /// <param name="configurationFilePath">Path to the OPC UA event configuration file</param>
    /// <param name="credentialsBaseFilePath">Base path used to resolve the matching credentials file per OPC UA host</param>
    public static ICollection<OpcUaEventConfigurationEntry> ParseEventConfiguration(string configurationFilePath, string credentialsBaseFilePath)
    {
        // Same line format as ParseConfiguration but with at least six fields. Credentials are
        // resolved against a separate base path, not against this file.
        List<OpcUaEventConfigurationEntry> readEntries = [];
        Dictionary<string, IOpcUaClientSecureCredentials?> credentialCache = [];

        foreach (string configurationLine in File.ReadAllText(configurationFilePath, Encoding.UTF8)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!configurationLine.Trim().StartsWith('#'))
            {
                string[] fields = configurationLine.Split(';');

                if (fields.Length >= 6)
                {
                    // Unescape delimiter char
                    for (int i = 0; i < fields.Length; i++)
                        fields[i] = fields[i].Replace('¦', ';');

                    string opcUaHost = fields[0].Trim();
                    IOpcUaClientSecureCredentials? credentials = GetCredentials(credentialCache, credentialsBaseFilePath, opcUaHost);

                    string matchField = OpcUaEventEvaluator.NormalizeFieldName(fields[1]);
                    string matchValue = fields[2].Trim();
                    MeasurePointType type = Enum.TryParse(fields[3], out MeasurePointType readType) ? readType : MeasurePointType.NotPresent;
                    int serial = int.TryParse(fields[4], System.Globalization.CultureInfo.InvariantCulture, out int readSerial) ? readSerial : 0;
                    string ignoreAckedField = fields[5].Trim();
                    // Only "1" or "true" in any case enables it. An empty field or any other text
                    // means acknowledged events are still reported.
                    bool ignoreAcked = ignoreAckedField == "1" || ignoreAckedField.Equals("true", StringComparison.OrdinalIgnoreCase);

                    // The value is trimmed, so a whitespace-only match value also rejects the
                    // line.
                    if (type != MeasurePointType.NotPresent && serial > 0 && !string.IsNullOrEmpty(matchField) && !string.IsNullOrEmpty(matchValue))
                    {
                        readEntries.Add(new OpcUaEventConfigurationEntry()
                        {
                            OpcUaHost = opcUaHost,
                            OpcCredentials = credentials,
                            MatchField = matchField,
                            MatchValue = matchValue,
                            Type = type,
                            Serial = serial,
                            IgnoreAcked = ignoreAcked
                        });
                    }
                }
            }
        }

        return readEntries;
    }
    #endregion

    #region Private routines

    /// <summary>
    /// Holds only the protected bytes. The plaintext exists only for the duration of
    /// UsingCredentials.
    /// </summary>
    private class OpcUaClientSecureCredentials : IOpcUaClientSecureCredentials
    {
        private readonly byte[] _protectedData;

        public OpcUaClientSecureCredentials(string key, byte[] protectedData)
        {
            Key = key;
            _protectedData = protectedData;
        }

        public string Key { get; init; }

        public void UsingCredentials(Action<(string username, byte[] password)> action)
        {
            // Decrypted again on every call, so the decrypted bytes never outlive the callback.
            byte[] buffer = _dataProtector.Unprotect(_protectedData);
            int payloadEnd = buffer.Length;

            // Strips a trailing line break left by editing the file. Only the end of the password
            // is trimmed.
            while (payloadEnd > 0 && (buffer[payloadEnd - 1] == '\r' || buffer[payloadEnd - 1] == '\n'))
                payloadEnd--;

            // The first ':' splits user and password, so the password may itself contain ':'.
            int separatorIndex = Array.IndexOf(buffer, (byte)':');
            string userName = Encoding.UTF8.GetString(buffer[0..separatorIndex]);
            // An array range produces a copy, so the password and the full buffer must both be
            // cleared.
            byte[] password = buffer[(separatorIndex + 1)..payloadEnd];

            try
            {
                action((userName, password));
            }
            finally
            {
                // Runs even if the action throws. The action must not keep the password array,
                // because its bytes are zero after it returns.
                for (int i = 0; i < buffer.Length; i++)
                    buffer[i] = 0;

                for (int i = 0; i < password.Length; i++)
                    password[i] = 0;

                buffer = null;
                userName = null;
                password = null;
                GC.Collect();
            }
        }
    }

    /// <summary>
    /// Existing protected files only unprotect with the same application name and purpose string.
    /// Changing either makes them fail the check in GetCredentials.
    /// </summary>
    private static readonly IDataProtector _dataProtector = DataProtectionProvider
        .Create("AlleRen").CreateProtector("OpcUaCredentials");

    /// <summary>
    /// Resolves (and caches) the credentials read from the credentials file
    /// matching the given host name.
    ///
    /// The credentials file is expected at <c>{configurationFilePath}.{host}</c>
    /// where invalid file name characters of the host part are replaced by underscores.
    /// If the file is missing, no credentials are used. If the file content is
    /// not protected yet, it is protected in-place.
    /// </summary>
    /// <param name="credentialCache">Dictionary used to cache the resolved credentials per OPC UA host</param>
    /// <param name="configurationFilePath">Path to the base filename of the OPC UA configuration file</param>
    /// <param name="host">OPC UA host name the credentials shall be resolved for</param>
    private static IOpcUaClientSecureCredentials? GetCredentials(Dictionary<string, IOpcUaClientSecureCredentials?> credentialCache,
        string configurationFilePath, string host)
    {
        // Return from cache, if known
        if (credentialCache.TryGetValue(host, out IOpcUaClientSecureCredentials? cachedCredentials))
            return cachedCredentials;

        IOpcUaClientSecureCredentials? readCredentials = null;
        // Invalid file name characters become '_'. For example, on Windows "opcua.cfg" with host
        // "plc:4840" gives "opcua.cfg.plc_4840". On Linux only '/' and '\0' are invalid.
        string credentialsFilePath = configurationFilePath + "." + string.Join('_', host.Split(Path.GetInvalidFileNameChars()));

        // Read credentials file if found
        if (File.Exists(credentialsFilePath))
        {
            byte[] readText = File.ReadAllBytes(credentialsFilePath);

            // Check, if the credentials are encrypted
            try
            {
                // A trial unprotect tells protected content from plaintext. The result is
                // discarded and only the protected bytes are kept.
                _ = _dataProtector.Unprotect(readText);
                readCredentials = new OpcUaClientSecureCredentials(host, readText);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Seems, that the credentials file is not encrypted. Auto-encrypt when detecting a username and password pair.
                if (Array.IndexOf(readText, (byte)':') > 0)
                {
                    readText = _dataProtector.Protect(readText);
                    // Overwrites the plaintext file, so later reads take the try branch above.
                    File.WriteAllBytes(credentialsFilePath, readText);
                    readCredentials = new OpcUaClientSecureCredentials(host, readText);
                }
            }
        }

        // A null result is cached as well, so each host is resolved once per parse call. The cache
        // key is the trimmed host text, not the file name.
        credentialCache[host] = readCredentials;
        return credentialCache[host];
    }
    #endregion

    #region Configuration classes

    /// <summary>
    /// Represents a single OPC UA monitoring configuration entry
    /// </summary>
    public record OpcUaMonitoringConfigurationEntry
    {
        /// <summary>
        /// OPC UA host name or IP address
        /// </summary>
        public required string OpcUaHost { get; init; }

        /// <summary>
        /// Secure credentials used when accessing the OPC UA host
        /// </summary>
        public IOpcUaClientSecureCredentials? OpcCredentials { get; init; }

        /// <summary>
        /// OPC UA node to access
        /// </summary>
        public required string OpcUaNodeId { get; init; }

        /// <summary>
        /// Measure point type used by the OPC UA probe
        /// </summary>
        public MeasurePointType Type { get; init; }

        /// <summary>
        /// OPC UA probe serial number
        /// </summary>
        public int Serial { get; init; }
    }

    /// <summary>
    /// Represents a single OPC UA event configuration entry, matching a record
    /// containing a specific field/value combination.
    /// </summary>
    public record OpcUaEventConfigurationEntry
    {
        /// <summary>
        /// OPC UA host name or IP address
        /// </summary>
        public required string OpcUaHost { get; init; }

        /// <summary>
        /// Secure credentials used when accessing the OPC UA host
        /// </summary>
        public IOpcUaClientSecureCredentials? OpcCredentials { get; init; }

        /// <summary>
        /// Normalized event record field name to match
        /// </summary>
        public required string MatchField { get; init; }

        /// <summary>
        /// Event record field value the entry shall match
        /// </summary>
        public required string MatchValue { get; init; }

        /// <summary>
        /// Measure point type used by the OPC UA probe
        /// </summary>
        public MeasurePointType Type { get; init; }

        /// <summary>
        /// OPC UA probe serial number
        /// </summary>
        public int Serial { get; init; }

        /// <summary>
        /// Indicates, if already acknowledged events shall be ignored
        /// </summary>
        public bool IgnoreAcked { get; init; }
    }
    #endregion
}
