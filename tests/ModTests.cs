/*
 * Covers the plugin's patches on other mods: throttling of the raft watcher's full-id sync,
 * deep-clean pruning of raft watchers and Seasonality caches, and the /cleanportal command handed
 * to the portal adapter. Each test sets the mods' static state directly, runs the RPC or chat
 * command, and checks Output. The clean report lines carry the number removed per cache, which the
 * tests compare with the dead entries they planted.
 */
using Seasonality;
using UnityEngine;
using ValheimOptimization;
using Xunit;
using ZdoWatcher;

namespace Tests
{
    public class ModTests : WorldTest
    {
        [Fact]
        public void RaftFullSync_SamePeerInsideTheCooldownIsDropped_UnlessThrottlingIsOff()
        {
            // Repeat requests from peer 1001 inside the cooldown are dropped, while another peer
            // is served at once; after 21 seconds, 1001 is served again.
            ZdoWatchController watcher = ZdoWatchController.Instance;
            watcher.RequestAllPersistentIdsRPCServerReceive(1001);
            watcher.RequestAllPersistentIdsRPCServerReceive(1001);
            watcher.RequestAllPersistentIdsRPCServerReceive(1002);
            Assert.Equal(1, Count("sent peer 1001 "));
            Assert.Equal(1, Count("sent peer 1002 "));
            Engine.RunFrame(21f);
            watcher.RequestAllPersistentIdsRPCServerReceive(1001);
            Assert.Equal(2, Count("sent peer 1001 "));

            // With throttling off, every request is sent, even two from one peer in the same
            // frame.
            OptimizationPlugin.EnableRaftSyncThrottling.Value = false;
            watcher.RequestAllPersistentIdsRPCServerReceive(1003);
            watcher.RequestAllPersistentIdsRPCServerReceive(1003);
            Assert.Equal(2, Count("sent peer 1003 "));
        }

        [Fact]
        public void DeepClean_DropsRaftWatchersWhoseZdoIsGone()
        {
            // The watcher map is emptied so only two entries count: one for a live piece and one
            // whose ZDO was built with new rather than through ZDOMan. The clean drops that second
            // one.
            var watchers = ZdoWatchController.Instance.m_watchers;
            watchers.Clear();
            ZDO live = World.Pieces[0];
            watchers[live.m_uid] = live;
            watchers[new ZDOID(5, 999)] = new ZDO(new ZDOID(5, 999), Vector3.zero, BedHash);
            World.Type("/clean");
            Assert.Contains("大船ZDO清理:1,", Output);
            Assert.Same(live, Assert.Single(watchers).Value);
        }

        [Fact]
        public void DeepClean_PrunesDestroyedEntriesFromSeasonalityCaches_UnlessSwitchedOff()
        {
            // The four static caches are cleared first, so the counts below come only from the
            // entries made here.
            TextureReplacer.m_allMaterials.Clear();
            TextureReplacer.m_mats.Clear();
            LocationFix.m_instances.Clear();
            VisEquipController.m_instances.Clear();
            var live = new Material();
            TextureReplacer.m_allMaterials["live"] = live;
            TextureReplacer.m_allMaterials["dead"] = new Material();
            TextureReplacer.m_mats[live] = "live";
            TextureReplacer.m_mats[new Material()] = "dead";
            var location = new GameObject("Location");
            location.AddComponent<LocationFix>();
            location.AddComponent<VisEquipController>();
            var gone = new GameObject("Gone");
            gone.AddComponent<LocationFix>();
            gone.AddComponent<VisEquipController>();
            // Destroying the object and the dead materials leaves their entries in the caches,
            // which the clean must find.
            Object.Destroy(gone);
            Object.Destroy(TextureReplacer.m_allMaterials["dead"]);
            foreach (Material material in TextureReplacer.m_mats.Keys)
            {
                if (material != live) Object.Destroy(material);
            }

            // With the switch off, nothing is pruned and both LocationFix entries stay.
            OptimizationPlugin.CleanSeasonalityDeadMaterials.Value = false;
            World.Type("/clean");
            Assert.Contains("Seasonality材质清理:0,", Output);
            Assert.Equal(2, LocationFix.m_instances.Count);

            // Switched on, four entries go: the dead material in each of the two material maps,
            // plus the destroyed object's LocationFix and VisEquipController. That leaves one live
            // entry in each cache.
            OptimizationPlugin.CleanSeasonalityDeadMaterials.Value = true;
            World.Type("/clean");
            Assert.Contains("Seasonality材质清理:4,", Output);
            Assert.Same(live, Assert.Single(TextureReplacer.m_allMaterials).Value);
            Assert.Same(live, Assert.Single(TextureReplacer.m_mats).Key);
            Assert.Same(location, Assert.Single(LocationFix.m_instances).gameObject);
            Assert.Same(location, Assert.Single(VisEquipController.m_instances).gameObject);
        }

        [Fact]
        public void CleanPortal_CallsTheAdapterMod_AndConsumesTheLine()
        {
            // The adapter's CleanFakePortals runs with true, and the line is cleared from the
            // input and never posted as chat.
            World.Type("/cleanportal");
            Assert.Contains("[PotalMapRaftAdapter] CleanFakePortals(True) ran", Output);
            Assert.Equal("", World.Chat.m_input.text);
            Assert.DoesNotContain("[Chat]", Output);
        }
    }
}
