// Stand-in for the portal adapter mod, which no registry serves: only the cleanup of overlapping
// fake portals that the /cleanportal command calls, which here says that it ran.
using System;

namespace PotalMapRaftAdapter
{
    public static class GeneralPatches
    {
        public static void CleanFakePortals(bool showMessage)
        {
            Console.WriteLine($"[PotalMapRaftAdapter] CleanFakePortals({showMessage}) ran");
        }
    }
}
