// Stand-in for the maker's timeout helper (same API as the project's own JaldaTro.Model.Ticks).
namespace wDevicePortable.PortDriver
{
    public static class Ticks
    {
        /// <summary>True once more than timeoutMs have passed since startTicks (Environment.TickCount).</summary>
        public static bool TimedOut(int startTicks, double timeoutMs)
        {
            return (Environment.TickCount - startTicks) > timeoutMs;
        }
    }
}
