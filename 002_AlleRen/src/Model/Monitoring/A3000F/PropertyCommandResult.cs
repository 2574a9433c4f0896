/*
 * Holds the outcome of a property command as a status flag and a byte payload. Success wraps the
 * given bytes, while Error gives false with an empty array.
 */
namespace AlleRen.Model.Monitoring.A3000F
{
    public class PropertyCommandResult : wDevicePortable.Interfaces.ISerializeReadParameter
    {
        public bool Status { get; set; }
        public byte[] Data { get; set; }


        public static PropertyCommandResult Success(byte[] data)
        {
            return new PropertyCommandResult() { Status = true, Data = data };
        }

        public static PropertyCommandResult Error()
        {
            return new PropertyCommandResult() { Status = false, Data = Array.Empty<byte>() };
        }

        public byte[] SerializeReadParameter()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The serialized form is only a new array copied from Data. Status is not
                // included.
                ms.Write(Data, 0, Data.Length);
                    
                return ms.ToArray();
            }
        }
    }
}
