namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Single measured value of a radio device update
    /// </summary>
    public class ValueUpdateRFData
    {
        public ValueUpdateRFData()
        {
        }

        /// <summary>
        /// Each value takes 6 bytes in the gateway upload: type, flags and a 4-byte float.
        /// </summary>
        public byte ValueType { get; set; }

        public byte ValueFlags { get; set; }

        public float Value { get; set; }
    }
}
