namespace WelriNor;

/// <summary>
/// Standard OPC UA condition event field names, exposed as constants so callers can avoid
/// typos when requesting fields via <see cref="IOpcUaClient.SubscribeEvents"/>.
/// </summary>
public static class OpcUaEventFields
{
    /// <summary>Active state of the condition.</summary>
    public const string ActiveState = "ActiveState";

    /// <summary>Active state identifier value, used for quick checks.</summary>
    public const string ActiveStateId = "ActiveState.Id";

    /// <summary>Acknowledged state of the condition.</summary>
    public const string AckedState = "AckedState";

    /// <summary>Acknowledged state identifier value, used for quick checks.</summary>
    public const string AckedStateId = "AckedState.Id";
}
