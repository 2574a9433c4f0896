using System;
using wDevicePortable.Driver;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.CRP;

namespace AlleRen.Model.Monitoring.A3000F
{
  /// <summary>
  /// Eigenschaften der CRP für Kommunikation mit weSenseServer
  /// </summary>
  public abstract class CRPWebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
  {
    /// <summary>
    /// WeSense intern verwendete FirmwareId
    /// </summary>
    public const FirmwareID FirmwareId = FirmwareID.CRP;


    /// <summary>
    /// Deserializiert die Daten (Struct) von WeSense-Server in die Geräteeigenschaften
    /// </summary>
    /// <param name="data">Daten in Struct-Formatierung (serialized)</param>
    public abstract void DeserializeReadAnswer(byte[] data);

    /// <summary>
    /// Serialisiert die Geräteeigenschaften in die Datenstruktur für zu sendende Daten an WeSense-Server
    /// </summary>
    /// <returns>seralisierten Geräteeigenschaften (struct)</returns>
    public abstract byte[] SerializeWriteParameter();

    /// <summary>
    /// Amplificn-Gerätedaten => WebService-Objekt
    /// </summary>
    /// <param name="prop">Driver-Eigenschaften</param>
    /// <param name="mfg">Driver-Eigenschaften</param>
    /// <param name="meas">Driver-Eigenschaften</param>
    public abstract void TakeDeviceProperties(CRPProperties prop, CRPMFG mfg, DeviceMeasurement meas);

    /// <summary>
    /// WebService-Objekt => Amplification-Gerätedaten
    /// </summary>
    /// <param name="prop">Driver-Eigenschaften</param>
    public abstract void PutDeviceProperties(CRPProperties prop);

    /// <summary>
    /// Firmwareversion (liegt in MFG)
    /// </summary>
    public string FirmwareVersion { get; set; }

    /// <summary>
    /// Kalibrierung RpcId 
    /// </summary>
    public byte RPCId { get; set; }

    /// <summary>
    /// Kalibrierung Letztes Datum
    /// </summary>
    public DateTime RPCDate { get; set; }

  }
}
