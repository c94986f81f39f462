// Stand-in for the ZdoWatcher mod, which no registry serves: the table of watched ZDOs and the
// full-sync RPC that a peer sends to the server, which here prints what it would send.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZdoWatcher
{
    public class ZdoWatchController
    {
        public static ZdoWatchController Instance { get; } = new ZdoWatchController();

        public Dictionary<ZDOID, ZDO> m_watchers = new Dictionary<ZDOID, ZDO>();

        // Sends the peer the IDs of every watched ZDO.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestAllPersistentIdsRPCServerReceive(long sender)
        {
            Console.WriteLine($"[ZdoWatcher] sent peer {sender} all {m_watchers.Count} persistent IDs");
        }
    }
}
