// Stand-in for the MelonLoader mod loader: the mod base class, its logger, coroutines and the UserData folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    /// <summary>The base of a mod; the host creates the mod and calls the virtuals.</summary>
    public abstract partial class MelonMod
    {
        static int _count;
        MelonLogger.Instance _logger;
        HarmonyLib.Harmony _harmony;

        /// <summary>Prints "[&lt;the mod class's namespace&gt;] message".</summary>
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(GetType().Namespace ?? GetType().Name);
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(GetType().FullName + "#" + (++_count));

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public static partial class MelonLogger
    {
        /// <summary>A named logger writing one line per call to Console.Out.</summary>
        public partial class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.Out.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.Out.WriteLine($"[{_name}] [WARNING] {txt}");
            public void Error(string txt) => Console.Out.WriteLine($"[{_name}] [ERROR] {txt}");
        }
    }

    /// <summary>Coroutines the host advances once a frame with Step().</summary>
    public static partial class MelonCoroutines
    {
        static readonly List<Stack<IEnumerator>> Running = new List<Stack<IEnumerator>>();

        public static void Start(IEnumerator routine)
        {
            if (routine == null) return;
            var s = new Stack<IEnumerator>();
            s.Push(routine);
            Running.Add(s);
        }

        /// <summary>Host: advances every running coroutine to its next yield (a yielded IEnumerator runs inline).</summary>
        public static void Step()
        {
            foreach (var s in Running.ToArray())
            {
                try
                {
                    while (s.Count > 0)
                    {
                        var top = s.Peek();
                        if (!top.MoveNext()) { s.Pop(); continue; }
                        if (top.Current is IEnumerator inner) { s.Push(inner); continue; }
                        break;   // null or anything else: wait for the next frame
                    }
                }
                catch (Exception e) { s.Clear(); Console.Out.WriteLine("[MelonLoader] [ERROR] Coroutine: " + e.Message); }
                if (s.Count == 0) Running.Remove(s);
            }
        }
    }
}

namespace MelonLoader.Utils
{
    public static partial class MelonEnvironment
    {
        /// <summary>The UserData folder in the current working folder, created on use.</summary>
        public static string UserDataDirectory => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "UserData")).FullName;
    }
}
