// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. One member per quantity. Names are read by Enum.TryParse from the OPC UA configuration files,
// values travel as one byte to the web service, and MainController offers every value below 100 to the user;
// the markers None/Undefined/NotPresent therefore sit at 100 and above.
namespace wDevicePortable.Driver.Enums
{
    public enum MeasurePointType : ushort
    {
        Unknown = 0,
        Humidity = 1,
        Temperature = 2,
        WaterActivity = 3,
        SurfaceTemperature = 4,
        Pressure = 5,
        DifferentialPressure = 6,
        RelaisState = 7,
        CO2 = 8,
        Flow = 9,
        ParticleCounter = 10,
        ParticlesGe05μm = 11,
        Thermometer = 12,
        DigitalInput = 13,

        None = 100,
        Undefined = 101,
        NotPresent = 102,
    }
}
