/*
 * Tests the plugin's lifetime and the triggers of its deep clean. Loading patches the game and the
 * raft mod, and destroying the plugin object undoes every patch. A clean can start from the
 * hotkey, the timer or a chat command. The auto-clean test rebuilds the plugin over a settings
 * file written beforehand, because settings are read when the plugin is constructed.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimOptimization;
using Xunit;

namespace Tests
{
    public class PluginTests : WorldTest
    {
        /// <summary>
        /// Counts patched methods whose Harmony owners include the plugin's GUID, so patches from
        /// other owners are left out.
        /// </summary>
        private static int PatchedMethods()
        {
            return Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(OptimizationPlugin.PluginGuid));
        }

        [Fact]
        public void Load_PatchesTheGameAndTheRaftMod_AndDestroyRemovesEveryPatch()
        {
            Assert.Contains("已成功就绪：按 [F9] 键", Output);
            Assert.DoesNotContain("注入跳过", Output);
            // Eleven methods carry this plugin's patches after load, and destroying the plugin
            // object removes them all.
            Assert.Equal(11, PatchedMethods());
            Object.Destroy(World.PluginObject);
            Assert.Equal(0, PatchedMethods());
        }

        [Fact]
        public void Hotkey_Cleans_UnlessItIsNoneOrTheModIsOff()
        {
            // One F9 press cleans. With the hotkey set to None, pressing None starts nothing, and
            // with the mod off, F9 starts nothing, so only one clean ever begins.
            World.RunSecond(KeyCode.F9);
            Assert.Equal(1, Count("深度清理完成！"));
            OptimizationPlugin.CleanHotkey.Value = KeyCode.None;
            World.RunSecond(KeyCode.None);
            OptimizationPlugin.CleanHotkey.Value = KeyCode.F9;
            OptimizationPlugin.EnableOptimization.Value = false;
            World.RunSecond(KeyCode.F9);
            Assert.Equal(1, Count("开始执行深度内存清理"));
        }

        [Fact]
        public void AutoClean_RunsEachInterval_AndZeroInTheSettingsFileTurnsItOff()
        {
            // The file name must be the plugin's GUID plus .cfg, the path the stub ConfigFile
            // reads, and an interval of 0 there turns the timer off. The plugin is recreated so
            // the file is read, and the file is then deleted even if that step throws.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/solnolor.optimization.cfg", "[3 - 自动清理设置]\n\n## 间隔\nAutoCleanIntervalMinutes = 0\n");
            try
            {
                Object.Destroy(World.PluginObject);
                new GameObject("BepInEx_Manager").AddComponent<OptimizationPlugin>();
            }
            finally
            {
                File.Delete("BepInEx/config/solnolor.optimization.cfg");
            }
            // With an interval of 0, 3000 seconds pass without an automatic clean.
            Engine.RunFrame(3000f);
            Assert.Equal(0, Count("定时周期"));

            // At one minute, counts are checked after 60 and after 61.1 seconds, finding one
            // trigger and then two.
            OptimizationPlugin.AutoCleanIntervalMinutes.Value = 1f;
            Engine.RunFrame(1f);
            Engine.RunFrame(59f);
            Assert.Equal(1, Count("定时周期 (1分钟) 自动触发"));
            Engine.RunFrame(1.1f);
            Assert.Equal(2, Count("定时周期 (1分钟) 自动触发"));
        }

        [Fact]
        public void DeepClean_PrunesDeadViewsAndRevivesTheGhost_ThenReportsOnTheHudOnlyWhenNotificationsAreOn()
        {
            // The first clean removes one dead instance, wakes one ghost piece and reports on the
            // HUD. The second finds nothing and, with notifications off, writes no HUD message.
            World.RunSecond(KeyCode.F9);
            Assert.Contains("死实例清理:1, 唤醒幽灵建筑:1）", Output);
            Assert.Contains("[HUD Center] <color=#00FF88>【系统优化】深度内存清理完成！", Output);
            Assert.Contains("已唤醒重塑 1 个假死失联的床/传送门！", Output);

            OptimizationPlugin.ShowNotification.Value = false;
            World.RunSecond(KeyCode.F9);
            Assert.Contains("死实例清理:0, 唤醒幽灵建筑:0）", Output);
            Assert.DoesNotContain("[HUD TopLeft]", Output);
        }

        [Fact]
        public void Chat_CleanCommandsAreConsumed_OtherLinesReachTheChat()
        {
            // Surrounding spaces are trimmed, and the command is consumed rather than posted. A
            // line with words after the command goes to the chat unchanged.
            World.Type(" /GC ");
            Assert.Contains("终端指令 [/GC] 触发", Output);
            Assert.Equal("", World.Chat.m_input.text);
            Assert.DoesNotContain("[Chat]", Output);
            World.Type("/gc now");
            Assert.Contains("[Chat] /gc now", Output);
        }
    }
}
