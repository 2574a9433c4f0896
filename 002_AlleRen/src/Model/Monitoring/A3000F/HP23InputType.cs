/*
 * Byte-sized choice of how an HP23 input is read: digital (zero) or analog.
 */
namespace AlleRen.Model.Monitoring.A3000F;

public enum HP23InputType : byte
{
    Digital = 0, //Default
    Analog = 1
}
