/*
 * Tests for Randy's stand. Scripted runs check when and where it is set down and the full shop
 * flow. In-process tests against the shared world block candidate spots with a tilted box, or
 * rename Randy's building, then reschedule the stand and wait for it. AtTheStand opens the shop
 * menu with empty pockets and puts the player, cash and pockets back afterwards.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Money;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GoneFishing.Tests;

[Collection("world")]
public class StandTests(World world)
{
    [Fact]
    public void TheStandIsSetDownRightOfRandysDoorSixSecondsAfterTheLoad()
    {
        // At 5 s the State summary shows the stand not yet placed; the placement line comes after
        // the next 2 s.
        var o = World.Example("wait 5;dev State;wait 2;scene GF_RandysStand");
        int placed = o.IndexOf("[GoneFishing] Gone Fishing: Randy's stand at (-17.4, 0.0, -9.8) facing (0.00, 0.00, 1.00).", StringComparison.Ordinal);
        int before = o.IndexOf("| stand not placed", StringComparison.Ordinal);
        Assert.True(before >= 0 && placed > before, o);
        Assert.Contains("> GF_RandysStand at (-17.40, 0.00, -9.80) turned 0", o);
    }

    [Fact]
    public void TheShopSellsRodsAndBaitAndBuysTheCatch()
    {
        // With $100 the rod is refused. With $1000 the rod costs $150 ($850) and bait $20 ($830).
        // Two mackerels and a salmon then sell for $84, bringing cash to $914.
        var o = World.Example("wait 8;goto -17 0 -8;screen;key E;screen;cash 100;press Fishing Rod;screen;cash 1000;press Fishing Rod;press Bait x10;"
                              + "give gf_mackerel 2;give gf_salmon 1;screen;press Sell your catch;screen;inv;key Escape;screen");
        string[] expected =
        {
            "> [E] Randy's Bait & Rods", "> RANDY'S BAIT & RODS", "> Fishing Rod  -  $150", "> Bait x10  -  $20", "> Sell your catch\n",
            "> You need $150 in cash for a rod.", "[Cash] -$150 (now $850)", "[Cash] -$20 (now $830)", "> Sell your catch (3)  -  $84",
            "[Cash] +$84 (now $914)", "> Sell your catch\n", "> Randy paid $84 for 3 catches.", "> gf_rod x1\n> gf_bait x10\n> cash $914", "> [E] Randy's Bait & Rods",
        };
        PlacementTests.InOrder(o, expected);
        // Three cash lines: the rod, the bait and the sale.
        Assert.Equal(3, o.Split("[Cash]").Length - 1);   // rod, bait, sale: the refused rod took nothing
    }

    // ---- the stand's place -----------------------------------------------------------------

    [Theory]
    [InlineData("right", "(-22.6, 0.0, -9.8) facing (0.00, 0.00, 1.00)")]            // right side blocked: the left
    [InlineData("both", "(-17.4, 0.7, -9.8) facing (0.00, 0.00, 1.00)")]             // nothing clear: first spot, dropped
    [InlineData("nobuilding", "(-89.4, 0.0, -31.8) facing (0.00, 0.00, 1.00) (Randy's not found, fallback)")]
    public void TheStandTakesTheFirstFlatClearSpot(string blocked, string where)
    {
        var randy = Object.FindObjectsOfType<NPCEnterableBuilding>(true).Single();
        var ramp = new GameObject("Ramp");   // a 40° slope across the spots: not flat
        // The box's x range is its centre ±half its width. For "right", -16.3 ± 2.3 covers -18.6
        // to -14.0, blocking -17.4 but not -22.6. For "both", -20 ± 6 covers -26 to -14, blocking
        // both.
        ramp.transform.position = new Vector3(blocked == "both" ? -20f : -16.3f, 0f, -9.8f);
        // The 40° tilt is about x, so it slopes the top while leaving the x range as above.
        ramp.transform.rotation = Quaternion.Euler(40f, 0f, 0f);
        ramp.AddComponent<BoxCollider>().size = new Vector3(blocked == "both" ? 12f : 4.6f, 1f, 4f);
        // For "nobuilding" the ramp is inactive and the building is renamed, so Randy's building
        // is not found and the fallback spot is used.
        ramp.SetActive(blocked != "nobuilding");
        if (blocked == "nobuilding") randy.BuildingName = "Town Hall";
        try
        {
            PlaceStand();
            Assert.Equal(where, Stand.Where);
        }
        finally
        {
            randy.BuildingName = "Randy's Bait & Tackle";
            Object.DestroyImmediate(ramp);
            // Places the stand again at its usual spot for the tests that follow.
            PlaceStand();
        }
    }

    /// <summary>
    /// The 6.1 s wait covers the six-second delay seen in the first test.
    /// </summary>
    void PlaceStand() { Stand.Schedule(); world.Host.Run("wait 6.1"); }

    // ---- the shop --------------------------------------------------------------------------

    [Theory]
    [InlineData(100f, 0, "You need $150 in cash for a rod.")]
    [InlineData(1000f, 8, "Your pockets are full.")]
    public void ARefusedRodTakesNothing(float cash, int clocks, string message) => AtTheStand(inv =>
    {
        // Eight clocks fill the pockets, so a rod bought with enough cash has no room.
        for (int i = 0; i < clocks; i++) world.Host.Run("give grandfatherclock 1");
        Money.Balance = cash;
        world.Host.Run("press Fishing Rod");
        Assert.Contains(GUI.Drawn, d => d.text == message);
        // A refused purchase leaves the balance exactly as set and adds no rod.
        Assert.Equal(cash, Money.Balance);
        Assert.Equal(0u, inv.GetAmountOfItem("gf_rod"));
    });

    [Fact]
    public void TheCatchSellsForItsValueTimesFishPay() => AtTheStand(inv =>
    {
        FishCore.FishPay.Value = 1.5f;
        try
        {
            world.Host.Run("give gf_mackerel 2");
            world.Host.Run("give gf_salmon 1");
            Money.Balance = 10f;
            // At FishPay 1.5 the $84 catch offers $126.
            Assert.Contains(GUI.Drawn, d => d.text == "Sell your catch (3)  -  $126");
            world.Host.Run("press Sell your catch");
            // 10 + 126 = 136.
            Assert.Equal(136f, Money.Balance);
            Assert.Equal(0u, inv.GetAmountOfItem("gf_mackerel") + inv.GetAmountOfItem("gf_salmon"));
            Assert.Contains(GUI.Drawn, d => d.text == "Randy paid $126 for 3 catches.");
            Assert.Contains(GUI.Drawn, d => d.text == "Sell your catch");   // none left: the plain, disabled button
        }
        finally { FishCore.FishPay.Value = 1f; }
    });

    [Theory] // Escape or Close give back the camera, movement and the locked cursor
    [InlineData("key Escape")]
    [InlineData("press Close")]
    public void ClosingTheMenuGivesBackControl(string command) => AtTheStand(_ =>
    {
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        var mv = PlayerSingleton<PlayerMovement>.Instance;
        Assert.True(Stand.Open);
        // While the menu is open: one UI element, no looking or moving, a free and visible cursor.
        Assert.Equal((1, false, false, CursorLockMode.None, true), (cam.ActiveUIElementCount, cam.canLook, mv.CanMove, Cursor.lockState, Cursor.visible));
        world.Host.Run(command);
        Assert.False(Stand.Open);
        Assert.Equal((0, true, true, CursorLockMode.Locked, false), (cam.ActiveUIElementCount, cam.canLook, mv.CanMove, Cursor.lockState, Cursor.visible));
    });

    /// <summary>Empty pockets, the menu opened at the stand; afterwards the menu shut and the player, cash and pockets as before.</summary>
    void AtTheStand(Action<PlayerInventory> body)
    {
        var inv = world.Host.Inventory;
        var player = world.Host.PlayerObject.transform;
        // IndexOf gives -1 when nothing is equipped.
        var (pos, cash, equipped) = (player.position, Money.Balance, inv.hotbarSlots.IndexOf(inv.equippedSlot));
        // Copies of each held stack are made by definition and quantity before the pockets are
        // emptied.
        var kept = inv.hotbarSlots.Where(s => s.ItemInstance != null).Select(s => s.ItemInstance.Definition.GetDefaultInstance(s.ItemInstance.Quantity)).ToList();
        Empty(inv);
        inv.equippedSlot = null;
        world.Host.Run("goto -17 0 -8");
        world.Host.Run("key E");
        try { body(inv); }
        finally
        {
            // Closes the menu only if the body left it open.
            if (Stand.Open) world.Host.Run("key Escape");
            Empty(inv);
            foreach (var i in kept) inv.AddItemToInventory(i);
            // -1 becomes no equipped slot; otherwise the same slot index is equipped again.
            inv.equippedSlot = equipped < 0 ? null : inv.hotbarSlots[equipped];
            Money.Balance = cash;
            player.position = pos;
            // One frame, so the restored state takes effect before the next test.
            world.Host.Frame();
        }
    }

    static void Empty(PlayerInventory inv)
    {
        // Each slot is reduced by its own quantity; an empty slot changes by 0.
        foreach (var s in inv.hotbarSlots) s.ChangeQuantity(-(s.ItemInstance?.Quantity ?? 0));
    }
}
