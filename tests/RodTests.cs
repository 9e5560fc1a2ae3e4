/*
 * Tests for the fishing rod, done two ways. Scripted example runs are checked through their
 * output: the "> " hint and reply lines, sounds, notices and the dev State summary. Tests in the
 * same process reach Rod's private static fields and methods by reflection. They put the rod
 * mid-fight and step Reel at a fixed frame time, sample Pick and Land in loops, and measure the
 * water level while scene objects are added and removed. The in-process tests change shared static
 * state, so they reset the rod and put back the clock, balance and water collider they touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.Map;
using S1API.GameTime;
using S1API.Money;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GoneFishing.Tests;

/// <summary>
/// Tests in one xUnit collection share the World fixture and do not run in parallel with each
/// other, which the shared static rod state relies on.
/// </summary>
[Collection("world")]
public class RodTests(World world)
{
    // The rod in hand with 3 bait, aimed at open water; then a cast that has landed (it flies 0.75 s).
    const string Ready = "give gf_rod 1;give gf_bait 3;equip gf_rod;look 0 0 20;wait 0.2;";
    /// <summary>
    /// The 0.9 s wait is longer than the 0.75 s flight, so later commands act on a bobber that has
    /// already landed.
    /// </summary>
    const string Cast = "click;wait 0.9;";

    /// <summary>
    /// Keeps only the "&gt; " lines and trims a trailing carriage return, so comparisons hold with
    /// either line ending.
    /// </summary>
    static string[] Said(string o) => o.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("> ")).ToArray();

    [Fact]
    public void ACastBiteHookAndReelLandTheCatch()
    {
        // dev Bite forces a bite, the click hooks it, and dev Reeled ends the fight as won. The 3
        // s wait lets the landing finish before the inventory and State are printed.
        var o = World.Example(Ready + "screen;" + Cast + "dev Bite;frames 2;screen;click;frames 1;screen;dev Reeled;wait 3;inv;dev State");
        Assert.Contains("> [Click] Cast    (3 bait)", o);
        Assert.Contains("[sound] gf_whoosh", o);
        Assert.Contains("> BITE! [Click] Hook it!", o);
        Assert.Contains("> Hold the mouse to reel - keep the line in the green", o);
        Assert.Contains("> gf_bait x2", o);
        // The water level -0.35 comes from the scene's water collider; one cast was made and one
        // landed.
        Assert.Contains("> Idle, water -0.35 (water collider), casts 1, landed 1, lost 0", o);
        // Whatever bit: a fish or the boot goes into the pockets, a Lost Stash pays cash instead.
        var c = FishCore.Catches.Single(k => o.Contains(k.Name));
        if (c.Id == "gf_stash") Assert.DoesNotContain("> cash $500", o);
        else Assert.Contains($"> {c.Id} x1", o);
    }

    [Fact]
    public void DevCallsWorkOnlyInTheirState()
    {
        // Each dev call is first tried where it must refuse. Before any cast, all three refuse in
        // Idle. After the cast, Reeled refuses while Waiting and Hook replies "hooking". The state
        // is then Bite for one frame, where Hook and Bite both refuse. A frame later it is
        // Reeling, and Reeled succeeds.
        var o = World.Example("dev Bite;dev Hook;dev Reeled;" + Ready + Cast + "dev Reeled;dev Hook;frames 1;dev Hook;dev Bite;frames 1;dev State;dev Reeled");
        Assert.Equal(new[] { "> not waiting (Idle)", "> not waiting (Idle)", "> not reeling (Idle)", "> not reeling (Waiting)", "> hooking",
                             "> not waiting (Bite)", "> not waiting (Bite)" }, Said(o).Take(7));
        string state = Said(o)[7];
        Assert.StartsWith("> Reeling, water -0.35 (water collider), casts 1, landed 0, lost 0, aim True", state);
        Assert.Contains(" | stand ", state);
        Assert.Equal("> reeled in", Said(o)[8]);
    }

    [Fact] // the hint follows the aim
    public void TheAimIsRefusedWhereNoCastCanGo()
    {
        // Each screen dump pairs, in order, with one expected hint. The aims are: no bait, then
        // two bait over water, then (0, 0, -15), then steeply down nearby, then standing at y -2,
        // then from (-20, 0, -25) toward the water.
        var o = World.Example("give gf_rod 1;equip gf_rod;look 0 0 20;wait 0.2;screen;give gf_bait 2;wait 0.2;screen;look 0 0 -15;wait 0.2;screen;"
                              + "look 0 -5 -4;wait 0.2;screen;goto 0 -2 -5;wait 0.2;screen;goto -20 0 -25;look -20 -0.35 5;wait 0.2;screen");
        Assert.Equal(new[] { "> No bait - Randy's stand at the docks sells it", "> [Click] Cast    (2 bait)", "> That's not open water",
                             "> Too close - aim a bit further out", "> You're too low to cast here", "> Something's in the way" }, Said(o));
    }

    [Theory] // a click within 1.4 s of the bite hooks; later, the bait is stolen
    [InlineData("1.3", "> Reeling, ")]
    [InlineData("1.5", "[notice] Gone Fishing: Too slow - it stole the bait.")]
    public void TheHookTakesAClickWithinOnePointFourSeconds(string after, string expected)
        => Assert.Contains(expected, World.Example(Ready + Cast + $"dev Bite;frames 1;wait {after};click;dev State"));

    [Fact] // reeling in early spends the bait; putting the rod away ends a wait quietly, a fight with a message
    public void ReelingInEarlyOrPuttingTheRodAwayEndsTheCast()
    {
        // Three casts. The first is ended by a click while waiting, which spends the bait. The
        // second is ended by unequipping while waiting. The third is hooked with dev Hook and two
        // frames, then unequipped mid-fight.
        var o = World.Example(Ready + Cast + "click;frames 1;" + Cast + "equip none;frames 2;dev State;equip gf_rod;wait 0.2;"
                              + Cast + "dev Hook;frames 2;equip none;frames 2;dev State");
        Assert.Contains("[notice] Gone Fishing: You reeled in. The bait's gone.", o);
        // Two pieces means the swam-off notice appears exactly once, for the fight and not for the
        // plain wait.
        Assert.Equal(2, o.Split("[notice] Gone Fishing: You put the rod away and the fish swam off.").Length);
        // Each Idle line is cut before ", aim" so only the counters are compared. Neither ended
        // cast adds to landed or lost.
        Assert.Equal(new[] { "> Idle, water -0.35 (water collider), casts 2, landed 0, lost 0", "> Idle, water -0.35 (water collider), casts 3, landed 0, lost 0" },
                     Said(o).Where(l => l.StartsWith("> Idle")).Select(l => l.Substring(0, l.IndexOf(", aim", StringComparison.Ordinal))));
    }

    // ---- the rules, on the rod's own state in this process ----
    static readonly Type R = typeof(Rod);
    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field makes Set throw rather than
    /// pass silently.
    /// </summary>
    static FieldInfo F(string name) => R.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
    static void Set(string name, object v) => F(name).SetValue(null, v);
    static object Call(string name, params object[] a) => R.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
    /// <summary>
    /// The host's camera, handed to the rod where its private code takes a camera.
    /// </summary>
    Camera Cam => world.Host.CameraObject.GetComponent<Camera>();

    [Theory] // held, the tension climbs to 1 and the line snaps; let go, it goes slack and slips off after 1.8 s
    [InlineData(true, "SNAP! The line broke and the Mackerel got away.", 2.05, 2.2)]
    [InlineData(false, "The line went slack and it slipped off the hook.", 0.52 + 1.8, 0.52 + 1.9)]
    public void TheLineSnapsAtFullTensionAndSlipsWhenSlack(bool hold, string notice, double from, double to)
    {
        Rod.Reset();
        // A fixed 60 fps frame time, so the tension changes by the same amount on every step.
        Time.deltaTime = 1f / 60f;
        // The phase enum is private, so its value is parsed through the field's own type.
        Set("_phase", Enum.Parse(F("_phase").FieldType, "Reeling"));
        // Catch 0 is the Mackerel named in the snap notice.
        Set("_fish", FishCore.Catches[0]); Set("_kg", 0.5f); Set("_cam", Cam); Set("_bobber", new GameObject("GF_TestBobber"));
        Set("_tension", 0.35f); Set("_progress", 0f); Set("_slackSince", -1f); Set("_surgeAt", float.MaxValue);   // no surges
        int lost = Rod.Lost;
        float t = 0f;
        // Each step calls Reel with the loop clock t, advancing 1/60 s, until the state leaves
        // Reeling or 10 s pass.
        for (; t < 10f && Rod.State().StartsWith("Reeling"); t += 1f / 60f) Call("Reel", hold, t);
        // The reset comes before the asserts, so a failed check does not leave the rod mid-fight
        // for later tests.
        Rod.Reset();
        // Released, the line goes slack at about 0.52 s and slips 1.8 s later, so t must land in
        // 2.32 to 2.42 s. Held, tension reaches 1 between 2.05 and 2.2 s.
        Assert.InRange(t, from, to);
        Assert.Equal(lost + 1, Rod.Lost);
        Assert.Contains("[notice] Gone Fishing: " + notice, world.Out.ToString());
    }

    [Theory] // at night (20:00-04:59) the catches worth 90 or more that aren't junk weigh 1.8x
    [InlineData(1200, 12.6 / 100)]
    [InlineData(2200, 12.6 * 1.8 / (100 + 12.6 * 0.8))]
    [InlineData(300, 12.6 * 1.8 / (100 + 12.6 * 0.8))]
    public void AtNightTheBigFishBiteMoreOften(int clock, double share)
    {
        // The clock is hours and minutes as one number: 1200 is noon, 2200 is 22:00 and 300 is
        // 03:00.
        TimeManager.CurrentTime = clock;
        const int n = 40000;
        int big = 0;
        // Pick is called 40000 times and the big, non-junk results are counted.
        for (int i = 0; i < n; i++) { var c = (Catch)Call("Pick"); if (c.Value >= 90 && !c.Junk) big++; }
        TimeManager.CurrentTime = 1200;
        // The expected shares imply big catches weigh 12.6 out of 100. At night that becomes 22.68
        // out of 110.08, about 0.206. With 40000 draws the spread is about 0.0017, so ±0.012 is
        // roughly seven spreads.
        Assert.InRange(big / (double)n, share - 0.012, share + 0.012);
    }

    [Fact] // a Lost Stash pays $250-$900 in tens, in cash
    public void ALostStashPaysBetween250And900()
    {
        float cash = Money.Balance;
        var paid = new HashSet<int>();
        Set("_cam", Cam);
        for (int i = 0; i < 1000; i++)
        {
            // The fish is set before every call, so each Land pays a stash.
            Set("_fish", FishCore.Catches.Single(c => c.Id == "gf_stash"));
            float before = Money.Balance;
            Call("Land");
            // The balance is a float, so the difference is rounded before it is collected.
            paid.Add((int)Math.Round(Money.Balance - before));
        }
        Rod.Reset();
        Money.Balance = cash;
        // The rule allows 66 values, 250 to 900 in tens. If draws are even across them, 1000 calls
        // miss one end with odds near (65/66)^1000, about 2e-7.
        Assert.Equal(250, paid.Min());
        Assert.Equal(900, paid.Max());
        Assert.All(paid, v => Assert.Equal(0, v % 10));
    }

    [Fact] // the water level comes from the water collider, else the highest big flat water surface, else the default
    public void TheWaterLevelHasThreeSources()
    {
        var sea = Object.FindObjectsOfType<WaterCollider>().Single().gameObject;
        // A cube with its BoxCollider removed gives a visible surface with nothing to collide
        // with.
        GameObject Surface(string name, Vector3 at, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name; Object.DestroyImmediate(go.GetComponent<BoxCollider>());
            go.transform.position = at; go.transform.localScale = size;
            return go;
        }
        // WaterY set to NaN discards the cached level, so Water measures again.
        float Measure() { Rod.WaterY = float.NaN; return Rod.Water(); }
        var ocean = Surface("Ocean", new Vector3(0f, -2f, 60f), new Vector3(300f, 0.5f, 300f));
        var puddle = Surface("WaterPuddle", new Vector3(0f, 5f, 60f), new Vector3(20f, 0.5f, 20f));      // too small to count
        var spray = Surface("OceanSpray", new Vector3(0f, 4f, 60f), new Vector3(300f, 6f, 300f));        // too thick to count
        try
        {
            // The puddle at y 5 and the spray at y 4 are higher than the ocean at -2, so the ocean
            // result shows both are excluded.
            Assert.Equal(-0.35f, Measure(), 3); Assert.Equal("water collider", Rod.WaterWhy);
            Object.DestroyImmediate(sea.GetComponent<WaterCollider>());
            // With the collider gone, the level comes from the ocean surface; WaterWhy names the
            // object and its material.
            Assert.Equal(-2f, Measure(), 3); Assert.Equal("surface Ocean (Default-Material)", Rod.WaterWhy);
            Object.DestroyImmediate(ocean);
            Assert.Equal(-4.6f, Measure(), 3); Assert.Equal("default", Rod.WaterWhy);
        }
        finally
        {
            // Unity's == reports destroyed objects as null, so the ocean, already destroyed, is
            // skipped.
            foreach (var go in new[] { ocean, puddle, spray }) if (go != null) Object.DestroyImmediate(go);
            if (sea.GetComponent<WaterCollider>() == null) sea.AddComponent<WaterCollider>();
            // Measures once more so the cached level comes from the restored collider for later
            // tests.
            Measure();
        }
    }
}
