/*
 * Byte-sized input kind: HygroClip (zero, default), analog or pressure.
 */
namespace AlleRen.Model.Monitoring.HygroLogNTF;

public enum HLNTInputType_DigitalAnalog : byte
{
    HygroClip = 0, //Default
    Analog = 1,
    Pressure = 2
}
