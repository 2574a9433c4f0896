/*
 * Contract for OPC UA monitoring: loading a configuration file and an event configuration file,
 * listing their entries for a given host, reading the current value for a serial number, finding a
 * serial number's host, and clearing clients. The entry types are nested in
 * OpcUaMonitoringConfiguration.
 */
using System.Collections.Generic;

using static AlleRen.Model.Monitoring.OpcUa.OpcUaMonitoringConfiguration;

namespace AlleRen.Model.Monitoring.OpcUa
{
    public interface IOpcUaMonitoring
    {
        void LoadConfigurationFile(string configFilePath);
        void LoadEventConfigurationFile(string configFilePath);

        ICollection<OpcUaMonitoringConfigurationEntry> GetConfigurationsForHost(string host);
        ICollection<OpcUaEventConfigurationEntry> GetEventConfigurationsForHost(string host);

        void ClearClients();
        OpcUaCurrentValue GetCurrentValue(int serial);
        string GetHostForSerial(int serialNr);
    }
}
