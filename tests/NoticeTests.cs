using System;
using System.IO;
using System.Runtime.Loader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace GoneFishing.Tests;

[Collection("world")]
public class NoticeTests(World world)
{
    const string Notice = "[notice] Gone Fishing: Gone Fishing: Randy has a bait & rod stand";
    const string Cleared = "[GoneFishing] Input: something left the game thinking you were still typing (typing); cleared so you can use things again.";

    [Fact] // sent on the first start only, remembered in the preferences file
    public void TheWhereToBuyNoticeIsSentOncePerInstall()
    {
        var folder = Directory.CreateTempSubdirectory("gf-notice").FullName;
        var first = World.Example("wait 8", folder);
        Assert.Single(first.Split('\n'), l => l.StartsWith(Notice));
        Assert.Contains("WhereNoticeShown = true", File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg")));
        var second = World.Example("wait 8", folder);
        Assert.Contains("Registered 10 item(s).", second);
        Assert.DoesNotContain("[notice]", second);
    }

    [Theory] // the saved setting decides, not whether it exists
    [InlineData("true", false)]
    [InlineData("false", true)]
    public void TheNoticeGoesByTheSavedSetting(string shown, bool sent)
    {
        var folder = Directory.CreateTempSubdirectory("gf-notice").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "UserData"));
        File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), $"[GoneFishing]\nWhereNoticeShown = {shown}\n");
        Assert.Equal(sent, World.Example("wait 8", folder).Contains(Notice));
    }

    [Theory] // linked up with the companion (its dev keys give), else on its own
    [InlineData("--with-companion", "[GoneFishing] Linked up with Fortify Your Base 1.0.0-standin.", true)]
    [InlineData("", "[GoneFishing] Running on its own.", false)]
    public void LinkedModeFollowsTheCompanion(string args, string line, bool devKeys)
    {
        var o = World.Example("wait 8;key U alt;inv", args: args);
        Assert.Contains(line, o);
        Assert.Equal(devKeys, o.Contains("> gf_bait x2"));
    }

    [Theory] // a companion below contract level 3 counts as absent, and its use key is not read
    [InlineData(2, false, "E")]
    [InlineData(3, true, "F")]
    public void ACompanionBelowLevelThreeCountsAsAbsent(int level, bool present, string useKey)
    {
        // Fresh copies of the host, the mod and the companion, so the cached answer starts unprobed.
        var alc = new AssemblyLoadContext("companion", true);
        alc.LoadFromAssemblyPath(typeof(MelonMod).Assembly.Location);
        var mod = alc.LoadFromAssemblyPath(typeof(FishCore).Assembly.Location);
        var htf = alc.LoadFromAssemblyPath(Path.Combine(Path.GetDirectoryName(typeof(FishCore).Assembly.Location), "EldeLio.Schedule2.dll"));
        htf.GetType("HoldTheFort.FortifyApi").GetProperty("Level").SetValue(null, level);
        Assert.Equal(present, (bool)mod.GetType("DALVOTEC.FybCommon.FybLink").GetProperty("Present").GetValue(null));
        Assert.Equal(useKey, mod.GetType("DALVOTEC.FybCommon.FortifyApi").GetProperty("UseKey").GetValue(null).ToString());
        alc.Unload();
    }

    [Fact] // the typing flag left on is cleared after 2 s
    public void AStuckTypingFlagIsClearedAfterTwoSeconds()
    {
        var o = World.Example("wait 8;typing on;wait 1;inv;wait 2");
        int inv = o.IndexOf("> cash $", StringComparison.Ordinal);
        Assert.True(inv > 0 && o.IndexOf(Cleared, StringComparison.Ordinal) > inv, o);
    }

    [Fact] // not while a UI element is open, even with the cursor locked; once it shuts, it is
    public void TheWatchdogLeavesTheFlagWhileAUiElementIsOpen()
    {
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        cam.AddActiveUIElement("test");
        GameInput.IsTyping = true;
        try
        {
            world.Host.Run("wait 3");
            Assert.True(GameInput.IsTyping);
            cam.RemoveActiveUIElement("test");
            world.Host.Run("wait 3");
            Assert.False(GameInput.IsTyping);
        }
        finally { cam.RemoveActiveUIElement("test"); GameInput.IsTyping = false; }
    }
}
