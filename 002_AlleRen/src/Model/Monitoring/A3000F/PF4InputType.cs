/*
 * Byte-sized choice of how a PF4 input is read: digital (zero) or analog.
 */
namespace AlleRen.Model.Monitoring.A3000F;

public enum PF4InputType : byte
{
    Digital = 0, //Default
    Analog = 1
}
