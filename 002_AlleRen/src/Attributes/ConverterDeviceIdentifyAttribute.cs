/*
 * Marks a class with a firmware and property id pair; several may be applied, and subclasses
 * inherit them.
 */
using wDevicePortable.Driver.Enums;

namespace AlleRen.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class ConverterDeviceIdentifyAttribute(FirmwareID firmId, ushort propId) : Attribute
{
    public FirmwareID FirmwareId { get; } = firmId;
    public ushort PropertyId { get; } = propId;
}
