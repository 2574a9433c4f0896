namespace wExtDriverPortable.InputModule;

/// <summary>
/// Value type of a ModbusDataItem (its DataType). Every type above UInt16 spans two registers;
/// UTF8String takes its register count from the item's Length.
/// </summary>
public enum ModbusDataType : byte
{
    Bit = 1,
    Byte = 2,
    Int16 = 3,
    UInt16 = 4,
    Int32 = 5,
    UInt32 = 6,
    Float = 7,
    UTF8String = 8,
}

/// <summary>
/// Swap applied to the registers read (a ModbusDataItem's ByteOrder); 0 = none.
/// MS swaps the bytes of each register, LS reverses the register order, MSandLS does both.
/// </summary>
public enum ModbusOrder : byte
{
    MS = 1,
    LS = 2,
    MSandLS = 3,
}
