namespace wExtDriverPortable.InputModule;
/// <summary>
/// This class is a Measurpoint with B25/B26 Modbus Data Items
/// </summary>
public class ModbusMeasurepoint
{
    // According to DataPointTyp (0:Eingang (Unlit), 1:Zielwert (Orange), 2:Istwert (Lit))
    public int MeasurepointTyp { get; set; }
    // Modbus Offset: Address, ModbusCommand, DataType, ByteOrder, Length, Data 
    public ModbusDataItem Modbus {get; set;}

    //Math Calculation: IN: EnableRange=YES: (Value-InputRangeLow)/(InputRangeHigh-InputRangeLow)*(OutputRangeHigh-OutputRangeLow)+OutputRangeLow, (UnLimit=NO: limit to Input0..1)
    public bool EnableRange {get; set;}
    /// <summary>
    /// Per the formula above, an input range of 4..20 mapped to 0..100 turns 12 into
    /// (12-4)/(20-4)*100 = 50. Equal input bounds would divide by zero.
    /// </summary>
    public float? InputRangeLow {get; set;}
    public float? InputRangeHigh {get; set;}
    public float? OutputRangeLow {get; set;}
    public float? OutputRangeHigh {get; set;}
    public bool LimitOutputRange {get; set;}

    public ModbusMeasurepoint()
    {
    }
}

/// <summary>
/// This class is a original Modbus Data Item
/// Byte order: {number of bytes} - {1..n}
/// Byte order values    division: 2* - [0* = LS(H) MS(L), 1* = MS(H) LS(L)]
/// Byte order values 2-byte types:   10 = LSB(H) MSB(H), 11 = MSB(H) LSB(H),  20 = LSB(L) MSB(L), 21 = MSB(L) LSB(L)
/// Byte order values 4-byte types: 4000 = LSB(H) MSB(H) LSB(L) MSB(L), 4100 = MSB(H) LSB(H) MSB(L) LSB(L), 4200 = LSB(L) MSB(L) LSB(H) MSB(H), 4300 = MSB(L) LSB(L) MSB(H) LSB(H)
/// </summary>
public class ModbusDataItem
{
    public int ModbusCommand {get; set;}
    public UInt16 Address {get; set;} 
    public int DataType {get; set;} 
    public UInt16 Length {get; set;}
    /// <summary>
    /// Holds one of the codes listed in the class summary, such as 4100 for a 4-byte value.
    /// </summary>
    public int ByteOrder {get; set;}
    public string Data {get; set;}
    
    public ModbusDataItem()
    {
    }
}
