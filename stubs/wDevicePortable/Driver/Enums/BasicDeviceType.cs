// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Kind of converter reported to the web service as one byte.
namespace wDevicePortable.Driver.Enums
{
    public enum BasicDeviceType : byte
    {
        Converter = 0,
        ConverterWithRF = 1,
    }
}
