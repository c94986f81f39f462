using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimOptimization
{
    /// <summary>
    /// Beds, portals and pieces in the player's area whose ZDO stayed while their object went
    /// missing or became unusable (after a raft move, a zone change or a teleport) are made again.
    /// </summary>
    internal static class GhostObjectHealer
    {
        // The ZDO keys under which the raft mod records a piece's raft parent and swivel parent.
        public static readonly int MbParentIdHash = "MBParentId".GetStableHashCode();
        public static readonly int SwivelParentIdHash = "SwivelParentId".GetStableHashCode();

        /// <summary>
        /// Returns how many objects were made again. Callers check EnableGhostObjectHealing.
        /// </summary>
        public static int ResurrectGhostObjects(string reason)
        {
            int revived = 0;
            if (ZNetScene.instance == null || ZDOMan.instance == null || ZNet.instance == null) return 0;
            try
            {
                FieldInfo instancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
                var instances = instancesField.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
                // CreateObject is private in the game. Calling it through reflection keeps the
                // CreateObject guard in force.
                MethodInfo createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject");

                // The active area around the reference position, gathered as the game's scene does.
                var areaObjects = new List<ZDO>();
                Vector2i zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                ZDOMan.instance.FindSectorObjects(zone, ZoneSystem.instance.m_activeArea, 0, areaObjects);

                foreach (ZDO zdo in areaObjects)
                {
                    if (zdo.m_uid.IsNone() || ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null) continue;

                    // A ZDO is a ghost when no live view of the scene still has it: no entry, a
                    // destroyed view, or a view that lost its ZDO.
                    if (instances.TryGetValue(zdo, out ZNetView view) && view && view.GetZDO() == zdo) continue;

                    // The stale entry and any leftover object go before the scene makes it again.
                    instances.Remove(zdo);
                    if (view) UnityEngine.Object.Destroy(view.gameObject);
                    if (createObject.Invoke(ZNetScene.instance, new object[] { zdo }) != null)
                    {
                        revived++;
                    }
                }
                OptimizationPlugin.Log.LogInfo($"[系统优化-幽灵自愈] 已唤醒重塑 {revived} 个假死失联的床/传送门/建筑（触发源: {reason}）");
            }
            catch (Exception ex)
            {
                OptimizationPlugin.Log.LogWarning("[系统优化-幽灵自愈] 执行幽灵建筑自愈时跳过: " + ex.Message);
            }
            return revived;
        }
    }
}
