// Starts the example: the world, the mod, then one command a line from standard input.
using System;
using System.Reflection;
using GoneFishing.Example;

// The mod loader loads the companion mod's assembly when that mod is installed.
if (Array.IndexOf(args, "--with-companion") >= 0) Assembly.Load("EldeLio.Schedule2");

var host = new ExampleHost();
host.BuildWorld();
host.Start();
string line;
while ((line = Console.ReadLine()) != null) host.Run(line);
Il2CppScheduleOne.Networking.Lobby.Leave();
MelonLoader.MelonPreferences.Save();
