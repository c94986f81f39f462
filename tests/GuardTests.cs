/*
 * Exercises the plugin's guards against bad game input: negative inventory slots, a cloth wind
 * shelter with no cloth beside it, an exception thrown from Fish.Awake, portal pairing and
 * linking, and object creation from faulty ZDOs. Each test drives the game through the shared
 * WorldTest fixture and checks the captured Output, including how often a guard's warning marker
 * appears. The throttled guards are tested by calling Engine.RunFrame with a full window's length
 * before and between the bad calls, so each window's single warning and its reported count can be
 * checked. Switching a guard's setting off shows the game's own failure coming through again.
 */
using Example;
using System.Collections.Generic;
using UnityEngine;
using ValheimOptimization;
using Xunit;

namespace Tests
{
    public class GuardTests : WorldTest
    {
        [Fact]
        public void Inventory_NegativeSlotsAreRefused_WithOneCountedWarningPerTenSeconds()
        {
            var inventory = new Inventory(4, 2);
            // A full ten-second frame comes before the first bad call, so the warning count below
            // starts from a fresh window.
            Engine.RunFrame(10f);
            // Both AddItem overloads are covered, and a negative y alone is refused as well as a
            // negative x; the three refusals give only one warning line.
            Assert.False(inventory.AddItem(new ItemDrop.ItemData(), 1, -1, -1, false));
            Assert.False(inventory.AddItem(new ItemDrop.ItemData(), new Vector2i(-1, 0)));
            Assert.False(inventory.AddItem(new ItemDrop.ItemData(), 1, 0, -1, false));
            Assert.Equal(1, Count("[系统优化-背包守护]"));
            // After another ten seconds, the next refusal brings a warning that reports 3 blocked
            // calls.
            Engine.RunFrame(10f);
            Assert.False(inventory.AddItem(new ItemDrop.ItemData(), 1, -1, -1, false));
            Assert.Contains("已安全阻断 3 次", Output);
            // A valid slot still takes the item, and no occupied-slot message is logged for it.
            Assert.True(inventory.AddItem(new ItemDrop.ItemData(), 1, 0, 0, false));
            Assert.DoesNotContain("occupied slot", Output);

            // With the guard off, the game's own occupied-slot message for -1, -1 comes through,
            // and the add still fails.
            OptimizationPlugin.GuardInventorySlotErrors.Value = false;
            Assert.False(inventory.AddItem(new ItemDrop.ItemData(), new Vector2i(-1, -1)));
            Assert.Contains("Trying to add item to occupied slot -1, -1", Output);
        }

        [Fact]
        public void ClothShelterWithoutCloth_IsDisabledAndDestroyed_UnlessTheFixIsOff()
        {
            // Without a MagicaCloth on its object, the shelter is expected to be disabled and
            // destroyed, so the returned reference tests false through Unity's object truth check.
            PlayerClothWindShelter shelter = new GameObject("RootCrown").AddComponent<PlayerClothWindShelter>();
            Assert.False(shelter);
            Assert.False(shelter.enabled);
            // Next to a MagicaCloth, the shelter survives and no Unity Log error is printed.
            var cape = new GameObject("Cape");
            cape.AddComponent<MagicaCloth>();
            Assert.True(cape.AddComponent<PlayerClothWindShelter>());
            Assert.DoesNotContain("Unity Log", Output);

            // With the fix off, a clothless shelter again raises the NullReferenceException seen
            // in the Unity log.
            OptimizationPlugin.FixClothWindShelterError.Value = false;
            new GameObject("RootCrown").AddComponent<PlayerClothWindShelter>();
            Assert.Contains("[Error  : Unity Log] NullReferenceException", Output);
        }

        [Fact]
        public void FishAwakeException_BecomesOneWarning()
        {
            // The exception thrown in Fish.Awake is absorbed: it gives exactly one warning, and
            // nothing reaches the Unity log.
            new GameObject("Fish").AddComponent<Fish>();
            Assert.Equal(1, Count("[系统优化-鱼类守护] 已安全吸收 Fish.Awake 中抛出的异常"));
            Assert.DoesNotContain("Unity Log", Output);
        }

        [Fact]
        public void PortalPairing_PicksOnlyValidSameTagUnconnectedPortals_AndDropsInvalidConnections()
        {
            // skip is the source portal, so it may not pair with itself; invalid has ZDOID.None;
            // the "mine" portal has another tag; connected already links to skip. That leaves free
            // as the only candidate.
            ZDO skip = Portal("home");
            var invalid = new ZDO(ZDOID.None, Vector3.zero, PortalHash);
            invalid.Set(ZDOVars.s_tag, "home");
            ZDO connected = Portal("home");
            connected.SetConnection(ZDOExtraData.ConnectionType.Portal, skip.m_uid);
            ZDO free = Portal("home");
            var portals = new List<ZDO> { skip, invalid, Portal("mine"), connected, free };
            // The pick is random, so it is repeated twenty times to show that no other portal is
            // ever chosen.
            for (int i = 0; i < 20; i++)
            {
                Assert.Same(free, Game.FindRandomUnconnectedPortal(portals, skip, "home"));
            }
            // A source with ZDOID.None gets no partner at all.
            Assert.Null(Game.FindRandomUnconnectedPortal(portals, invalid, "home"));

            // A null source must not throw, an invalid source gets no connection, and a valid one
            // is linked to free.
            Game.SetConnection(null, free.m_uid, true);
            Game.SetConnection(invalid, free.m_uid, true);
            Assert.True(invalid.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
            Game.SetConnection(skip, free.m_uid, true);
            Assert.Equal(free.m_uid, skip.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        }

        /// <summary>
        /// Creates a portal ZDO through ZDOMan with the given tag, unlike invalid above, which is
        /// built directly with ZDOID.None.
        /// </summary>
        private static ZDO Portal(string tag)
        {
            ZDO portal = ZDOMan.instance.CreateNewZDO(Vector3.zero, PortalHash);
            portal.Set(ZDOVars.s_tag, tag);
            return portal;
        }

        [Fact]
        public void CreateObject_RefusesNullInvalidAndUnknownPrefabs_WithOneCountedWarningPerFifteenSeconds()
        {
            // Five bad inputs are tried: null, a ZDO with ZDOID.None, prefab hashes 0 and -1, and
            // a hash that no prefab has. All return null and together give a single warning in the
            // fifteen-second window.
            Engine.RunFrame(15f);
            Assert.Null(World.CreateObject(null));
            Assert.Null(World.CreateObject(new ZDO(ZDOID.None, Vector3.zero, BedHash)));
            Assert.Null(World.CreateObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0)));
            Assert.Null(World.CreateObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, -1)));
            Assert.Null(World.CreateObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, "unknown".GetStableHashCode())));
            Assert.Equal(1, Count("[系统优化-ZDO保护]"));
            // The next window's warning reports 2, and a ZDO with the known bed prefab still
            // creates an object.
            Engine.RunFrame(15f);
            Assert.Null(World.CreateObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0)));
            Assert.Contains("安全拦截了 2 个无预制件", Output);
            Assert.NotNull(World.CreateObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, BedHash)));
        }
    }
}
