/*
 * Tests for the mod's save files, run as consecutive example sessions over one temporary game
 * folder, so a later run reads what an earlier one wrote. The mod keeps placed items in a file per
 * save slot under UserData/GoneFishing/Saves. The game's slot holds created.txt, the creation time
 * as a tick count. The tests cover loading and reloading, setting a file aside for a new game,
 * judging an unstamped file by its write time, a guest that never writes, and falling back to the
 * companion's file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using static GoneFishing.Tests.PlacementTests;

namespace GoneFishing.Tests;

public class SaveTests
{
    /// <summary>
    /// An R press turns the mackerel 45°, then the Left Alt click places it freely at (1.37, 0,
    /// -3.1). The turn is kept, as the saved position shows.
    /// </summary>
    const string PlaceTurned = "give gf_mackerel 1;equip gf_mackerel;look 1.37 0 -3.1;key R;key Mouse0 alt;scene gf_Placed_";

    static string Fresh() => Directory.CreateTempSubdirectory("gf-example").FullName;
    static string Saves(string folder, string mod = "GoneFishing") => Path.Combine(folder, "UserData", mod, "Saves");
    /// <summary>
    /// created.txt holds DateTime ticks, read with the invariant culture as UTC.
    /// </summary>
    static DateTime Created(string folder)
        => new(long.Parse(File.ReadAllText(Path.Combine(folder, "Saves", "SaveGame_1", "created.txt")), CultureInfo.InvariantCulture), DateTimeKind.Utc);

    [Fact] // saved, put back on the next start and on a reload, set aside for a new game
    public void PlacedItemsAreSavedLoadedAndSetAsideForANewGame()
    {
        var folder = Fresh();
        World.Example(PlaceTurned + ";save", folder);
        // Exactly one file is written, named after the slot plus eight hex digits.
        var file = Assert.Single(Directory.GetFiles(Saves(folder)));
        Assert.Matches(@"SaveGame_1_[0-9a-f]{8}\.json$", file);

        // The second run starts on the saved folder, reloads, then starts a new game in the same
        // slot.
        var o = World.Example("scene gf_Placed_;reload;scene gf_Placed_;newgame;scene gf_Placed_", folder);
        const string there = "> gf_Placed_gf_mackerel at (1.37, 0.00, -3.10) turned 45\n";
        InOrder(o, "Put back 1 placed item(s).", there, "Put back 1 placed item(s).", there,
                "[GoneFishing] This is a new game in a save slot that was used before, so this mod starts fresh here (the old game's data was set aside).");
        // One listing after the start and one after the reload; the new game lists none.
        Assert.Equal(2, o.Split("> gf_Placed_").Length - 1);   // once per load, none in the new game
        // The old file is renamed with the .previous-game suffix, not deleted.
        Assert.True(File.Exists(file + ".previous-game"));
        Assert.False(File.Exists(file));
    }

    [Theory] // a file with no stamp is judged by when it was written, with two minutes' slack
    [InlineData(1, true)]
    [InlineData(3, false)]
    public void AnUnstampedFileWrittenBeforeTheSaveWasMadeIsStale(int minutesBefore, bool kept)
    {
        var folder = Fresh();
        World.Example(PlaceTurned + ";save", folder);
        var file = Directory.GetFiles(Saves(folder)).Single();
        var doc = JsonNode.Parse(File.ReadAllText(file));
        // A JSON null removes the stamp, so the file's write time is all that is left to judge it
        // by.
        doc["Created"] = null;
        File.WriteAllText(file, doc.ToJsonString());
        // One minute before the slot's creation is within the two-minute slack and is kept. Three
        // minutes is stale and set aside.
        File.SetLastWriteTimeUtc(file, Created(folder).AddMinutes(-minutesBefore));

        var o = World.Example("scene gf_Placed_", folder);
        Assert.Equal(kept, o.Contains("> gf_Placed_gf_mackerel"));
        Assert.Equal(kept, File.Exists(file));
        Assert.Equal(!kept, File.Exists(file + ".previous-game"));
    }

    [Fact]
    public void AGuestNeverWritesTheFile()
    {
        var folder = Fresh();
        File.WriteAllText(Path.Combine(folder, "lobby.json"), "{\"members\":[1]}");
        // The lobby file makes this session a guest. Placing still works in the scene, but the
        // saves folder stays empty.
        var o = World.Example("lobby lobby.json 2;" + PlaceTurned + ";save", folder);
        Assert.Contains("> gf_Placed_gf_mackerel", o);
        Assert.Empty(Directory.GetFiles(Saves(folder)));
    }

    [Theory] // with no file of its own: the companion's Addons, unless its file is from an earlier game; unknown items dropped
    [InlineData(1, true)]
    [InlineData(3, false)]
    public void WithNoFileOfItsOwnTheCompanionsAddonsArePickedUp(int minutesBefore, bool picked)
    {
        var folder = Fresh();
        // The first run only creates the slot and reveals the file name. The mod's own file is
        // then deleted, so the companion's file is the only source.
        World.Example("save", folder);
        var name = Path.GetFileName(Directory.GetFiles(Saves(folder)).Single());
        File.Delete(Path.Combine(Saves(folder), name));
        Directory.CreateDirectory(Saves(folder, "HoldTheFort"));
        var theirs = Path.Combine(Saves(folder, "HoldTheFort"), name);
        // Items is a JSON string stored inside Addons. The rotation (0, 0.7071068, 0, 0.7071068)
        // is 90° about Y, hence "turned 90"; gf_none is no catalog item and is dropped.
        const string items = "[{\"Id\":\"gf_tuna\",\"Pos\":[2,0,-3],\"Rot\":[0,0.7071068,0,0.7071068]},{\"Id\":\"gf_none\",\"Pos\":[1,0,-3],\"Rot\":[0,0,0,1]}]";
        File.WriteAllText(theirs, new JsonObject { ["Addons"] = new JsonObject { ["Items"] = items } }.ToJsonString());
        File.SetLastWriteTimeUtc(theirs, Created(folder).AddMinutes(-minutesBefore));

        var o = World.Example("scene gf_Placed_", folder);
        Assert.Equal(picked, o.Contains("[GoneFishing] Picked up this save's progress from Fortify Your Base's save file."));
        Assert.Equal(picked, o.Contains("Put back 1 placed item(s).\n") && o.Contains("> gf_Placed_gf_tuna at (2.00, 0.00, -3.00) turned 90\n"));
        Assert.DoesNotContain("gf_none", o);
    }
}
