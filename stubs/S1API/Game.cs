// Stand-in for the S1API modding API: game lifecycle events, cash, the game clock.
using System;

namespace S1API.Lifecycle
{
    public static partial class GameLifecycle
    {
        public static event Action OnLoadComplete, OnSaveStart, OnPreSceneChange;

        /// <summary>Host: a save finished loading.</summary>
        public static void RaiseLoadComplete() => OnLoadComplete?.Invoke();
        /// <summary>Host: the game starts saving.</summary>
        public static void RaiseSaveStart() => OnSaveStart?.Invoke();
        /// <summary>Host: the scene is about to change (leaving to the menu).</summary>
        public static void RaisePreSceneChange() => OnPreSceneChange?.Invoke();
    }
}

namespace S1API.Money
{
    /// <summary>The player's cash balance (host-settable through Balance).</summary>
    public static partial class Money
    {
        public static float Balance;

        public static float GetCashBalance() => Balance;

        /// <summary>Changes the balance; the on-screen change and the cash sound are one printed line.</summary>
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false)
        {
            Balance += amount;
            if (visualizeChange || playCashSound)
                Console.Out.WriteLine($"[Cash] {(amount < 0 ? "-" : "+")}${Math.Abs(amount):0.##} (now ${Balance:0.##}){(playCashSound ? " *cash sound*" : "")}");
        }
    }
}

namespace S1API.GameTime
{
    public static partial class TimeManager
    {
        /// <summary>The game clock as hhmm (host sets it).</summary>
        public static int CurrentTime { get; set; } = 1200;
    }
}
