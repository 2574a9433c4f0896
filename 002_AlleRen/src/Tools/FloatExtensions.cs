namespace AlleRen
{
    public static class FloatExtensions
    {
        /// <summary>
        /// "Not defined": a value the device or server did not deliver is NaN.
        /// </summary>
        public static bool nDef(this float value) => float.IsNaN(value);
    }
}
