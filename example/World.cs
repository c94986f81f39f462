using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimOptimization;

namespace Example
{
    /// <summary>
    /// The host's part: the small world that the game would have loaded, the other mods that
    /// BepInEx would have loaded from its plugins folder, then the plugin itself.
    /// </summary>
    public class World
    {
        public Terminal Chat;
        public readonly List<ZDO> Pieces = new List<ZDO>();
        public GameObject PluginObject;
        private static readonly MethodInfo s_createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject");

        public static World Start()
        {
            var world = new World();
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            scene.m_prefabs.Add(Prefab("portal_wood", typeof(ZNetView), typeof(TeleportWorld)));
            scene.m_prefabs.Add(Prefab("bed", typeof(ZNetView)));
            new GameObject("Hud").AddComponent<MessageHud>();
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            world.Chat = new GameObject("Chat").AddComponent<Terminal>();

            // A few pieces near the player, made by the scene as the game makes them.
            world.Pieces.Add(ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), "portal_wood".GetStableHashCode()));
            world.Pieces.Add(ZDOMan.instance.CreateNewZDO(new Vector3(-3f, 0f, 4f), "bed".GetStableHashCode()));
            world.Pieces.Add(ZDOMan.instance.CreateNewZDO(new Vector3(2f, 0f, -6f), "bed".GetStableHashCode()));
            GameObject lostBed = null;
            foreach (ZDO piece in world.Pieces)
            {
                lostBed = CreateObject(piece);
            }
            // The last bed's object is lost while the scene's entry for it stays, as after a raft moves.
            Object.Destroy(lostBed);

            foreach (string mod in new[] { "Seasonality", "ZdoWatcher", "PotalMapRaftAdapter" })
            {
                Assembly.Load(mod);
            }
            world.PluginObject = new GameObject("BepInEx_Manager");
            world.PluginObject.AddComponent<OptimizationPlugin>();
            return world;
        }

        // The scene makes a ZDO's object as the game does (CreateObject is private in the game).
        public static GameObject CreateObject(ZDO zdo)
        {
            return (GameObject)s_createObject.Invoke(ZNetScene.instance, new object[] { zdo });
        }

        private static GameObject Prefab(string name, params System.Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            foreach (System.Type component in components)
            {
                prefab.AddComponent(component);
            }
            return prefab;
        }

        // About one second of frames, with the keys pressed in the first.
        public void RunSecond(params KeyCode[] keysDown)
        {
            Engine.RunFrame(0.02f, keysDown);
            for (int frame = 1; frame < 50; frame++)
            {
                Engine.RunFrame(0.02f);
            }
        }

        public void Type(string line)
        {
            Chat.m_input.text = line;
            RunSecond(KeyCode.Return);
        }
    }
}
