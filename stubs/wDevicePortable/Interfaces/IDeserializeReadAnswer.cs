// Stand-in for the maker's wDevicePortable interface: an object filled from the bytes of a read answer.
namespace wDevicePortable.Interfaces
{
    public interface IDeserializeReadAnswer
    {
        void DeserializeReadAnswer(byte[] data);
    }
}
