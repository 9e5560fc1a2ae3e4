using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DALVOTEC.ZenroLix;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GoneFishing.Tests;

/// <summary>
/// Co-op in the shared world (the mod is lobby member 1); the other members are written into the
/// lobby file as another example would leave it. Each test leaves the lobby at its end.
/// </summary>
[Collection("world")]
public class CoopTests(World world)
{
    readonly string file = Path.GetFullPath("coop-" + Guid.NewGuid().ToString("N") + ".json");

    static string Fish(float x, float z, string rot = "0,0,0,1") => FormattableString.Invariant($"gf_mackerel;{x},0,{z};{rot};1,1,1");

    /// <summary>A member's data as CoopMirror.Publish writes a one-key payload (or one whose length says otherwise).</summary>
    static Dictionary<string, string> Data(string payload, int? total = null)
        => new() { ["wk_gf__0"] = payload, ["wk_gf__n"] = $"{(payload.Length == 0 ? 0 : 1)}|{total ?? payload.Length}" };

    /// <summary>The lobby file: the mod (member 1) first, then these members with their data.</summary>
    void Lobby(params (ulong id, Dictionary<string, string> data)[] others)
        => File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            members = others.Select(o => o.id).Prepend(1ul),
            data = new Dictionary<string, string>(),
            memberData = others.ToDictionary(o => o.id.ToString(), o => o.data ?? new()),
        }));

    Dictionary<string, string> MyData()
        => JsonNode.Parse(File.ReadAllText(file))!["memberData"]?["1"]?.Deserialize<Dictionary<string, string>>() ?? new();

    static GameObject[] Mirrors() => Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("gf_Mirror_", StringComparison.Ordinal)).ToArray();

    static string[] Shown() => Mirrors().Select(g => $"{g.name} {g.transform.position:0.00}").OrderBy(s => s).ToArray();

    static string At(float x, float z) => $"gf_Mirror_gf_mackerel {new Vector3(x, 0f, z):0.00}";

    /// <summary>Joins the lobby, runs the body, and always leaves (a frame out of it clears what was shown).</summary>
    void InLobby(Action body)
    {
        try { world.Host.Run($"lobby {file} 1"); body(); }
        finally { Il2CppScheduleOne.Networking.Lobby.Leave(); world.Host.Run("frames 1"); }
    }

    void Wait() => world.Host.Run("wait 1.6");   // both the build (1.5 s) and the view (1 s) have run since

    [Fact]
    public void OtherMembersLayoutsAreMirroredReplacedAndRemoved()
    {
        Lobby((7, Data(Fish(0, -2))), (8, Data(Fish(1, -3) + "~" + Fish(2, -3))));
        InLobby(() =>
        {
            Wait();
            Assert.Equal(new[] { At(0, -2), At(1, -3), At(2, -3) }, Shown());

            // A look-alike can't be picked up.
            world.Host.Run("goto 0 0 -5"); world.Host.Run("look 0 0 -2");
            Assert.DoesNotContain(GUI.Drawn, d => d.text.Contains("Pick up"));
            world.Host.Run("rhold 1");
            Assert.Equal(3, Mirrors().Length);

            Lobby((7, Data(Fish(0, -4))), (8, Data(Fish(1, -3) + "~" + Fish(2, -3))));   // 7 moved theirs
            Wait();
            Assert.Equal(new[] { At(0, -4), At(1, -3), At(2, -3) }, Shown());

            Lobby((7, Data(Fish(0, -4))));                                                 // 8 left
            Wait();
            Assert.Equal(new[] { At(0, -4) }, Shown());

            Lobby((7, Data("")));                                                          // 7 took it down
            Wait();
            Assert.Empty(Mirrors());
        });
        Assert.Empty(Mirrors());
    }

    [Fact] // a layout longer than one key (3500 characters) is written over several and joined back
    public void ALongLayoutIsSplitOverSeveralKeysAndJoinedBack()
    {
        var spec = Catalog.Get("gf_mackerel");
        var mine = Enumerable.Range(0, 200).Select(i =>
        {
            var go = new GameObject("gf_CoopTest");
            go.transform.position = new Vector3(i * 0.25f, 0f, -30.5f);
            return new Placement.Placed { Go = go, Spec = spec };
        }).ToList();
        Placement.All.AddRange(mine);
        try
        {
            Lobby((7, null));
            InLobby(() =>
            {
                Wait();
                var data = MyData();
                var n = data["wk_gf__n"].Split('|');
                Assert.Equal("3", n[0]);
                Assert.Equal(3500, data["wk_gf__0"].Length);
                Assert.Equal(int.Parse(n[1]), string.Concat(data["wk_gf__0"], data["wk_gf__1"], data["wk_gf__2"]).Length);

                Lobby((7, data));                      // another member publishing just that
                Wait();
                Assert.Equal(Placement.All.Count(p => p.Go != null && p.Go.activeInHierarchy), Mirrors().Length);
                Assert.Contains(At(49.75f, -30.5f), Shown());   // the last piece, in the last key
            });
        }
        finally
        {
            foreach (var p in mine) { Placement.All.Remove(p); Object.Destroy(p.Go); }
        }
    }

    [Fact] // a half-written payload (joined length not the one announced) is ignored, and what was shown stays
    public void AHalfWrittenLayoutIsIgnored()
    {
        Lobby((7, Data(Fish(0, -2))));
        InLobby(() =>
        {
            Wait();
            Lobby((7, Data(Fish(0, -4), total: 999)));
            Wait();
            Assert.Equal(new[] { At(0, -2) }, Shown());
            Lobby((7, Data(Fish(0, -4))));
            Wait();
            Assert.Equal(new[] { At(0, -4) }, Shown());
        });
    }

    [Fact] // a rotation sent rounded (or unnormalised) is normalised again
    public void TheRotationIsRenormalised()
    {
        Lobby((7, Data(Fish(0, -2, "0,3,0,3"))));
        InLobby(() =>
        {
            Wait();
            var q = Assert.Single(Mirrors()).transform.rotation;
            Assert.Equal(0.7071f, q.y, 3);
            Assert.Equal(0.7071f, q.w, 3);
        });
    }

    [Fact] // alone in a lobby nothing is published; once someone else is in it, the layout is
    public void NothingIsPublishedAlone()
    {
        Lobby();
        InLobby(() =>
        {
            Wait();
            Assert.Empty(MyData());
            Lobby((7, null));
            Wait();
            Assert.True(MyData().ContainsKey("wk_gf__n"));
        });
    }
}
