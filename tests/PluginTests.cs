// The real plugin, created, woken and driven by the example host, patched by Harmony.
using System.Diagnostics;
using PortalUniversal;
using UnityEngine;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// A sits at the origin and B at (100,30,200), both facing yaw 0 with exit distance 2. Here
    /// puts the player on A.
    /// </summary>
    private const string A = "portal 0 0 0 0 2 A", B = "portal 100 30 200 0 2 B", Here = "at 0 0 0";
    /// <summary>
    /// One host serves every test, so the plugin is woken and its config bound once per run. This
    /// shared state works because xUnit runs a class's tests one at a time and builds a new
    /// PluginTests for each test.
    /// </summary>
    private static readonly Host host = new();
    private static readonly StringWriter output = new();

    public PluginTests()
    {
        // Plugin and stub both print through Console, so redirecting it lets Do capture everything
        // a command caused.
        Console.SetOut(output);
        host.World();
        // "wait 3" lets a post-jump block left by an earlier test run out, and "close" ends any
        // choosing carried over in the plugin's static state.
        Do("on", "close", "wait 3");
    }

    // Runs the commands through the host and returns what they printed.
    private static string Do(params string[] lines)
    {
        // Cleared first, so the result holds only these commands' output.
        output.GetStringBuilder().Clear();
        foreach (string line in lines) host.Run(line);
        return output.ToString();
    }

    // What entering gate A prints, in a new world with gate B and the setup commands.
    private static string Enter(params string[] setup)
    {
        host.World();
        // Enter then goes into A, because the player stands on it.
        return Do([A, B, Here, "close", .. setup, "enter"]);
    }

    // Runs the example program in dir, fed the commands.
    private static string Example(string dir, string commands)
    {
        // Runs the built example assembly in a new process, so a fresh plugin binds its config
        // from the file under dir.
        var start = new ProcessStartInfo("dotnet", typeof(Host).Assembly.Location)
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process run = Process.Start(start)!;
        run.StandardInput.Write(commands);
        // Closing standard input ends the host's read loop, so the process exits and ReadToEnd
        // returns.
        run.StandardInput.Close();
        string text = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return text;
    }

    [Fact]
    public void J1_Load_binds_Ligado_from_the_config_file_patches_the_game_and_logs()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string cfg = Path.Combine(dir, "BepInEx", "config", "renrivo.PortalUniversal.cfg");
        string session = "portal 0 0 0 0 2 A\nportal 50 0 0 0 2 B\nat 0 0 0\nenter\nmap\n";
        string text = Example(dir, session);
        Assert.Contains("Portal Universal 1.0.4", text);
        Assert.Contains("Selecione o portal no mapa.", text);
        Assert.Contains("Não muda o nome.", File.ReadAllText(cfg));
        Assert.Contains("Ligado = True", File.ReadAllText(cfg));
        // The next run's Bind reads false from this file, so entering falls through to the game's
        // teleport and "map" lists no markers.
        File.WriteAllText(cfg, "[Geral]\nLigado = false\n");
        text = Example(dir, session);
        Assert.Contains("game's own teleport", text);
        Assert.DoesNotContain("marker", text);
    }

    [Fact]
    public void J2_Each_listed_portal_gets_one_marker_synced_at_most_once_a_second()
    {
        // The "wait 1" frame syncs A's marker. B is added in that same instant, so it is not
        // synced until a second later.
        Do(A, "wait 1", B);
        Assert.Single(Minimap.instance.m_pins);
        Do("wait 1");
        Assert.Equal(["A", "B"], Minimap.instance.m_pins.Select(pin => pin.m_name));
        Assert.All(Minimap.instance.m_pins, pin => Assert.True(pin.m_doubleSize && pin.m_type == Minimap.PinType.Icon3));
        Do("remove 1", "wait 1");
        Assert.Equal("B", Assert.Single(Minimap.instance.m_pins).m_name);
        // The fresh Minimap starts with no pins, and the next sync a second later puts B's marker
        // on it.
        Minimap.instance = new Minimap();
        Do("wait 1");
        Assert.Single(Minimap.instance.m_pins);
    }

    [Fact]
    public void Markers_follow_position_and_tag_name_a_blank_tag_Portal_and_count_a_gate_listed_twice_once()
    {
        // The second gate has no tag words, so its tag is empty and its marker is named Portal.
        Do(A, "portal 50 0 0 0 2", "wait 1");
        Assert.Equal("Portal", Minimap.instance.m_pins[1].m_name);
        // Lists gate 1 a second time and moves it without a command; the sync still keeps two
        // markers and moves A's to (5,0,5) under its new tag.
        ZDOMan.instance.m_portals.Add(host.gates[0].zdo);
        host.gates[0].zdo.m_position = new Vector3(5f, 0f, 5f);
        Do("tag 1 Casa", "wait 1");
        Assert.Equal(2, Minimap.instance.m_pins.Count);
        Assert.Equal("Casa (5.00, 0.00, 5.00)", Minimap.instance.m_pins[0].m_name + " " + Minimap.instance.m_pins[0].m_pos);
    }

    [Fact]
    public void J3_Off_removes_the_markers_ends_choosing_and_gives_back_the_game_teleport()
    {
        Do(A, B, Here, "enter");
        Assert.True(Plugin.Escolhendo);
        Do("off");
        Assert.Empty(Minimap.instance.m_pins);
        Assert.False(Plugin.Escolhendo);
        Assert.Contains("game's own teleport", Do("enter"));
    }

    [Fact]
    public void J4_Entering_opens_the_large_map_centred_on_the_player()
    {
        string text = Do(A, B, "at 1 0 1", "enter");
        Assert.Contains("map centred on (1.00, 0.00, 1.00)", text);
        Assert.Contains("Center: Selecione o portal no mapa.", text);
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.True(Plugin.Escolhendo);
    }

    [Fact]
    public void Entering_is_blocked_by_NoPortals_a_boss_or_an_item_unless_the_gate_allows_all_items()
    {
        void Blocked(string message, params string[] setup)
        {
            string text = Enter(setup);
            Assert.Contains("Center: " + message, text);
            Assert.DoesNotContain("map Large", text);
        }
        Blocked("$msg_blocked", "key NoPortals");
        // NoBossPortals blocks when a boss event is running or activeBosses holds a value above 0;
        // the case with 0 below passes.
        Blocked("$msg_blockedbyboss", "key NoBossPortals", "boss event");
        Blocked("$msg_blockedbyboss", "key NoBossPortals", "key activeBosses 30");
        Blocked("$msg_noteleport", "ore");
        Assert.Contains("map Large", Enter("key NoBossPortals", "key activeBosses 0"));
        host.World();
        Do(A, B, Here, "ore");
        // An allow-all-items gate lets the ore carrier through.
        host.gates[0].world.m_allowAllItems = true;
        Assert.Contains("map Large", Do("enter"));
    }

    [Fact]
    public void With_no_other_portal_the_map_stays_closed()
    {
        string text = Do(A, Here, "enter");
        Assert.Contains("Center: Não tem outro portal.", text);
        Assert.DoesNotContain("map Large", text);
        Assert.False(Plugin.Escolhendo);
    }

    [Fact]
    public void Other_players_and_worlds_without_a_map_get_the_game_teleport()
    {
        // The extra word makes a new, non-local Player enter.
        Assert.Contains("game's own teleport", Do(A, B, Here, "enter other"));
        Assert.Contains("game's own teleport", Do("nomap", "enter"));
        Assert.False(Plugin.Escolhendo);
    }

    [Fact]
    public void Entering_does_nothing_for_2_seconds_after_a_jump_or_while_teleporting()
    {
        // The click jumps at t=0, so entering at t=1.9 prints nothing at all, not even the game's
        // teleport. At t=2.4 the teleporting flag still holds it back, and clearing the flag lets
        // enter through.
        Do(A, B, Here, "enter", "click 100 200", "wait 1.9");
        Assert.Equal("", Do("enter"));
        Player.m_localPlayer.m_teleporting = true;
        Assert.Equal("", Do("wait 0.5", "enter"));
        Player.m_localPlayer.m_teleporting = false;
        Assert.Contains("map Large", Do("enter"));
    }

    [Fact]
    public void J5_Clicking_a_marker_sends_the_player_to_its_exit_point()
    {
        Do(A, B, Here, "enter");
        // (103,199) is about 3.2 from B's marker at world (100,200), so B is chosen. The player
        // lands at B plus 2 forward along yaw 0 (+z) and 1 up: (100,31,202).
        string text = Do("click 103 199");
        Assert.Contains("player lands at (100.00, 31.00, 202.00)", text);
        Assert.Contains("stat PortalsUsed +1", text);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.False(Plugin.Escolhendo);
    }

    [Fact]
    public void The_exit_point_follows_the_target_facing_at_the_entered_gate_distance_under_half_falling_back_to_2()
    {
        // B faces yaw 90, so forward is +x, and A's exit distance 3 gives (103,31,200).
        Do("portal 0 0 0 0 3 A", "portal 100 30 200 90 2 B", Here, "enter");
        Assert.Contains("player lands at (103.00, 31.00, 200.00)", Do("click 100 200"));
        host.World();
        // "wait 2" ends the block from the first jump. With A's exit distance 0.2, the offset
        // becomes 2: (102,31,200).
        Do("portal 0 0 0 0 0.2 A", "portal 100 30 200 90 2 B", Here, "wait 2", "enter");
        Assert.Contains("player lands at (102.00, 31.00, 200.00)", Do("click 100 200"));
    }

    [Fact]
    public void A_click_takes_the_marker_within_the_pin_radius_never_below_8()
    {
        Do(A, B, Here, "enter");
        // The radius of 1 counts as 8. (100,209) is 9 from B and misses, while (100,193) is 7 away
        // and hits.
        Minimap.instance.PinInteractRadius = 1f;
        Assert.Contains("Center: Clique na marca do portal.", Do("click 100 209"));
        Assert.True(Plugin.Escolhendo);
        Assert.Contains("player lands", Do("click 100 193"));
    }

    [Fact]
    public void A_gate_gone_since_the_last_sync_loses_its_marker_when_chosen()
    {
        // B is unlisted in the same instant, with no sync between, so its marker remains until the
        // click finds the gate gone.
        Do(A, B, Here, "enter", "remove 2");
        Assert.Contains("Center: Esse portal sumiu.", Do("click 100 200"));
        Assert.Equal("A", Assert.Single(Minimap.instance.m_pins).m_name);
    }

    [Fact]
    public void The_gate_entered_or_one_within_4_is_not_a_destination()
    {
        // From (5,0,0) the player enters A, the nearest gate, and clicking A is refused. After
        // moving to (18,0,0), C at (20,0,0) is 2 away and is refused as well.
        Do(A, B, "portal 20 0 0 0 2 C", "at 5 0 0", "enter");
        Assert.Contains("Center: Você já está neste portal.", Do("click 0 0"));
        Assert.Contains("Center: Você já está neste portal.", Do("at 18 0 0", "click 20 0"));
        Assert.True(Plugin.Escolhendo);
    }

    [Fact]
    public void A_failed_jump_keeps_choosing_on()
    {
        Do(A, B, Here, "enter");
        // TeleportTo refuses while the flag is set, so the jump fails.
        Player.m_localPlayer.m_teleporting = true;
        Assert.DoesNotContain("player lands", Do("click 100 200"));
        Assert.True(Plugin.Escolhendo);
    }

    [Fact]
    public void J6_Double_clicks_do_nothing_while_choosing_or_half_a_second_after_a_jump()
    {
        Assert.Contains("game's own double click", Do("dblclick 0 0"));
        Do(A, B, Here, "enter");
        Assert.Equal("", Do("dblclick 0 0"));
        // The double click 0.4 seconds after the jump is swallowed; after "wait 0.2" below, at 0.6
        // seconds, the game handles it again.
        Do("click 100 200", "wait 0.4");
        Assert.Equal("", Do("dblclick 0 0"));
        Assert.Contains("game's own double click", Do("wait 0.2", "dblclick 0 0"));
    }

    [Fact]
    public void J7_Closing_the_map_ends_choosing_and_a_click_is_the_game_own_again()
    {
        // Closing the map ends choosing, so the next click goes to the game's own handler.
        Do(A, B, Here, "enter", "close");
        Assert.False(Plugin.Escolhendo);
        Assert.Contains("game's own click", Do("click 100 200"));
    }
}
