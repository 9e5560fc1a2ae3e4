// Stand-in for the game's types: singletons, the item registry, game input, notices, loading and saves.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The single live instance of T: the first active one in the scene, kept while it lives.</summary>
    public static partial class Singleton<T> where T : UnityEngine.Object
    {
        static T _it;
        public static T Instance =>
            (UnityEngine.Object)_it != null ? _it : (_it = UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault());
    }

    public static partial class PlayerSingleton<T> where T : UnityEngine.Object
    {
        public static T Instance => Singleton<T>.Instance;
    }

    public static partial class NetworkSingleton<T> where T : UnityEngine.Object
    {
        public static T Instance => Singleton<T>.Instance;
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition, by id (ids match regardless of case).</summary>
    public partial class Registry : MonoBehaviour
    {
        readonly Dictionary<string, ItemDefinition> _items = new(StringComparer.OrdinalIgnoreCase);
        public static Registry Instance => Singleton<Registry>.Instance;
        public static bool InstanceExists => Instance != null;
        public void AddToRegistry(ItemDefinition item) => _items[item.ID] = item;
        public static bool ItemExists(string id) => GetItem<ItemDefinition>(id) != null;
        public static T GetItem<T>(string id) where T : ItemDefinition
        {
            var r = Instance;
            return r != null && id != null && r._items.TryGetValue(id, out var d) ? d as T : null;
        }
    }

    /// <summary>The game's buttons, read from Unity's mouse; nothing fires while its PlayerInput is switched off.</summary>
    public partial class GameInput : MonoBehaviour
    {
        public enum ButtonCode { PrimaryClick }
        /// <summary>A text box has the keyboard.</summary>
        public static bool IsTyping;
        public UnityEngine.InputSystem.PlayerInput PlayerInput =>
            GetComponent<UnityEngine.InputSystem.PlayerInput>() ?? gameObject.AddComponent<UnityEngine.InputSystem.PlayerInput>();

        static bool Live()
        {
            var g = Singleton<GameInput>.Instance;
            return g == null || g.PlayerInput.inputIsActive;
        }
        public static bool GetButtonDown(ButtonCode b) => Live() && Input.GetMouseButtonDown(0);
        public static bool GetButton(ButtonCode b) => Live() && Input.GetMouseButton(0);
    }
}

namespace UnityEngine.InputSystem
{
    public partial class PlayerInput : MonoBehaviour
    {
        public bool inputIsActive { get; private set; } = true;
        /// <summary>
        /// Unlike Unity's Input System, where ActivateInput and DeactivateInput enable and disable
        /// the player's input actions, this stub only flips the inputIsActive flag, which GameInput
        /// checks before it reads the mouse.
        /// </summary>
        public void ActivateInput() => inputIsActive = true;
        public void DeactivateInput() => inputIsActive = false;
    }
}

namespace Il2CppScheduleOne.UI
{
    public partial class NotificationsManager : MonoBehaviour
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
            => Console.Out.WriteLine($"[notice] {title}: {subtitle}");
    }

    public partial class LoadingScreen : MonoBehaviour
    {
        public bool IsOpen;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopListing
    {
        public partial class CategoryInstance : Il2CppObjectBase { }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public partial class LoadManager : MonoBehaviour
    {
        public bool IsGameLoaded;
        public SaveInfo ActiveSaveInfo;
        public string LoadedGameFolderPath;
    }

    public partial class SaveInfo : Il2CppObjectBase
    {
        public string SavePath;
        public Il2CppSystem.DateTime DateCreated;
    }
}

namespace Il2CppTMPro
{
    public partial class TMP_InputField : MonoBehaviour
    {
        public bool isFocused;
    }
}
