/*
 * Adds a memory-cleanup and stability plugin for Valheim on BepInEx. Awake binds every config
 * entry, applies each Harmony patch class on its own, and applies the ZdoWatcher throttle by hand.
 * Update starts a deep clean from a hotkey or a timer, and a terminal command can start one too.
 * The deep clean is a coroutine: it prunes dead entries from other mods' static collections and
 * ZNetScene, may run GhostObjectHealer, then forces GC and unloads unused assets before reporting.
 * The remaining classes patch game methods to block invalid inventory slots, ZDOs and portal
 * links.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimOptimization
{
    /// <summary>
    /// The Seasonality dependency is soft, so the plugin still loads when that mod is absent. Its
    /// reflective cleanup then finds no types and does nothing.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("RustyMods.Seasonality", BepInDependency.DependencyFlags.SoftDependency)]
    public class OptimizationPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID doubles as the Harmony id, which lets OnDestroy remove only the patches made
        /// here.
        /// </summary>
        public const string PluginGuid = "solnolor.optimization";
        public const string PluginName = "优化";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Log and Instance are static so the patch classes can log, and can start coroutines
        /// through the plugin's MonoBehaviour.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static OptimizationPlugin Instance;

        // --- 配置项 ---
        public static ConfigEntry<bool> EnableOptimization;
        /// <summary>
        /// Every entry is read through .Value at the point of use rather than cached, so the
        /// current setting applies each time.
        /// </summary>
        public static ConfigEntry<KeyCode> CleanHotkey;
        public static ConfigEntry<float> AutoCleanIntervalMinutes;
        public static ConfigEntry<bool> ShowNotification;

        // --- 模组专项防护开关 ---
        public static ConfigEntry<bool> CleanSeasonalityDeadMaterials;
        public static ConfigEntry<bool> CleanRaftOrphanZdos;
        public static ConfigEntry<bool> GuardInventorySlotErrors;
        public static ConfigEntry<bool> FixClothWindShelterError;
        public static ConfigEntry<bool> EnableGhostObjectHealing;
        public static ConfigEntry<bool> FixPortalDesyncAndZeroZeroLoop;
        public static ConfigEntry<bool> EnableRaftSyncThrottling;
        public static ConfigEntry<float> RaftSyncCooldownSeconds;

        private Harmony _harmony;
        /// <summary>
        /// Holds the Time.time value, in seconds, of the last automatic clean.
        /// </summary>
        private float _lastAutoCleanTime;

        /// <summary>
        /// Binds configuration first, because patches and Update read these statics. It then
        /// applies patches and starts the auto-clean timer.
        /// </summary>
        private void Awake()
        {
            Log = base.Logger;
            Instance = this;

            // ==================== 1. 初始化配置项 ====================
            EnableOptimization = base.Config.Bind(
                "1 - 通用设置",
                "EnableOptimization",
                true,
                "是否启用深度内存清理与系统优化模组"
            );

            // Setting this to KeyCode.None turns the hotkey off, because Update checks for None
            // before polling input.
            CleanHotkey = base.Config.Bind(
                "2 - 快捷键设置",
                "CleanHotkey",
                KeyCode.F9,
                "手动深度清理内存与释放游离对象的快捷键（默认 F9）"
            );

            // A value of 0 or below disables the timer in Update. The default of 45 becomes 2700
            // seconds.
            AutoCleanIntervalMinutes = base.Config.Bind(
                "3 - 自动清理设置",
                "AutoCleanIntervalMinutes",
                45f,
                "自动执行深度内存清理的间隔时间（分钟，设为 0 则禁用自动清理，仅手动按快捷键或打指令）"
            );

            ShowNotification = base.Config.Bind(
                "1 - 通用设置",
                "ShowNotification",
                true,
                "清理完成后是否在屏幕中央/HUD显示释放结果通知"
            );

            CleanSeasonalityDeadMaterials = base.Config.Bind(
                "4 - 模组专项优化",
                "CleanSeasonalityDeadMaterials",
                true,
                "清理 Seasonality(季节模组) 静态字典中已销毁/游离材质的强引用，打破内存锁死"
            );

            CleanRaftOrphanZdos = base.Config.Bind(
                "4 - 模组专项优化",
                "CleanRaftOrphanZdos",
                true,
                "清理 ValheimRAFT(大船) ZdoWatcher 字典中已被销毁的游离 ZDO 强引用"
            );

            GuardInventorySlotErrors = base.Config.Bind(
                "4 - 模组专项优化",
                "GuardInventorySlotErrors",
                true,
                "拦截并平息多模组冲突引起的 'Trying to add item to occupied slot -1, -1' 背包死循环报错"
            );

            FixClothWindShelterError = base.Config.Bind(
                "4 - 模组专项优化",
                "FixClothWindShelterError",
                true,
                "修复头盔装备(RootCrown等)缺失布料组件引发的 'PlayerClothWindShelter' 疯狂刷屏红字报错"
            );

            EnableGhostObjectHealing = base.Config.Bind(
                "5 - 幽灵建筑与大船自愈",
                "EnableGhostObjectHealing",
                true,
                "解决大船(ValheimRAFT)/跨区块/传送后，床、传送门与建筑在视野内丢失、点不了的顽疾（自动自愈或按 F9 唤醒）"
            );

            FixPortalDesyncAndZeroZeroLoop = base.Config.Bind(
                "6 - 传送门联机同步与防丢修复",
                "FixPortalDesyncAndZeroZeroLoop",
                true,
                "修复传送门 0:0 虚假死循环连接、阻止撞船/大船迁移引起的传送门隐形与队友端不同步"
            );

            EnableRaftSyncThrottling = base.Config.Bind(
                "7 - 大船全量网络同步风暴防御",
                "EnableRaftSyncThrottling",
                true,
                "是否开启大船全量同步智能节流（限制同一队友在短时间内重复请求 700+ 次大船全量发包，消除网络卡顿）"
            );

            RaftSyncCooldownSeconds = base.Config.Bind(
                "7 - 大船全量网络同步风暴防御",
                "RaftSyncCooldownSeconds",
                20f,
                "同一队友请求大船全量同步的冷却时间（秒，建议 15~30 秒，冷却期内重复轰炸将被静默丢弃）"
            );

            // ==================== 2. 自动注入 Harmony 补丁 ====================
            _harmony = new Harmony(PluginGuid);

            // Each class goes through SafePatch, so a class whose target method is missing is
            // logged and skipped without stopping the rest.
            SafePatch(typeof(Terminal_InputText_Patch));
            SafePatch(typeof(Inventory_SlotGuard_Patch));
            SafePatch(typeof(PlayerClothWindShelter_Patch));
            SafePatch(typeof(Fish_Awake_Safety_Patch));
            SafePatch(typeof(Player_Teleport_Patch));
            SafePatch(typeof(Portal_SafeConnection_Patch));
            SafePatch(typeof(ZNetScene_InvalidZdoGuard_Patch));

            // 手动注入 ZdoWatcher 大船全量同步节流补丁
            try
            {
                // The name includes the assembly. When that assembly is not loaded, the lookup
                // gives null and the throttle is quietly not applied.
                var watchCtrlType = AccessTools.TypeByName("ZdoWatcher.ZdoWatchController, ZdoWatcher");
                if (watchCtrlType != null)
                {
                    var targetMethod = AccessTools.Method(watchCtrlType, "RequestAllPersistentIdsRPCServerReceive");
                    if (targetMethod != null)
                    {
                        var throttlePrefix = AccessTools.Method(
                            typeof(ZdoWatcher_RequestAllSync_Throttle_Patch),
                            "Prefix"
                        );
                        // This class carries no HarmonyPatch attribute, so its Prefix is bound to
                        // the reflected method here rather than through SafePatch.
                        _harmony.Patch(targetMethod, prefix: new HarmonyMethod(throttlePrefix));
                        Log.LogInfo("补丁 [ZdoWatcher_RequestAllSync_Throttle_Patch] 注入成功！大船全量网络同步风暴防御已启用。");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("大船同步节流补丁注册跳过: " + ex.Message);
            }

            // Starting the timer at load means the first automatic clean comes one full interval
            // after startup, not on the first frame.
            _lastAutoCleanTime = Time.time;
            Log.LogInfo($"{PluginName} v{PluginVersion} 已成功就绪：按 [{CleanHotkey.Value}] 键或在控制台输入 [/cleanmem] 随时一键清理内存。");
        }

        /// <summary>
        /// CreateClassProcessor reads the HarmonyPatch attributes on the given class. Any
        /// exception, such as a target method not found, is turned into a warning.
        /// </summary>
        private void SafePatch(Type patchType)
        {
            try
            {
                _harmony.CreateClassProcessor(patchType).Patch();
                Log.LogInfo("补丁 [" + patchType.Name + "] 注入成功！");
            }
            catch (Exception ex)
            {
                Log.LogWarning("补丁 [" + patchType.Name + "] 注入跳过: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            // Unpatches by this plugin's id only, leaving other mods' patches on the same methods
            // in place.
            _harmony?.UnpatchAll(PluginGuid);
        }

        private void Update()
        {
            // The master switch gates only the hotkey and the timer. The terminal commands call
            // TriggerDeepClean without checking it.
            if (!EnableOptimization.Value) return;

            if (CleanHotkey.Value != KeyCode.None && Input.GetKeyDown(CleanHotkey.Value))
            {
                TriggerDeepClean($"快捷键 [{CleanHotkey.Value}] 触发");
            }

            float interval = AutoCleanIntervalMinutes.Value;
            if (interval > 0f)
            {
                float intervalSeconds = interval * 60f;
                // Example: with an interval of 45, a clean fires once Time.time is at least 2700
                // seconds past the last clean.
                if (Time.time - _lastAutoCleanTime >= intervalSeconds)
                {
                    // The timestamp is reset before the clean starts, so the next interval counts
                    // from this trigger.
                    _lastAutoCleanTime = Time.time;
                    TriggerDeepClean($"定时周期 ({interval}分钟) 自动触发");
                }
            }
        }

        /// <summary>
        /// Does nothing before Awake has set Instance. Each call starts its own coroutine, so quick
        /// repeated triggers can run cleans that overlap.
        /// </summary>
        public static void TriggerDeepClean(string reason)
        {
            if (Instance == null) return;
            Instance.StartCoroutine(Instance.DoDeepCleanRoutine(reason));
        }

        /// <summary>
        /// The order matters. Strong references are removed before GC.Collect so their targets can
        /// be reclaimed, and object counts are taken before and after so the difference can be
        /// reported.
        /// </summary>
        private IEnumerator DoDeepCleanRoutine(string reason)
        {
            Log.LogInfo($"[系统优化] 开始执行深度内存清理（触发源: {reason}）...");

            // Passing false measures without forcing a collection, so the figure reflects the heap
            // as it stands.
            long memBefore = GC.GetTotalMemory(false);
            int objectsBefore = 0;
            try
            {
                // Counts every loaded Unity object, assets included. If the call throws, the count
                // stays 0.
                objectsBefore = Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object)).Length;
            }
            catch { }

            // ==================== 1. 专项清理模组字典强引用 (打破锁死) ====================
            int seasonalityCleaned = 0;
            int raftZdosCleaned = 0;
            int znetDeadViewsCleaned = 0;

            if (CleanSeasonalityDeadMaterials.Value)
            {
                seasonalityCleaned += CleanSeasonalityInternal();
            }

            if (CleanRaftOrphanZdos.Value)
            {
                raftZdosCleaned += CleanValheimRaftInternal();
            }

            // This pass runs whatever the config says. Only the two mod-specific passes have
            // switches.
            znetDeadViewsCleaned += CleanZNetSceneDeadViews();

            // ==================== 2. 幽灵建筑与传送门大扫除自愈 ====================
            int ghostRevived = 0;
            if (EnableGhostObjectHealing.Value)
            {
                // Healing runs in the same frame as the dictionary cleanup, before the frame
                // yield.
                ghostRevived = GhostObjectHealer.ResurrectGhostObjects("深度清理伴随自愈");
            }

            // ==================== 3. 引擎级游离物体与资源清理 ====================
            yield return null;

            // Runs one frame later, after Unity has finished deferred Destroy calls. The second
            // Collect reclaims objects that only became unreachable once their finalizers had run.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);

            // UnloadUnusedAssets is asynchronous. It is polled once per frame so the game keeps
            // running while it finishes.
            AsyncOperation unloadOp = Resources.UnloadUnusedAssets();
            while (unloadOp != null && !unloadOp.isDone)
            {
                yield return null;
            }

            long memAfter = GC.GetTotalMemory(false);
            int objectsAfter = 0;
            try
            {
                objectsAfter = Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object)).Length;
            }
            catch { }

            // Clamped at zero because the heap may grow during the clean. Example: 600 MB before
            // and 580 MB after gives 20.0.
            float freedMemMB = Mathf.Max(0f, (memBefore - memAfter) / (1024f * 1024f));
            int freedObjects = Mathf.Max(0, objectsBefore - objectsAfter);

            string summaryMsg = $"[系统优化] 深度清理完成！释放托管内存: {freedMemMB:F1} MB，回收游离对象: {freedObjects} 个（Seasonality材质清理:{seasonalityCleaned}, 大船ZDO清理:{raftZdosCleaned}, 死实例清理:{znetDeadViewsCleaned}, 唤醒幽灵建筑:{ghostRevived}）。当前活跃对象: {objectsAfter:N0}";
            Log.LogInfo(summaryMsg);

            // With notifications on, the centre HUD message is used when available. Otherwise a
            // shorter top-left message goes to the local player, if there is one.
            if (ShowNotification.Value && MessageHud.instance != null)
            {
                // The revive line is added only when at least one object was revived.
                string reviveTip = ghostRevived > 0 ? $"\n<color=#00FFCC>✦ 已唤醒重塑 {ghostRevived} 个假死失联的床/传送门！</color>" : "";

                string hudMsg = $"<color=#00FF88>【系统优化】深度内存清理完成！</color>\n" +
                                $"释放托管内存: <color=#FFFF00>{freedMemMB:F1} MB</color>  |  回收游离对象: <color=#00FFFF>{freedObjects:N0}</color> 个\n" +
                                $"当前存活对象数: {objectsAfter:N0}{reviveTip}";

                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, hudMsg);
            }
            else if (ShowNotification.Value && Player.m_localPlayer != null)
            {
                string reviveTip = ghostRevived > 0 ? $" | 唤醒建筑: {ghostRevived} 个" : "";
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.TopLeft,
                    $"[系统优化] 内存清理完成：释放 {freedMemMB:F1} MB / 回收 {freedObjects} 对象{reviveTip}"
                );
            }
        }

        /// <summary>
        /// Prunes four static containers found by reflection. In m_allMaterials the values are
        /// checked, in m_mats the keys, and in the two m_instances lists the elements. The
        /// destroyed-object test relies on Unity's bool operator, which is false for a destroyed
        /// object.
        /// </summary>
        private static int CleanSeasonalityInternal()
        {
            int cleaned = 0;
            try
            {
                var textureReplacerType = AccessTools.TypeByName("Seasonality.TextureReplacer");
                if (textureReplacerType != null)
                {
                    var fieldAllMats = AccessTools.Field(textureReplacerType, "m_allMaterials");
                    var dictAllMats = fieldAllMats?.GetValue(null) as System.Collections.IDictionary;
                    if (dictAllMats != null)
                    {
                        // Keys are gathered first and removed afterwards, because changing an
                        // IDictionary while enumerating it throws InvalidOperationException.
                        var keysToRemove = new List<object>();
                        foreach (System.Collections.DictionaryEntry kvp in dictAllMats)
                        {
                            if (kvp.Value == null || (kvp.Value is UnityEngine.Object uo && !uo))
                            {
                                if (kvp.Key != null) keysToRemove.Add(kvp.Key);
                            }
                        }
                        foreach (var key in keysToRemove)
                        {
                            dictAllMats.Remove(key);
                            cleaned++;
                        }
                    }

                    var fieldMats = AccessTools.Field(textureReplacerType, "m_mats");
                    var dictMats = fieldMats?.GetValue(null) as System.Collections.IDictionary;
                    if (dictMats != null)
                    {
                        var keysToRemoveMats = new List<object>();
                        foreach (System.Collections.DictionaryEntry kvp in dictMats)
                        {
                            if (kvp.Key == null || (kvp.Key is UnityEngine.Object uo && !uo))
                            {
                                if (kvp.Key != null) keysToRemoveMats.Add(kvp.Key);
                            }
                        }
                        foreach (var key in keysToRemoveMats)
                        {
                            dictMats.Remove(key);
                            cleaned++;
                        }
                    }
                }

                var locationFixType = AccessTools.TypeByName("Seasonality.LocationFix");
                if (locationFixType != null)
                {
                    var fieldInstances = AccessTools.Field(locationFixType, "m_instances");
                    var listInstances = fieldInstances?.GetValue(null) as System.Collections.IList;
                    if (listInstances != null)
                    {
                        // Walks backwards so that RemoveAt does not shift elements that have not
                        // been visited yet.
                        for (int i = listInstances.Count - 1; i >= 0; i--)
                        {
                            if (listInstances[i] == null || (listInstances[i] is UnityEngine.Object uo && !uo))
                            {
                                listInstances.RemoveAt(i);
                                cleaned++;
                            }
                        }
                    }
                }

                var visControllerType = AccessTools.TypeByName("Seasonality.VisEquipController");
                if (visControllerType != null)
                {
                    var fieldVisInstances = AccessTools.Field(visControllerType, "m_instances");
                    var listVisInstances = fieldVisInstances?.GetValue(null) as System.Collections.IList;
                    if (listVisInstances != null)
                    {
                        for (int i = listVisInstances.Count - 1; i >= 0; i--)
                        {
                            if (listVisInstances[i] == null || (listVisInstances[i] is UnityEngine.Object uo && !uo))
                            {
                                listVisInstances.RemoveAt(i);
                                cleaned++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure at any step abandons the remaining steps. The count already reached is
                // still returned.
                Log.LogWarning("[系统优化] 执行 Seasonality 缓存清理时跳过: " + ex.Message);
            }
            return cleaned;
        }

        /// <summary>
        /// Removes ZdoWatcher entries whose ZDOID is None or is no longer known to ZDOMan. Entries
        /// with keys of any other type are left alone.
        /// </summary>
        private static int CleanValheimRaftInternal()
        {
            int cleaned = 0;
            try
            {
                Type watchCtrlType = AccessTools.TypeByName("ZdoWatcher.ZdoWatchController");
                if (watchCtrlType != null && ZDOMan.instance != null)
                {
                    FieldInfo instanceField = AccessTools.Field(watchCtrlType, "Instance");
                    PropertyInfo instanceProp = AccessTools.Property(watchCtrlType, "Instance");
                    // A static field named Instance is tried first, then a property of that name.
                    object watchCtrlInst = (instanceField != null ? instanceField.GetValue(null) : instanceProp?.GetValue(null));
                    
                    if (watchCtrlInst != null)
                    {
                        FieldInfo watchersField = AccessTools.Field(watchCtrlType, "m_watchers");
                        System.Collections.IDictionary watchersDict = watchersField?.GetValue(watchCtrlInst) as System.Collections.IDictionary;
                        if (watchersDict != null)
                        {
                            var keysToRemove = new List<object>();
                            foreach (System.Collections.DictionaryEntry kvp in watchersDict)
                            {
                                if (kvp.Key is ZDOID zid)
                                {
                                    if (zid.IsNone() || ZDOMan.instance.GetZDO(zid) == null)
                                    {
                                        keysToRemove.Add(kvp.Key);
                                    }
                                }
                            }
                            foreach (var key in keysToRemove)
                            {
                                watchersDict.Remove(key);
                                cleaned++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[系统优化] 执行 ValheimRAFT ZdoWatcher 清理时跳过: " + ex.Message);
            }
            return cleaned;
        }

        /// <summary>
        /// Removes entries in ZNetScene's private m_instances dictionary whose view is null or
        /// already destroyed.
        /// </summary>
        private static int CleanZNetSceneDeadViews()
        {
            int cleaned = 0;
            try
            {
                if (ZNetScene.instance != null)
                {
                    FieldInfo dictField = AccessTools.Field(typeof(ZNetScene), "m_instances");
                    System.Collections.IDictionary instancesDict = dictField?.GetValue(ZNetScene.instance) as System.Collections.IDictionary;
                    if (instancesDict != null)
                    {
                        var keysToRemove = new List<object>();
                        foreach (System.Collections.DictionaryEntry kvp in instancesDict)
                        {
                            if (kvp.Value == null || (kvp.Value is UnityEngine.Object uo && !uo))
                            {
                                if (kvp.Key != null) keysToRemove.Add(kvp.Key);
                            }
                        }
                        foreach (var key in keysToRemove)
                        {
                            instancesDict.Remove(key);
                            cleaned++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[系统优化] 执行 ZNetScene 死实例清理时跳过: " + ex.Message);
            }
            return cleaned;
        }
    }

    // ==================== 终端聊天框 /cleanmem 指令拦截补丁 ====================
    [HarmonyPatch(typeof(Terminal), "InputText")]
    internal static class Terminal_InputText_Patch
    {
        /// <summary>
        /// Runs before Terminal.InputText. Returning false skips the original method, so a matched
        /// command is not processed any further. The input is trimmed and compared ignoring case.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance)
        {
            if (__instance == null || __instance.m_input == null) return true;

            string userCommand = __instance.m_input.text.Trim();
            if (string.Equals(userCommand, "/cleanmem", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/gc", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/优化", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/clean", StringComparison.OrdinalIgnoreCase))
            {
                // The input box is cleared before triggering, so the command text does not stay in
                // the field.
                __instance.m_input.text = string.Empty;
                OptimizationPlugin.TriggerDeepClean($"终端指令 [{userCommand}] 触发");
                return false;
            }

            if (string.Equals(userCommand, "/revive", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/找回", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/fixpiece", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/fixpieces", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/fixportal", StringComparison.OrdinalIgnoreCase))
            {
                __instance.m_input.text = string.Empty;
                GhostObjectHealer.ResurrectGhostObjects($"指令 [{userCommand}] 唤醒");
                return false;
            }

            if (string.Equals(userCommand, "/cleanportal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "cleanportal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/cleanportals", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/重叠门", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(userCommand, "/清理传送门", StringComparison.OrdinalIgnoreCase))
            {
                __instance.m_input.text = string.Empty;
                try
                {
                    // The adapter type is optional. If the type exists but has no
                    // CleanFakePortals(bool), the call does nothing, and any exception from the
                    // call is swallowed.
                    var adapterType = AccessTools.TypeByName("PotalMapRaftAdapter.GeneralPatches");
                    if (adapterType != null)
                    {
                        var cleanMethod = AccessTools.Method(adapterType, "CleanFakePortals", new Type[] { typeof(bool) });
                        cleanMethod?.Invoke(null, new object[] { true });
                    }
                    else if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "未检测到重叠门清理模组");
                    }
                }
                catch { }
                // Returns false even when the adapter is missing, so these words never reach the
                // original handler.
                return false;
            }

            return true;
        }
    }

    // ==================== Inventory 野指针/负数槽位防护补丁 ====================
    [HarmonyPatch(typeof(Inventory))]
    internal static class Inventory_SlotGuard_Patch
    {
        /// <summary>
        /// This timestamp and count are shared by both prefixes. The Vector2i overload only counts,
        /// so its blocks are reported in the next warning from the five-argument path.
        /// </summary>
        private static float s_lastSlotWarningTime = 0f;
        private static int s_suppressedCount = 0;

        [HarmonyPatch("AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        private static bool AddItem_5Args_Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck, ref bool __result)
        {
            if (!OptimizationPlugin.GuardInventorySlotErrors.Value) return true;
            // Example: a call with (-1, -1) sets __result to false, so the caller sees the add as
            // failed, and Inventory.AddItem itself never runs.
            if (x < 0 || y < 0)
            {
                s_suppressedCount++;
                float now = Time.time;
                // At most one warning every 10 seconds. It reports the number of blocks since the
                // last warning, then resets the counter.
                if (now - s_lastSlotWarningTime >= 10f)
                {
                    OptimizationPlugin.Log.LogWarning($"[系统优化-背包守护] 拦截到模组冲突引起的无效背包槽位 ({x}, {y}) 插入请求（已安全阻断 {s_suppressedCount} 次）。");
                    s_lastSlotWarningTime = now;
                    s_suppressedCount = 0;
                }
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch("AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
        [HarmonyPrefix]
        private static bool AddItem_Vector2i_Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!OptimizationPlugin.GuardInventorySlotErrors.Value) return true;
            if (pos.x < 0 || pos.y < 0)
            {
                s_suppressedCount++;
                __result = false;
                return false;
            }
            return true;
        }
    }

    // ==================== PlayerClothWindShelter 组件刷屏拦截 ====================
    [HarmonyPatch(typeof(PlayerClothWindShelter), "Awake")]
    internal static class PlayerClothWindShelter_Patch
    {
        /// <summary>
        /// Looks the component up by type name, so no reference to its assembly is needed. Without
        /// it, the shelter is disabled and destroyed and its Awake is skipped. If the lookup
        /// throws, the shelter is only disabled.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerClothWindShelter __instance)
        {
            if (__instance == null || !OptimizationPlugin.FixClothWindShelterError.Value) return true;
            try
            {
                var mc = __instance.GetComponent("MagicaCloth");
                if (mc == null)
                {
                    __instance.enabled = false;
                    UnityEngine.Object.Destroy(__instance);
                    return false;
                }
            }
            catch
            {
                __instance.enabled = false;
                return false;
            }
            return true;
        }
    }

    // ==================== Fish.Awake 异常吸收防护 ====================
    [HarmonyPatch(typeof(Fish), "Awake")]
    internal static class Fish_Awake_Safety_Patch
    {
        /// <summary>
        /// A finalizer returning null tells Harmony to swallow the exception. Code in Awake after
        /// the throw point still does not run.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                OptimizationPlugin.Log.LogWarning($"[系统优化-鱼类守护] 已安全吸收 Fish.Awake 中抛出的异常: {__exception.Message}");
                return null;
            }
            return null;
        }
    }

    // ==================== Post-Teleport 传送落地自复活自愈 ====================
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class Player_Teleport_Patch
    {
        /// <summary>
        /// One static flag serves every Player instance. Detection fires on the change from
        /// teleporting to not teleporting.
        /// </summary>
        private static bool s_wasTeleporting = false;
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == null || !__instance.IsPlayer()) return;
            bool isTeleporting = __instance.IsTeleporting();
            if (s_wasTeleporting && !isTeleporting)
            {
                if (OptimizationPlugin.Instance != null && OptimizationPlugin.EnableGhostObjectHealing.Value)
                {
                    OptimizationPlugin.Instance.StartCoroutine(DelayReviveRoutine());
                }
            }
            s_wasTeleporting = isTeleporting;
        }
        private static IEnumerator DelayReviveRoutine()
        {
            // Waits two seconds after landing before healing, so the arrival area has time to
            // load.
            yield return new WaitForSeconds(2.0f);
            GhostObjectHealer.ResurrectGhostObjects("传送降落自动唤醒");
        }
    }

    // ==================== Game 传送门联机同步与死循环拦截 ====================
    [HarmonyPatch(typeof(Game))]
    internal static class Portal_SafeConnection_Patch
    {
        /// <summary>
        /// One timestamp shared by all portals, so client ZDO requests are limited across the whole
        /// game, not per portal.
        /// </summary>
        private static float s_lastClientSyncRequestTime = 0f;

        /// <summary>
        /// When enabled, this prefix always returns false, so it fully replaces the original
        /// search. It keeps portals other than skip that have a valid uid, an exactly equal tag and
        /// no portal connection.
        /// </summary>
        [HarmonyPatch("FindRandomUnconnectedPortal")]
        [HarmonyPrefix]
        private static bool FindRandomUnconnectedPortal_Prefix(List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
        {
            if (!OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value) return true;

            // A caller with a null or None uid never gets a partner, which prevents links to a 0:0
            // id.
            if (skip == null || skip.m_uid.IsNone())
            {
                __result = null;
                return false;
            }

            var unconnectedList = new List<ZDO>();
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO zdo = portals[i];
                if (zdo == null || zdo == skip) continue;

                if (zdo.m_uid.IsNone())
                {
                    continue;
                }

                string zdoTag = zdo.GetString(ZDOVars.s_tag, string.Empty);
                if (zdoTag == tag)
                {
                    if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                    {
                        unconnectedList.Add(zdo);
                    }
                }
            }

            if (unconnectedList.Count > 0)
            {
                // Random.Range with int arguments excludes the maximum, so every index from 0 to
                // Count-1 can be chosen.
                __result = unconnectedList[UnityEngine.Random.Range(0, unconnectedList.Count)];
                return false;
            }
            else
            {
                __result = null;
                return false;
            }
        }

        /// <summary>
        /// Skips SetConnection entirely for a null ZDO or one whose uid is None. All other calls go
        /// through unchanged.
        /// </summary>
        [HarmonyPatch("SetConnection", typeof(ZDO), typeof(ZDOID), typeof(bool))]
        [HarmonyPrefix]
        private static bool SetConnection_Prefix(ZDO zdo, ZDOID target, bool sync)
        {
            if (!OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value) return true;
            if (zdo == null || zdo.m_uid.IsNone()) return false;
            return true;
        }

        /// <summary>
        /// Acts only on portals that have a nonzero parent id under either GhostObjectHealer hash.
        /// Unparented portals return early.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortalStatus")]
        [HarmonyPostfix]
        private static void TeleportWorld_UpdatePortalStatus_Postfix(TeleportWorld __instance)
        {
            if (!OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value) return;
            if (__instance == null) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null || zdo.m_uid.IsNone()) return;

            int mbParent = zdo.GetInt(GhostObjectHealer.MbParentIdHash, 0);
            int swivelParent = zdo.GetInt(GhostObjectHealer.SwivelParentIdHash, 0);

            if (mbParent == 0 && swivelParent == 0)
            {
                return;
            }

            // The server claims ownership of the parented portal. A client instead asks ZDOMan for
            // a fresh copy of an unconnected portal's ZDO, at most once every 5 seconds.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            else
            {
                if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                {
                    if (Time.time - s_lastClientSyncRequestTime >= 5.0f)
                    {
                        s_lastClientSyncRequestTime = Time.time;
                        if (ZDOMan.instance != null)
                        {
                            ZDOMan.instance.RequestZDO(zdo.m_uid);
                        }
                    }
                }
            }
        }
    }
    // ==================== ZNetScene ID:0 / CreateObject 幽灵克星补丁 ====================
    [HarmonyPatch(typeof(ZNetScene))]
    internal static class ZNetScene_InvalidZdoGuard_Patch
    {
        /// <summary>
        /// This guard has no config switch and is active whenever the patch was applied.
        /// </summary>
        private static float s_lastSuppressedTime = 0f;
        private static int s_suppressedInvalidCount = 0;

        [HarmonyPatch("CreateObject")]
        [HarmonyPrefix]
        private static bool CreateObject_Prefix(ZDO zdo, ref GameObject __result)
        {
            // A null ZDO or one with a None uid produces no object, and the original CreateObject
            // is skipped.
            if (zdo == null || zdo.m_uid.IsNone())
            {
                __result = null;
                return false;
            }

            int hash = zdo.GetPrefab();
            // Prefab hashes 0 and -1 are rejected. The warning batches these blocks, at most once
            // every 15 seconds, and reports the count since the last warning.
            if (hash == 0 || hash == -1)
            {
                s_suppressedInvalidCount++;
                float now = Time.time;
                if (now - s_lastSuppressedTime >= 15f)
                {
                    OptimizationPlugin.Log.LogWarning($"[系统优化-ZDO保护] 安全拦截了 {s_suppressedInvalidCount} 个无预制件的空壳 ZDO 创建请求（防止刷屏与崩溃）。");
                    s_lastSuppressedTime = now;
                    s_suppressedInvalidCount = 0;
                }
                __result = null;
                return false;
            }

            // A hash that ZNetScene has no prefab for is also refused, without a log entry.
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(hash) == null)
            {
                __result = null;
                return false;
            }

            return true;
        }
    }

    // ==================== ZdoWatcher 大船全量同步节流补丁 ====================
    // Applied by hand in Awake, because its target lives in another mod.
    internal static class ZdoWatcher_RequestAllSync_Throttle_Patch
    {
        /// <summary>
        /// Maps a sender id to the Time.time of its last allowed full sync. Entries are added per
        /// distinct sender and not removed here.
        /// </summary>
        private static readonly Dictionary<long, float> s_lastSyncTimeByPeer = new Dictionary<long, float>();

        /// <summary>
        /// The peer is the RPC's first argument, read through __args so the patch does not depend
        /// on that parameter's name. A peer that already had a full sync within the cooldown is
        /// dropped silently.
        /// </summary>
        private static bool Prefix(object[] __args)
        {
            // When the first argument is not a long, the request passes through unthrottled.
            if (!OptimizationPlugin.EnableRaftSyncThrottling.Value || !(__args[0] is long sender)) return true;
            float now = Time.time;
            // Example: with a 20 second cooldown and a last sync at 100, a request at 115 is
            // dropped and one at 121 is allowed. A dropped request does not move the timestamp.
            if (s_lastSyncTimeByPeer.TryGetValue(sender, out float last) && now - last < OptimizationPlugin.RaftSyncCooldownSeconds.Value)
            {
                return false;
            }
            s_lastSyncTimeByPeer[sender] = now;
            return true;
        }
    }
}
