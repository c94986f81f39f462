/*
 * Checks the healer that remakes lost beds, portals and pieces. It is triggered by chat command
 * and two seconds after a teleport ends. For portals on rafts, the server takes ownership and a
 * client keeps requesting them.
 */
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HealerTests : WorldTest
    {
        [Fact]
        public void Revive_RemakesTheLostPieceInTheArea_Once()
        {
            // A bed far from the origin and a ZDO of unknown prefab are added, yet the report
            // counts 1, so neither of them is remade; the command line is also consumed from the
            // chat input.
            ZDOMan.instance.CreateNewZDO(new Vector3(1000f, 0f, 1000f), BedHash);
            ZDOMan.instance.CreateNewZDO(new Vector3(1f, 0f, 1f), "unknown".GetStableHashCode());
            World.Type("/revive");
            Assert.Contains("已唤醒重塑 1 个假死失联的床/传送门/建筑（触发源: 指令 [/revive] 唤醒）", Output);
            Assert.Equal("", World.Chat.m_input.text);
            // The alias runs the same pass, which now finds 0, so a piece is remade only once.
            World.Type("/找回");
            Assert.Contains("已唤醒重塑 0 个", Output);
        }

        [Fact]
        public void Teleport_RevivesTwoSecondsAfterArrival()
        {
            // Two half-second frames finish the teleport. For the next 1.5 s nothing is revived,
            // and the following 0.6 s carries time past two seconds after arrival.
            Player.m_localPlayer.TeleportTo(new Vector3(10f, 0f, 10f));
            Engine.RunFrame(0.5f);
            Engine.RunFrame(0.5f);
            Assert.False(Player.m_localPlayer.IsTeleporting());
            Engine.RunFrame(1.5f);
            Assert.DoesNotContain("传送降落自动唤醒", Output);
            Engine.RunFrame(0.6f);
            Assert.Contains("已唤醒重塑 1 个假死失联的床/传送门/建筑（触发源: 传送降落自动唤醒）", Output);
        }

        [Fact]
        public void PortalStatus_ServerOwnsRaftPortals_ClientAsksForUnconnectedOnesEveryFiveSeconds()
        {
            // Once created, only the portal with an MBParentId value is taken over by this
            // session; the plain piece keeps owner 42.
            ZDO plain = World.Pieces[0];
            plain.SetOwner(42);
            ZDO onRaft = ZDOMan.instance.CreateNewZDO(new Vector3(8f, 0f, 8f), PortalHash);
            onRaft.Set("MBParentId".GetStableHashCode(), 7);
            onRaft.SetOwner(42);
            World.CreateObject(onRaft);
            Engine.RunFrame(0.1f);
            Assert.Equal(ZDOMan.GetSessionID(), onRaft.GetOwner());
            Assert.Equal(42, plain.GetOwner());

            // As a client, 10.1 seconds hold two five-second periods, so the unconnected raft
            // portal is requested twice and the plain piece never.
            ZNet.instance.m_isServer = false;
            Engine.RunFrame(5f);
            Engine.RunFrame(4f);
            Engine.RunFrame(1.1f);
            Assert.Equal(2, Count("RequestZDO " + onRaft.m_uid));
            Assert.Equal(0, Count("RequestZDO " + plain.m_uid));
        }
    }
}
