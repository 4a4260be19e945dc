// The example host: does what the game and the mod loader do for the plugin, then reads commands,
// one a line, from standard input; one frame passes after each (see README.md).
using System.Globalization;
using System.Reflection;
using PortalUniversal;
using UnityEngine;

// Makes one Host and feeds it each line of standard input until the input ends. Host.Run parses a
// command, changes the stubbed world, then calls the plugin's private Update, so every command
// line is one frame. The host keeps its own numbered gate list, but the game's portal list decides
// which gates exist. Removing a gate therefore hides it from entering and from the plugin while
// the numbers of the other gates stay the same.
var host = new Host();
for (string? line; (line = Console.ReadLine()) != null;) host.Run(line);

public class Host
{
    /// <summary>
    /// Awake and Update are private instance methods, so they are found by reflection and called by
    /// name, as Unity would call them.
    /// </summary>
    private const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Static and never reset, so ids keep rising across World() resets and no two gates in one
    /// process share a ZDOID.
    /// </summary>
    private static uint lastId;
    // Gates by number, from 1; a destroyed gate keeps its number.
    public readonly List<(ZDO zdo, TeleportWorld world)> gates = new();
    private readonly Plugin plugin = new();

    // Makes the world and the local player, then wakes the plugin as Unity does.
    public Host()
    {
        World();
        typeof(Plugin).GetMethod("Awake", Own)!.Invoke(plugin, null);
    }

    // The world's singletons and the local player, made anew.
    public void World()
    {
        ZDOMan.instance = new ZDOMan();
        Minimap.instance = new Minimap();
        ZoneSystem.instance = new ZoneSystem();
        RandEventSystem.instance = new RandEventSystem();
        Game.instance = new Game();
        Game.m_noMap = false;
        Player.m_localPlayer = new Player();
        // Only the gate list restarts, so the next gate is number 1 again while its ZDOID keeps
        // counting from lastId.
        gates.Clear();
    }

    public void Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        Vector3 At(int i) => new(F(i), F(i + 1), F(i + 2));
        // Gate numbers are 1-based, so "tag 2 Casa" changes gates[1].
        ZDO Gate(int i) => gates[int.Parse(a[i]) - 1].zdo;
        switch (a.Length > 0 ? a[0] : "")
        {
            case "portal":
                // The form is portal x y z yaw exitDistance words. For example, "portal 100 30 200
                // 90 2 B" puts B at (100,30,200) turned 90 degrees about y, with exit distance 2.
                // The tag is every word from the seventh on, or empty when there are none.
                var zdo = new ZDO { m_uid = new ZDOID(++lastId), m_position = At(1), m_rotation = Quaternion.Euler(0f, F(4), 0f) };
                zdo.Set(ZDOVars.s_tag, string.Join(' ', a[6..]));
                ZDOMan.instance.m_portals.Add(zdo);
                gates.Add((zdo, new TeleportWorld { m_exitDistance = F(5) }));
                break;
            case "tag": Gate(1).Set(ZDOVars.s_tag, string.Join(' ', a[2..])); break;
            case "remove": ZDOMan.instance.m_portals.Remove(Gate(1)); break;
            case "at": Player.m_localPlayer.transform.position = At(1); break;
            case "enter":
                Vector3 pos = Player.m_localPlayer.transform.position;
                // Picks the nearest gate still in the game's list; when two are equally near, the
                // first in host order wins. Any extra word makes a fresh Player enter instead of
                // the local one.
                gates.Where(g => ZDOMan.instance.m_portals.Contains(g.zdo))
                    .MinBy(g => Vector3.Distance(g.zdo.GetPosition(), pos)).world
                    ?.Teleport(a.Length > 1 ? new Player() : Player.m_localPlayer);
                break;
            case "click" or "dblclick":
                ZInput.pointerPosition = new Vector3(F(1), F(2), 0f);
                if (a[0] == "click") Minimap.instance.OnMapLeftClick(); else Minimap.instance.OnMapDblClick();
                break;
            case "close": Minimap.instance.SetMapMode(Minimap.MapMode.Small); break;
            case "wait": Time.time += F(1); break;
            // A key given without a value stores 0. The stub counts a key as set when it is
            // present, so "key NoPortals" turns NoPortals on.
            case "key": ZoneSystem.instance.m_globalKeys[Enum.Parse<GlobalKeys>(a[1])] = a.Length > 2 ? F(2) : 0f; break;
            case "boss": RandEventSystem.instance.m_bossEvent = a[1]; break;
            case "ore": Player.m_localPlayer.m_noTeleportItem = true; break;
            case "nomap": Game.m_noMap = true; break;
            case "on": Plugin.Ligado.Value = true; break;
            case "off": Plugin.Ligado.Value = false; break;
            case "map":
                Console.WriteLine("map " + Minimap.instance.m_mode);
                foreach (Minimap.PinData pin in Minimap.instance.m_pins) Console.WriteLine("  marker " + pin.m_name + " " + pin.m_pos);
                break;
            default: Console.WriteLine("unknown command: " + line); break;
        }
        // Runs after every line, unknown commands included, so time and state checks in the plugin
        // see one frame per command.
        typeof(Plugin).GetMethod("Update", Own)!.Invoke(plugin, null);
    }
}
