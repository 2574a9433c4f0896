// Stand-in for the maker's wDevicePortable interface: an object that builds the bytes of a write request.
namespace wDevicePortable.Interfaces
{
    public interface ISerializeWriteParameter
    {
        byte[] SerializeWriteParameter();
    }
}
