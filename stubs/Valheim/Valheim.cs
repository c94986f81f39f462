// Stand-in for the game Valheim, which no registry serves: the game classes that the plugin, the
// example and the tests use, each with a plain body that does what the game does with them in one
// process, without a network or a renderer. Methods that the plugin patches and the game calls
// directly are kept from being inlined, so that the patches apply to those calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // ZDO keys and prefab names are hashed to the same number on every run and machine.
    public static int GetStableHashCode(this string text)
    {
        int hash = 5381;
        foreach (char c in text)
        {
            hash = (hash * 33) ^ c;
        }
        return hash;
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0 && ID == 0;
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal = 1
    }
}

// A networked object's data: the world keeps it while the object's GameObject comes and goes.
public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public void Set(int hash, string value) => m_strings[hash] = value;

    public void Set(int hash, int value) => m_ints[hash] = value;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    private static readonly long s_sessionID = DateTime.Now.Ticks;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // A client asks the server to send it this ZDO again; here the request is printed.
    public void RequestZDO(ZDOID id)
    {
        Console.WriteLine("[ZDOMan] RequestZDO " + id);
    }

    // The ZDOs of the zones within area of the sector, and those a further distantArea out.
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int distance = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (distance <= area) sectorObjects.Add(zdo);
            else if (distance <= area + distantArea) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public int m_activeArea = 2;

    private void Awake()
    {
        instance = this;
    }

    // Zones are 64 m squares centred on multiples of 64.
    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    public bool IsServer() => m_isServer;

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    }
}

public class ZNetView : MonoBehaviour
{
    // The scene hands the ZDO to the view of the object that it is about to make.
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    // Inactive GameObjects that CreateObject copies.
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash)
    {
        return m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        GameObject instance = UnityEngine.Object.Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition());
        m_instances[zdo] = instance.GetComponent<ZNetView>();
        return instance;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine($"[HUD {type}] {text}");
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
    }

    public bool IsPlayer() => true;

    public bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos)
    {
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    // The game waits for the destination to load; here a teleport takes one second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer >= 1f)
        {
            transform.position = m_teleportTargetPos;
            m_teleporting = false;
        }
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }
}

public class GuiInputField
{
    public string text = "";
}

// The chat window: Return submits the typed line.
public class Terminal : MonoBehaviour
{
    public GuiInputField m_input = new GuiInputField();

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) && m_input.text != "") InputText();
    }

    // A line that nothing consumed is said in chat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void InputText()
    {
        Console.WriteLine("[Chat] " + m_input.text);
        m_input.text = "";
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public int m_stack = 1;
        public Vector2i m_gridPos;
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
        {
            Debug.LogError($"Trying to add item to occupied slot {x}, {y}");
            return false;
        }
        item.m_stack = amount;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }
}

public class MagicaCloth : MonoBehaviour
{
}

public class PlayerClothWindShelter : MonoBehaviour
{
    private MagicaCloth m_cloth;

    // The shelter turns on its cloth, so a piece of gear without one throws here.
    private void Awake()
    {
        m_cloth = GetComponent<MagicaCloth>();
        m_cloth.enabled = true;
    }
}

public class Fish : MonoBehaviour
{
    private ZNetView m_nview;

    // A fish reads its state from its network view, so one set up without it throws here.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        enabled = m_nview.IsValid();
    }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        List<ZDO> candidates = portals.FindAll(portal => portal != skip && portal.GetString(ZDOVars.s_tag) == tag && portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
        return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetConnection(ZDO zdo, ZDOID target, bool sync)
    {
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
    }
}

public class TeleportWorld : MonoBehaviour
{
    internal bool m_hadTarget;

    private void Update()
    {
        UpdatePortalStatus();
    }

    // Lit when connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortalStatus()
    {
        ZNetView nview = GetComponent<ZNetView>();
        m_hadTarget = nview != null && nview.IsValid() && !nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
    }
}
