/*
 * Tests for placing a held item, run as scripted example sessions: World.Example takes a
 * semicolon-separated command script and returns the session's output, which the tests search for
 * hint lines, scene listings and inventory lines. They cover placing an item and picking it back
 * up, how the ghost snaps and turns, refused aims, a full inventory and the Left Alt dev give.
 * InOrder and Placed read that output; SaveTests imports InOrder statically and StandTests calls
 * it too.
 */
using System;
using System.IO;

namespace GoneFishing.Tests;

public class PlacementTests
{
    /// <summary>Each expected piece is found in the output after the one before it.</summary>
    internal static void InOrder(string o, params string[] expected)
    {
        // The search resumes at the start of the previous match, not after it, so a piece that
        // starts at that same index also counts. Pieces must appear in order of their start
        // positions.
        int at = 0;
        foreach (var e in expected)
        {
            at = o.IndexOf(e, at, StringComparison.Ordinal);
            // IndexOf returns -1 on a miss, and the message carries the whole output so the
            // failing run can be read.
            Assert.True(at >= 0, $"missing in order: {e}\n{o}");
        }
    }

    /// <summary>
    /// Splitting gives one more piece than there are markers: two listed lines give 3 pieces, so 2.
    /// Every listing in every scene dump is counted, not distinct objects.
    /// </summary>
    static int Placed(string o) => o.Split("> gf_Placed_").Length - 1;

    [Fact]
    public void AHeldFishIsPlacedOnTheGridAndPickedBackUp()
    {
        // One of two mackerels is placed and the scene dumped. With empty hands, a 0.5 s right
        // hold is too short and the scene is dumped again. A further 1 s hold picks it up, and the
        // last dump should list nothing.
        var o = World.Example("give gf_mackerel 2;equip gf_mackerel;look 0 0 -2;screen;key R;click;scene gf_Placed_;inv;"
                              + "equip none;look 0 0 -2;screen;rhold 0.5;scene gf_Placed_;rhold 1;inv;scene gf_Placed_");
        InOrder(o, "> [Click] Place Mackerel    [R] Rotate\n", "> gf_Placed_gf_mackerel at (0.00, 0.00, -2.00) turned 45",
                "> gf_mackerel x1 (in hand)", "> [Hold Right Click] Pick up Mackerel\n", "> gf_Placed_gf_mackerel", "> gf_mackerel x2\n");
        // Of the three scene dumps, only the first two list the mackerel.
        Assert.Equal(2, Placed(o));   // still there after half a second, gone after the full hold
    }

    [Theory] // the grid (0.25 m), the turn steps (the item's, 90° for none, 15° with Left Alt) and free placement
    [InlineData("gf_mackerel", "key R;click", "(1.25, 0.00, -3.00) turned 45")]
    [InlineData("gf_bait", "key R;click", "(1.25, 0.00, -3.00) turned 90")]
    [InlineData("gf_mackerel", "key R alt;click", "(1.25, 0.00, -3.00) turned 15")]
    [InlineData("gf_mackerel", "key Mouse0 alt", "(1.37, 0.00, -3.10) turned 0")]
    public void TheGhostSnapsAndTurns(string id, string keys, string where)
    {
        // The aim (1.37, 0, -3.1) snaps to the 0.25 m grid: x to 1.25 (0.12 away, against 0.13 to
        // 1.50) and z to -3.00 (0.10 away, against 0.15). A Left Alt click places at the exact
        // point, unturned.
        var o = World.Example($"give {id} 1;equip {id};look 1.37 0 -3.1;{keys};scene gf_Placed_");
        Assert.Contains($"> gf_Placed_{id} at {where}\n", o);
    }

    [Theory]
    [InlineData("look 0 5 -2", "Aim at the ground or a floor")]            // the sky
    [InlineData("look 0 0 2", "Aim at the ground or a floor")]             // the water (a trigger)
    [InlineData("goto -14 0 -14;look -16.1 0 -14", "Aim at flat ground or a floor")]    // Randy's wall
    [InlineData("goto -14 0 -14;look -15.9 0 -14", "Doesn't fit here (hold Left Alt to fit it in closer)")]
    public void BadAimOrNoRoomIsRefused(string aim, string hint)
    {
        var o = World.Example($"give gf_mackerel 1;equip gf_mackerel;{aim};screen;click;scene gf_Placed_;inv");
        Assert.Contains($"> {hint}\n", o);
        // Zero listings means no dump in the run showed a placed item.
        Assert.Equal(0, Placed(o));
        Assert.Contains("> gf_mackerel x1 (in hand)", o);
    }

    [Fact]
    public void AFullInventoryLeavesThePlacedItemWhereItIs()
    {
        // The mackerel is placed, then the eight rods fill the pockets before the 1 s hold, so the
        // pick-up has nowhere to put it.
        var o = World.Example("give gf_mackerel 1;equip gf_mackerel;look 0 0 -2;click;equip none;give gf_rod 8;look 0 0 -2;rhold 1;inv;scene gf_Placed_");
        Assert.DoesNotContain("> gf_mackerel x", o);
        Assert.Contains("> gf_Placed_gf_mackerel at (0.00, 0.00, -2.00)", o);
    }

    [Theory] // only with DevKeys on, and only with Left Alt
    [InlineData(true, "key U alt", true)]
    [InlineData(true, "key U", false)]
    [InlineData(false, "key U alt", false)]
    public void DevGiveHandsOutTwoOfEachItem(bool devKeys, string keys, bool given)
    {
        var folder = Directory.CreateTempSubdirectory("gf-example").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "UserData"));
        // A fresh folder whose preferences file sets only DevKeys, so each case starts from that
        // one saved value.
        File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), $"[GoneFishing]\nDevKeys = {(devKeys ? "true" : "false")}\n");
        var o = World.Example(keys + ";inv", folder);
        Assert.Equal(given, o.Contains("[GoneFishing] Dev: items given."));
        Assert.Equal(given, o.Contains("> gf_bait x2\n> gf_mackerel x2\n"));
    }
}
