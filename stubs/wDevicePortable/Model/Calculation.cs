// Stand-in for the maker's math helpers: linear interpolation.
namespace wDevicePortable.Model
{
    public static class Calculation
    {
        /// <summary>Value at x on the straight line through (x0, y0) and (x1, y1).</summary>
        public static float Lerp(float x0, float y0, float x1, float y1, float x)
        {
            return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
        }
    }
}
