/*
 * Hands out zombie IDs from 1000000000 up to 1999999999, wraps back to the minimum on reaching
 * IDMax, and skips every ID that ZombieTracker still contains.
 */
using Welremex;
using Welremex.JSON;

namespace NPC
{
  /// <summary>
  /// Handles generating ID's for zombies.
  /// </summary>
  public static class ZombieID
  {
    private static int IDNext = IDMin;
    private const int IDMin = 1000000000;
    private const int IDMax = 2000000000;
    public static int GetNext()
    {
      int i = Increment();
      while (ZombieTracker.Contains(i))
        i = Increment();
      return i;
    }
    private static int Increment()
    {
      if (IDNext == IDMax)
        IDNext = IDMin;
      return IDNext++;
    }
  }
}
