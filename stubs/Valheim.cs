// Stand-in for the game's types that the plugin and the example host use: world state in plain
// fields the host sets, and what the game would show printed to the console. Not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID();
    private readonly uint id;

    public ZDOID(uint id) { this.id = id; }
}

public static class ZDOVars
{
    /// <summary>
    /// String.GetHashCode can differ between .NET processes, unlike the stable hash the game uses
    /// for this key; here, lookups match only within one run.
    /// </summary>
    public static readonly int s_tag = "tag".GetHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public Quaternion m_rotation;
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public void Set(int hash, string value) { strings[hash] = value; }

    public string GetString(int hash, string defaultValue)
    {
        string value;
        return strings.TryGetValue(hash, out value) ? value : defaultValue;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDO> m_portals = new List<ZDO>();

    public List<ZDO> GetPortalList() { return m_portals; }
}

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();

    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.ContainsKey(key); }
    public bool GetGlobalKey(GlobalKeys key, out float value) { return m_globalKeys.TryGetValue(key, out value); }
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    public string m_bossEvent;

    public string GetBossEvent() { return m_bossEvent; }
}

public enum PlayerStatType { PortalsUsed }

public class Game
{
    public static Game instance;
    public static bool m_noMap;

    public void IncrementPlayerStat(PlayerStatType stat, float amount, bool showMessage)
    {
        Console.WriteLine("stat " + stat + " +" + amount);
    }
}

public static class ZInput
{
    public static Vector3 pointerPosition;
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_teleporting;
    // Carries an item that may not pass portals.
    public bool m_noTeleportItem;

    public bool IsTeleporting() { return m_teleporting; }
    public bool IsTeleportable(bool allowAllItems) { return allowAllItems || !m_noTeleportItem; }

    /// <summary>
    /// Moves the player at once and ignores rot and distantTeleport. The game's TeleportTo instead
    /// starts a timed teleport and sets the teleporting flag itself.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        transform.position = pos;
        Console.WriteLine("player lands at " + pos);
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        Console.WriteLine(type + ": " + msg);
    }
}

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player) { Console.WriteLine("game's own teleport"); }
}

public class Minimap
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_doubleSize;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    public float PinInteractRadius { get; set; } = 10f;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) { m_mode = mode; Console.WriteLine("map " + mode); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() { Console.WriteLine("game's own click"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() { Console.WriteLine("game's own double click"); }

    private void CenterMap(Vector3 centerPoint) { Console.WriteLine("map centred on " + centerPoint); }

    // The pointer's x and y are read as world x and z.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos) { return new Vector3(mousePos.x, 0f, mousePos.y); }

    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData closest = null;
        foreach (PinData pin in m_pins)
        {
            float d = Vector3.Distance(pin.m_pos, pos);
            if (d < radius) { radius = d; closest = pin; }
        }
        return closest;
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public static readonly PlatformUserID None = new PlatformUserID();
    }
}
