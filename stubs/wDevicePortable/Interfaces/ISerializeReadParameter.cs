// Stand-in for the maker's wDevicePortable interface: an object that builds the parameter bytes of a read request.
namespace wDevicePortable.Interfaces
{
    public interface ISerializeReadParameter
    {
        byte[] SerializeReadParameter();
    }
}
