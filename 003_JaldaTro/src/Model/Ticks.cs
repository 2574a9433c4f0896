using System;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class for handle of timeout
  /// </summary>
  public static class Ticks
  {
    public static bool TimedOut(int startTicks, double timeoutMs)
    {
      // The int subtraction wraps, so elapsed time stays correct across TickCount rollover for
      // spans under about 24.8 days.
      return (Environment.TickCount - startTicks) > timeoutMs;
    }
  }
}
