/*
 * Tests for the mod's start. They check the settings it creates with their defaults, the catalog's
 * item ids in order, and that items are registered only once the game's registry exists. A start
 * that throws is checked in a fresh load context, where the mod must log an error and mark itself
 * inert.
 */
using System;
using System.Runtime.Loader;
using System.Linq;
using DALVOTEC.ZenroLix;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using MelonLoader;
using UnityEngine;

namespace GoneFishing.Tests;

[Collection("world")]
public class StartTests(World world)
{
    [Fact]
    public void StartMakesTheSettingsAndTheCatalog()
    {
        // The loaded line is in world.Before, but the registration line is not, only in world.Out.
        Assert.Contains("[GoneFishing] Gone Fishing loaded.", world.Before);
        var cat = MelonPreferences.GetCategory("GoneFishing");
        Assert.Equal(150f, cat.GetEntry<float>("RodPrice").Value);
        Assert.Equal(20f, cat.GetEntry<float>("BaitPrice").Value);
        Assert.Equal(1f, cat.GetEntry<float>("FishPay").Value);
        Assert.NotNull(cat.GetEntry<bool>("DevKeys"));
        Assert.NotNull(cat.GetEntry<string>("UseKey"));
        Assert.Equal(new[] { "gf_rod", "gf_bait", "gf_mackerel", "gf_seabass", "gf_snapper", "gf_salmon", "gf_halibut", "gf_tuna", "gf_goldencarp", "gf_boot" },
                     Catalog.Items.Select(s => s.Id));
    }

    [Fact] // a start that throws leaves the mod inert
    public void AStartThatThrowsLeavesTheModInert()
    {
        // A fresh copy of the mod and its host, where a setting of the mod's name was already
        // made with another type, so the mod's own CreateEntry throws.
        var alc = new AssemblyLoadContext("broken", true);
        // A collectible context, so fresh copies of the host stubs and the mod can be loaded and
        // unloaded.
        var stubs = alc.LoadFromAssemblyPath(typeof(MelonMod).Assembly.Location);
        var mod = alc.LoadFromAssemblyPath(typeof(FishCore).Assembly.Location);
        var cat = stubs.GetType("MelonLoader.MelonPreferences").GetMethod("CreateCategory").Invoke(null, new object[] { "GoneFishing", null });
        // RodPrice is made as a string first, so the mod's own float entry of that name throws.
        cat.GetType().GetMethod("CreateEntry").MakeGenericMethod(typeof(string)).Invoke(cat, new object[] { "RodPrice", "cheap", null, null, false });
        var core = Activator.CreateInstance(mod.GetType("GoneFishing.FishCore"));
        core.GetType().GetMethod("OnInitializeMelon").Invoke(core, null);
        // The error is read from world.Out, the same output the fixture collects.
        Assert.Contains("[GoneFishing] [ERROR] Gone Fishing couldn't start", world.Out.ToString());
        // Ok stays false, the flag the test reads for an inert start.
        Assert.False((bool)mod.GetType("DALVOTEC.ZenroLix.Host").GetField("Ok").GetValue(null));
        alc.Unload();
    }

    [Fact]
    public void ItemsAreRegisteredOnceTheGameRegistryIsThere()
    {
        Assert.DoesNotContain("Registered", world.Before);
        Assert.Contains("[GoneFishing] Registered 10 item(s).", world.Out.ToString());
        foreach (var spec in Catalog.Items)
        {
            // Each registered definition must match its catalog entry's name, stack limit and
            // price.
            var def = Registry.GetItem<StorableItemDefinition>(spec.Id);
            Assert.Equal(spec.Name, def.Name);
            Assert.Equal(spec.StackLimit, def.StackLimit);
            Assert.Equal(spec.Price, def.BasePurchasePrice);
            // The rendered icon is kept from unloading; the placeholder one is not.
            Assert.Equal(HideFlags.DontUnloadUnusedAsset, def.Icon.hideFlags);
            var model = spec.Template.transform.Find("Model");
            // The first MeshFilter under the template's Model child, including inactive ones, must
            // have a mesh with vertices; the item id names any failure.
            Assert.True(model.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.vertices.Length > 0, spec.Id);
        }
    }
}
