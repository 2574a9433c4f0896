/*
 * Immutable pair of a measure point type and its raw string reading, both required.
 */
using System;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.OpcUa
{
  public record OpcUaCurrentValue
  {
    public required MeasurePointType Type { get; init; }

    public required string Value { get; init; }
  }
}
