// Stand-in for the RouteRandom plug-in: the check it runs on each route noun before it picks a
// random moon.
using System.Runtime.CompilerServices;

namespace RouteRandom.Helpers
{
    public static class TerminalHelper
    {
        // The game marks a route prompt with buyRerouteToMoon -2.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ResultIsRealMoon(this CompatibleNoun noun)
        {
            return noun.result != null && noun.result.buyRerouteToMoon == -2;
        }
    }
}
