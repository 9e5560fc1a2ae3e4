using System;
using System.Diagnostics;
using System.IO;
using GoneFishing.Example;

namespace GoneFishing.Tests;

/// <summary>
/// The mod keeps its state in statics, so one world is started per test process, in a folder of
/// its own, as the example starts it; its printed lines are kept.
/// </summary>
public sealed class World
{
    public readonly ExampleHost Host = new();
    public readonly StringWriter Out = new();
    public string Before;   // what was printed while the game's registry was not there yet

    public World()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("gf-world").FullName);
        Console.SetOut(Out);
        Host.BuildWorld(withRegistry: false);
        Host.Start();
        Host.Run("wait 2");
        Before = Out.ToString();
        Host.AddRegistry();
        Host.Run("wait 10");
    }

    /// <summary>The example itself, started in a fresh folder (or the given one) with these commands.</summary>
    public static string Example(string input, string folder = null, string args = "")
    {
        folder ??= Directory.CreateTempSubdirectory("gf-example").FullName;
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(ExampleHost).Assembly.Location}\" {args}")
        { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        p.StandardInput.Write(input.Replace(";", "\n") + "\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}

[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<World> { }
