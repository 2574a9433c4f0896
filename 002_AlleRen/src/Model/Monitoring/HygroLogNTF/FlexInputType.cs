/*
 * Byte-sized flex input kind: HygroClip (zero, default), analog or pressure.
 */
namespace AlleRen.Model.Monitoring.HygroLogNTF;

public enum FlexInputType : byte
{
    HygroClip = 0, //Default
    Analog = 1,
    Pressure = 2
}
