/*
 * Runs the collectibles script the way ScriptHookVDotNet would, checking the blips it leaves in
 * the world and the INI file it writes back. Each test first gets a fresh random temporary working
 * directory and may write a starting INI into it. It then builds a ScriptHost over the script's
 * assembly, which resets the shared static world and LemonUI pools, and goes on to press keys,
 * move the player, waypoint and peds, and tick frames. Menus are driven only by key sequences, so
 * the expected counts and INI values depend on the row order of each menu and on menus keeping
 * their selected row between visits.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

// The game world and the working directory are one per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job of the script, driven as ScriptHookVDotNet drives it: keys, frames and the world
public class JobTests : IDisposable
{
    /// <summary>
    /// A relative path, so it resolves against the per-test working directory that the constructor
    /// sets.
    /// </summary>
    private const string IniPath = @"scripts\CollectiblesManager.ini";
    /// <summary>
    /// Captured before the constructor body changes directory, so that Dispose can put it back.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// Set only by Start, so every test must call Start before Press or any Tick.
    /// </summary>
    private ScriptHost _host;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty directory and no
    /// INI unless Start writes one.
    /// </summary>
    public JobTests()
    {
        string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(directory);
        Directory.SetCurrentDirectory(directory);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousDirectory);
    }

    /// <summary>
    /// With ini null no file is written, and J2 shows that the script then starts with no group
    /// enabled. The 16 ms frame lets anything the script does in its first Tick happen before the
    /// test inspects the world.
    /// </summary>
    private void Start(string ini = null)
    {
        if (ini != null) File.WriteAllText(IniPath, ini);
        _host = new ScriptHost(typeof(InGameMenu).Assembly);
        _host.Tick(16);
    }

    private void Press(params Keys[] keys)
    {
        // Each key is a full ScriptHost press: the KeyDown handlers run, then a zero-length frame
        // hands the key to the menus, so game time does not advance.
        foreach (var key in keys) _host.Press(key);
    }

    private static Blip[] Blips(string group)
    {
        // The trailing space makes "Nuclear Waste" match "Nuclear Waste 1" to "Nuclear Waste 30".
        // A species-named live blip such as "Deer" matches no group.
        return World.GetAllBlips().Where(b => b.Name.StartsWith(group + " ")).ToArray();
    }

    private static string Ini(string section, string key)
    {
        string current = null;
        foreach (string line in File.ReadAllLines(IniPath))
        {
            // A minimal INI reader: a line starting with "[" opens a section, and a key matches
            // only as "key=" with no spaces. It returns the first match, or null when the key was
            // never written, which J3 uses to show that nothing was saved.
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
        }
        return null;
    }

    private static Vector3 Offset(Vector3 position, float x)
    {
        // Moves along X only, so the distance from the original point is exactly x; for example,
        // Offset(p, 50f) is 50 m from p.
        return new Vector3(position.X + x, position.Y, position.Z);
    }

    [Fact]
    public void J1_StartLoadsSettingsAndProgressShowsEnabledGroupsAndBuildsMenus()
    {
        Start("[SETTINGS]\nShowOnMinimap=True\n[COLLECTIBLES]\nNuclear Waste=True\nEpsilon Tracts=True\n" +
              "[PROGRESS]\nNuclear Waste=1,3\n");

        // Nuclear Waste has 30 items (see J2); items 1 and 3 are already collected, so 30 - 2 = 28
        // blips.
        Assert.Equal(28, Blips("Nuclear Waste").Length);
        Assert.DoesNotContain(Blips("Nuclear Waste"), b => b.Name == "Nuclear Waste 1" || b.Name == "Nuclear Waste 3");
        Assert.Equal(10, Blips("Epsilon Tracts").Length);
        Assert.Empty(Blips("Hidden Packages"));
        // With ShowOnMinimap=True, no blip is short-range, so every blip shows on the minimap at
        // any distance.
        Assert.All(World.GetAllBlips(), b => Assert.False(b.IsShortRange));

        // Main Menu → Collectibles holds Nuclear Waste ticked; Collected → Nuclear Waste holds item 1 ticked
        Press(Keys.F10, Keys.Enter, Keys.Enter);
        // F10 opens the main menu, the first Enter enters Collectibles (row 0), and the second
        // Enter unticks Nuclear Waste (its row 0).
        Assert.Empty(Blips("Nuclear Waste"));
        // Enter re-ticks the group, Back returns to the main menu, Down moves to Collected, and
        // two Enters reach item 1. The last Enter unticks item 1, so progress goes from "1,3" to
        // "3".
        Press(Keys.Enter, Keys.Back, Keys.Down, Keys.Enter, Keys.Enter, Keys.Enter);
        Assert.Equal("3", Ini("PROGRESS", "Nuclear Waste"));
    }

    [Fact]
    public void J2_MenuKeyOpensAndClosesMainMenuWithSelectSound()
    {
        Start();

        // With the menu closed, a menu key reaches nothing, so no sound is played.
        Press(Keys.Enter);
        Assert.Null(Game.LastSoundPlayed);
        Press(Keys.F10);
        Assert.Equal("SELECT", Game.LastSoundPlayed);
        // This F10 closes the menu, so both Enters reach no menu. With no INI, no group is on, so
        // no blip exists.
        Press(Keys.F10, Keys.Enter, Keys.Enter);
        Assert.Empty(World.GetAllBlips());

        Press(Keys.F10, Keys.Enter, Keys.Enter);
        // There is no saved progress, so all 30 items get a blip.
        Assert.Equal(30, Blips("Nuclear Waste").Length);
    }

    [Fact]
    public void J3_TickingGroupsShowsAndRemovesBlipsShiftFollowsAndCompleteGroupIsGreyed()
    {
        Start("[PROGRESS]\nNuclear Waste=2\nEpsilon Tracts=1,2,3,4,5,6,7,8,9,10\n");
        Press(Keys.F10, Keys.Enter);

        // In Collectibles the rows run Nuclear Waste, Hidden Packages, Peyote Plants, Spaceship
        // Parts, …, with Epsilon Tracts at row 5. All 10 tracts are already collected, so Enter
        // there changes nothing and no key is written.
        Press(Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        Assert.Empty(Blips("Epsilon Tracts"));
        Assert.Null(Ini("COLLECTIBLES", "Epsilon Tracts"));

        // Three Ups from row 5 reach Peyote Plants (row 2). The test expects Shift+Enter to tick
        // rows 0 to 2 and to write Spaceship Parts below them as False.
        Press(Keys.Up, Keys.Up, Keys.Up, Keys.Shift | Keys.Enter);
        // Nuclear Waste shows 30 minus collected item 2, so 29 blips.
        Assert.Equal(29, Blips("Nuclear Waste").Length);
        Assert.Equal(13, Blips("Hidden Packages").Length);
        Assert.Equal(27, Blips("Peyote Plants").Length);
        Assert.Empty(Blips("Spaceship Parts"));
        Assert.Equal(new[] { "True", "True", "True", "False" },
            new[] { "Nuclear Waste", "Hidden Packages", "Peyote Plants", "Spaceship Parts" }
                .Select(g => Ini("COLLECTIBLES", g)));

        // Up moves to Hidden Packages, and Enter unticks only that group, leaving Nuclear Waste's
        // 29 blips.
        Press(Keys.Up, Keys.Enter);
        Assert.Empty(Blips("Hidden Packages"));
        Assert.Equal(29, Blips("Nuclear Waste").Length);
        Assert.Equal("False", Ini("COLLECTIBLES", "Hidden Packages"));
    }

    [Fact]
    public void J4_TickingCollectedItemsRemovesBlipsShiftFollowsAndProgressIsSaved()
    {
        Start("[COLLECTIBLES]\nNuclear Waste=True\n");
        Press(Keys.F10, Keys.Down, Keys.Enter, Keys.Enter);

        // Two Downs reach item 3, and Shift+Enter is expected to tick items 1 to 3, so 30 - 3 = 27
        // blips.
        Press(Keys.Down, Keys.Down, Keys.Shift | Keys.Enter);
        Assert.Equal(27, Blips("Nuclear Waste").Length);
        Assert.Equal("1,2,3", Ini("PROGRESS", "Nuclear Waste"));

        // Enter on the same item 3 unticks it, so its blip returns and progress drops back to
        // "1,2".
        Press(Keys.Enter);
        Assert.Contains(Blips("Nuclear Waste"), b => b.Name == "Nuclear Waste 3");
        Assert.Equal("1,2", Ini("PROGRESS", "Nuclear Waste"));

        // Wildlife Photographs, last in Collected, is saved by animal name
        Press(Keys.Back, Keys.Up, Keys.Enter, Keys.Down, Keys.Enter);
        Assert.Equal("West Highland Terrier", Ini("PROGRESS", "Wildlife Photographs"));
    }

    [Fact]
    public void J4_CompletingGroupUnticksAndGreysItUntilOneItemIsUnticked()
    {
        Start("[COLLECTIBLES]\nEpsilon Tracts=True\n[PROGRESS]\nEpsilon Tracts=1,2,3,4,5,6,7,8,9\n");
        // Only item 10 is uncollected, so one blip remains.
        Assert.Single(Blips("Epsilon Tracts"));

        // Collected → Epsilon Tracts → 10
        Press(Keys.F10, Keys.Down, Keys.Enter);
        // Up from item 1 wraps to item 10, and ticking it completes the group.
        Press(Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.Up, Keys.Enter);
        Assert.Empty(Blips("Epsilon Tracts"));
        Assert.Equal("False", Ini("COLLECTIBLES", "Epsilon Tracts"));

        // Collectibles → Epsilon Tracts is greyed out
        Press(Keys.Back, Keys.Back, Keys.Up, Keys.Enter);
        // Enter on the greyed-out row leaves the group False.
        Press(Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        Assert.Equal("False", Ini("COLLECTIBLES", "Epsilon Tracts"));

        // Unticking 10 makes it usable again
        Press(Keys.Back, Keys.Down, Keys.Enter, Keys.Enter, Keys.Enter);
        // Collectibles kept row 5 selected, so the final Enter ticks the now-usable group; only
        // item 10 is left, so one blip appears.
        Press(Keys.Back, Keys.Back, Keys.Up, Keys.Enter, Keys.Enter);
        Assert.Equal("Epsilon Tracts 10", Assert.Single(Blips("Epsilon Tracts")).Name);
        Assert.Equal("True", Ini("COLLECTIBLES", "Epsilon Tracts"));
    }

    [Fact]
    public void J5_SettingsBindKeysAndToggleMinimapAndAutoRemove()
    {
        Start("[COLLECTIBLES]\nNuclear Waste=True\n");
        // Up from row 0 of the main menu wraps to Settings, its last row.
        Press(Keys.F10, Keys.Up, Keys.Enter);

        // Enter on the first Settings row waits for a key, and F9 becomes the open-menu key.
        Press(Keys.Enter, Keys.F9);
        // The remove-blip key keeps NumPad0, because Escape, pressed where a key would be bound,
        // is not taken as the new key.
        Press(Keys.Down, Keys.Enter, Keys.Escape);
        Assert.Equal("F9", Ini("SETTINGS", "OpenMenuKey"));
        Assert.Equal("NumPad0", Ini("SETTINGS", "RemoveBlipKey"));

        // Escape went back to Main Menu
        Press(Keys.Enter, Keys.Down, Keys.Enter);
        Assert.Equal("True", Ini("SETTINGS", "ShowOnMinimap"));
        Assert.All(World.GetAllBlips(), b => Assert.False(b.IsShortRange));
        Press(Keys.Enter);
        Assert.Equal("False", Ini("SETTINGS", "ShowOnMinimap"));
        Assert.All(World.GetAllBlips(), b => Assert.True(b.IsShortRange));

        // One Down from ShowOnMinimap reaches AutoRemoveClose.
        Press(Keys.Down, Keys.Enter);
        Assert.Equal("True", Ini("SETTINGS", "AutoRemoveClose"));
        Game.Player.Character.Position = InGameMenu.NuclearWastes[0];
        // The player stands on item 1, and a 600 ms frame exceeds the half-second check, so 30 - 1
        // = 29 blips.
        _host.Tick(600);
        Assert.Equal(29, Blips("Nuclear Waste").Length);

        // F9 opens and closes the menu, F10 no longer does
        Press(Keys.Back, Keys.F9, Keys.F10, Keys.Up, Keys.Up, Keys.Enter, Keys.Enter);
        Assert.Equal(29, Blips("Nuclear Waste").Length);
        // F9 reopens the menu on Settings; two Ups reach Collectibles, and two Enters untick
        // Nuclear Waste.
        Press(Keys.F9, Keys.Up, Keys.Up, Keys.Enter, Keys.Enter);
        Assert.Empty(Blips("Nuclear Waste"));
    }

    [Fact]
    public void J6_RemoveBlipKeyTakesNearestToWaypointThenToPlayerWithinRange()
    {
        Start("[COLLECTIBLES]\nNuclear Waste=True\n");
        var wastes = InGameMenu.NuclearWastes;
        // The player is 50 m from item 1, and the waypoint is 150 m from item 2.
        Game.Player.Character.Position = Offset(wastes[0], 50f);
        World.WaypointPosition = Offset(wastes[1], 150f);

        // The blip nearest the waypoint (item 2) is taken even though item 1 is nearer the player,
        // and the waypoint is cleared.
        Press(Keys.NumPad0);
        Assert.DoesNotContain(Blips("Nuclear Waste"), b => b.Name == "Nuclear Waste 2");
        Assert.False(Game.IsWaypointActive);
        Assert.Equal("2", Ini("PROGRESS", "Nuclear Waste"));

        // At 250 m from item 3, the waypoint is out of range, so the key falls back to the
        // player's nearest blip, item 1 at 50 m, and the waypoint stays set.
        World.WaypointPosition = Offset(wastes[2], 250f);
        Press(Keys.NumPad0);
        Assert.DoesNotContain(Blips("Nuclear Waste"), b => b.Name == "Nuclear Waste 1");
        Assert.True(Game.IsWaypointActive);
        Assert.Equal("1,2", Ini("PROGRESS", "Nuclear Waste"));

        Game.Player.Character.Position = Offset(wastes[3], 110f);
        // With the nearest blip 110 m from the player, the test expects nothing to be removed,
        // which puts the player range between 50 and 110 m.
        Press(Keys.NumPad0);
        Assert.Equal(28, Blips("Nuclear Waste").Length);
    }

    [Fact]
    public void J7_AutoRemoveTakesBlipsWithin15MetresEveryHalfSecond()
    {
        Start("[SETTINGS]\nAutoRemoveClose=True\n[COLLECTIBLES]\nNuclear Waste=True\n");
        var wastes = InGameMenu.NuclearWastes;

        Game.Player.Character.Position = Offset(wastes[1], 20f);
        // At 20 m the blip survives, even though more than half a second has passed.
        _host.Tick(600);
        Assert.Equal(30, Blips("Nuclear Waste").Length);

        // X/Y only: 10 m aside and 40 m above
        Game.Player.Character.Position = new Vector3(wastes[0].X + 10f, wastes[0].Y, wastes[0].Z + 40f);
        // The horizontal distance is 10 m, under 15, but 3D it is about 41 m. Game time is now 16
        // + 600 + 100 = 716 ms, too soon after the previous check, so nothing is removed until the
        // next 500 ms frame (1216 ms).
        _host.Tick(100);
        Assert.Equal(30, Blips("Nuclear Waste").Length);
        _host.Tick(500);
        Assert.DoesNotContain(Blips("Nuclear Waste"), b => b.Name == "Nuclear Waste 1");
        Assert.Equal("1", Ini("PROGRESS", "Nuclear Waste"));
    }

    [Fact]
    public void J7_AutoRemoveOfGroupsLastBlipCompletesItAndKeepsTicking()
    {
        Start("[SETTINGS]\nAutoRemoveClose=True\n[COLLECTIBLES]\nEpsilon Tracts=True\nNuclear Waste=True\n" +
              "[PROGRESS]\nEpsilon Tracts=1,2,3,4,5,6,7,8,9\n");
        Game.Player.Character.Position = InGameMenu.EpsilonTracts[9];

        // Auto-removing the group's last item completes it, writing all 10 to progress and
        // unticking the group.
        _host.Tick(600);
        Assert.Empty(Blips("Epsilon Tracts"));
        Assert.Equal("1,2,3,4,5,6,7,8,9,10", Ini("PROGRESS", "Epsilon Tracts"));
        Assert.Equal("False", Ini("COLLECTIBLES", "Epsilon Tracts"));

        // Collectibles → Epsilon Tracts is greyed out
        Press(Keys.F10, Keys.Enter, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        Assert.Equal("False", Ini("COLLECTIBLES", "Epsilon Tracts"));

        Game.Player.Character.Position = InGameMenu.NuclearWastes[0];
        _host.Tick(600);
        // Auto-removal still runs for other groups after one completes.
        Assert.Equal(29, Blips("Nuclear Waste").Length);
    }

    [Fact]
    public void J8_LiveWildlifeGetsOneBlipPerUncollectedSpeciesNearThePlayer()
    {
        Start("[COLLECTIBLES]\nWildlife Photographs=True\n[PROGRESS]\nWildlife Photographs=Pug\n");
        // Wildlife Photographs with Pug collected starts with 19 blips. The live() helper counts
        // only blips within 200 m of the origin, where the player starts.
        Assert.Equal(19, World.GetAllBlips().Length);
        Func<Blip[]> live = () => World.GetAllBlips().Where(b => b.Position.DistanceTo(Vector3.Zero) < 200f).ToArray();
        var deer = World.CreatePed(new Model("a_c_deer"), new Vector3(50f, 0f, 0f));
        var otherDeer = World.CreatePed(new Model("a_c_deer"), new Vector3(60f, 0f, 0f));
        World.CreatePed(new Model("a_c_pug"), new Vector3(20f, 0f, 0f));
        World.CreatePed(new Model("a_c_cow"), new Vector3(155f, 0f, 0f));

        // The pug is already collected, and the cow at 155 m is out of range, so the two deer get
        // a single "Deer" blip. Each 1001 ms frame is expected to refresh the live blips.
        _host.Tick(1001);
        Assert.Equal("Deer", Assert.Single(live()).Name);

        deer.IsAlive = false;
        // Dead peds are skipped, so the blip moves to the other living deer.
        _host.Tick(1001);
        Assert.Equal(otherDeer.Position, Assert.Single(live()).Position);

        otherDeer.Position = new Vector3(-120f, 0f, 0f);
        Game.Player.Character.Position = new Vector3(45f, 0f, 0f);
        // Now the deer is 165 m from the player and the cow 110 m, so only the cow gets a blip.
        // The deer at -120 would still fall inside live()'s 200 m, so it has none.
        _host.Tick(1001);
        Assert.Equal("Cow", Assert.Single(live()).Name);

        // Unticking Wildlife Photographs takes the live blips too
        Press(Keys.F10, Keys.Enter, Keys.Up, Keys.Enter);
        Assert.Empty(World.GetAllBlips());
    }
}
