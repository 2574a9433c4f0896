namespace wExtDriverPortable.Garberio.Internal;

/// <summary>
/// Defines command types for Garberio dongle communication.
/// </summary>
public enum GarberioDongleCommand
{
    /// <summary>
    /// Response command for ProbeForward operation.
    /// </summary>
    ProbeForwaredResponse = 0x0380,

    /// <summary>
    /// Request command for ProbeForward operation.
    /// </summary>
    ProbeForwaredRequest = 0x0400
}

/// <summary>
/// Defines data types for ProbeForward communication.
/// </summary>
public enum ProbeForwardDataType : byte
{
    /// <summary>
    /// Initialization data type.
    /// </summary>
    Init = 1,
    /// <summary>
    /// Data transmission type.
    /// </summary>
    Data = 2,
    /// <summary>
    /// Abort operation type.
    /// </summary>
    Abort = 3
}
