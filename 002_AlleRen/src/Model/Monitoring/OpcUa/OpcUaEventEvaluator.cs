/*
 * Static helpers for OPC UA event fields. They normalise "namespace:name" field names, map state
 * text to true, false or unknown, and combine the active and acknowledged states into an alarm
 * result.
 */
using System;

namespace AlleRen.Model.Monitoring.OpcUa
{
  public static class OpcUaEventEvaluator
  {
    #region Methods

    public static string NormalizeFieldName(string fieldName)
    {
      string normalizedFieldName = fieldName.Trim();

      int separatorIndex = normalizedFieldName.IndexOf(':');
      // Example: " 2 : ActiveState " becomes "2:ActiveState". A prefix that is not a ushort, or a
      // leading colon, leaves only the trimmed name.
      if (separatorIndex > 0 && ushort.TryParse(normalizedFieldName.Substring(0, separatorIndex), out ushort namespaceIndex))
        return $"{namespaceIndex}:{normalizedFieldName.Substring(separatorIndex + 1).Trim()}";

      return normalizedFieldName;
    }

    public static bool? ParseStateValue(string value)
    {
      if (string.IsNullOrWhiteSpace(value))
        return null;

      // Any text other than true/false and the four words below yields null.
      if (bool.TryParse(value, out bool boolValue))
        return boolValue;

      string normalizedValue = value.Trim();
      if (normalizedValue.Equals("Active", StringComparison.OrdinalIgnoreCase) || normalizedValue.Equals("Acked", StringComparison.OrdinalIgnoreCase))
        return true;

      if (normalizedValue.Equals("Inactive", StringComparison.OrdinalIgnoreCase) || normalizedValue.Equals("Unacknowledged", StringComparison.OrdinalIgnoreCase))
        return false;

      return null;
    }

    public static bool? Evaluate(bool? activeState, bool? ackedState, bool ignoreAcked)
    {
      if (activeState == null)
        return null;

      // ignoreAcked false: the result is simply the active state. ignoreAcked true: an active,
      // acknowledged alarm gives false, while an unknown ack counts as not acknowledged.
      return activeState.Value && (!ignoreAcked || ackedState != true);
    }

    #endregion
  }
}
