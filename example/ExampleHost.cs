// The host's part: builds a small game world, starts the mod as the mod loader does, runs frames
// (60 a second) and carries out typed commands. Everything the mod logs, notifies or plays is
// printed by the stand-ins as it happens.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GoneFishing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using S1API.Lifecycle;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GoneFishing.Example;

/// <summary>
/// Drives the mod outside the game: BuildWorld sets up the scene, Start creates the mod and loads
/// the save, and each Run command advances the same frame clock through Frame. BuildWorld must come
/// before Start, and Start before any Frame, since Frame calls into Mod.
/// </summary>
public sealed class ExampleHost
{
    public FishCore Mod;
    public GameObject PlayerObject, CameraObject;
    public PlayerInventory Inventory;
    public LoadManager Loads;
    public string SlotFolder;
    /// <summary>
    /// One frame at 60 a second. wait, hold and rhold turn seconds into frames at the same rate,
    /// e.g. wait 1.5 runs 90 frames.
    /// </summary>
    const float Step = 1f / 60f;

    /// <summary>The world: ground beside open water, Randy's building, the player, the game's managers.</summary>
    public void BuildWorld(bool withRegistry = true)
    {
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, -50f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 100f);     // top at y 0, z -100..0

        var water = new GameObject("Sea");
        // Centre z 60 and depth 120 put the water from z 0 to 120, so it begins exactly where the
        // ground ends.
        water.transform.position = new Vector3(0f, -3f, 60f);
        var wb = water.AddComponent<BoxCollider>();
        wb.size = new Vector3(200f, 4f, 120f);                                     // the water line at y -1
        wb.isTrigger = true;
        water.AddComponent<WaterCollider>();

        var house = new GameObject("RandysBaitAndTackle");
        // With the body centred 2 up and 4 tall, the building stands on the ground from y 0 to 4,
        // across x -24..-16 and z -18..-12.
        house.transform.position = new Vector3(-20f, 0f, -15f);
        var body = house.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 2f, 0f); body.size = new Vector3(8f, 4f, 6f);
        var building = house.AddComponent<NPCEnterableBuilding>();
        building.BuildingName = "Randy's Bait & Tackle";
        var doorGo = new GameObject("Door");
        doorGo.transform.SetParent(house.transform, false);
        // Local z 3 is half the body's depth of 6, so the door sits on the building's front face;
        // the access point is 1.5 further out, at world (-20, 0, -10.5).
        doorGo.transform.localPosition = new Vector3(0f, 0f, 3f);
        var ap = new GameObject("AccessPoint");
        ap.transform.SetParent(doorGo.transform, false);
        ap.transform.localPosition = new Vector3(0f, 0f, 1.5f);
        var door = doorGo.AddComponent<StaticDoor>();
        door.AccessPoint = ap.transform;
        building.Doors = new[] { door };

        var managers = new GameObject("Managers");
        // With withRegistry false there is no registry until AddRegistry is called.
        if (withRegistry) AddRegistry();
        managers.AddComponent<GameInput>();
        managers.AddComponent<NotificationsManager>();
        managers.AddComponent<LoadingScreen>();
        Loads = managers.AddComponent<LoadManager>();
        managers.AddComponent<Lobby>();

        PlayerObject = new GameObject("Player");
        // On the ground, 5 units short of the water's edge at z 0; the camera below puts the eye
        // at world (0, 1.7, -5).
        PlayerObject.transform.position = new Vector3(0f, 0f, -5f);
        PlayerObject.AddComponent<Player>();
        PlayerObject.AddComponent<PlayerMovement>();
        Inventory = PlayerObject.AddComponent<PlayerInventory>();
        // The MainCamera tag is what Camera.main looks for.
        CameraObject = new GameObject("Camera") { tag = "MainCamera" };
        CameraObject.transform.SetParent(PlayerObject.transform, false);
        CameraObject.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        var pc = CameraObject.AddComponent<PlayerCamera>();
        pc.Camera = CameraObject.AddComponent<Camera>();

        S1API.Money.Money.Balance = 500f;
        S1API.GameTime.TimeManager.CurrentTime = 1200;
        // Relative to the working directory, so runs started from the same directory share one
        // slot and its creation stamp.
        SlotFolder = Path.Combine(Directory.GetCurrentDirectory(), "Saves", "SaveGame_1");
    }

    /// <summary>The game's item registry, with the base item the mod waits for.</summary>
    public void AddRegistry()
    {
        var reg = new GameObject("Registry").AddComponent<Registry>();
        reg.AddToRegistry(new StorableItemDefinition { ID = "grandfatherclock", Name = "Grandfather Clock", StackLimit = 1 });
        // A small item whose stored model has a footprint, as the game's own baggie does.
        var stored = reg.gameObject.AddComponent<Il2CppScheduleOne.Storage.StoredItem>();
        stored._coordinateFootprintTilePairs.Add(new Il2CppScheduleOne.Tiles.CoordinateFootprintTilePair());
        reg.AddToRegistry(new StorableItemDefinition { ID = "baggie", Name = "Baggie", StackLimit = 20, StoredItem = stored });
    }

    /// <summary>Starts at the menu as the loader does, runs a second, then loads the save.</summary>
    public void Start()
    {
        Mod = new FishCore();
        // Called once, then 60 frames (one second) run while IsGameLoaded is still false, as at
        // the menu.
        Mod.OnInitializeMelon();
        Frames(60);
        Load();
    }

    /// <summary>The save's slot keeps its creation time, so it stays the same from run to run.</summary>
    void Load(bool fresh = false)
    {
        Directory.CreateDirectory(SlotFolder);
        string stamp = Path.Combine(SlotFolder, "created.txt");
        // Written only on the first run or for a new game; otherwise the stored ticks are reused,
        // so the slot's DateCreated stays fixed.
        if (fresh || !File.Exists(stamp)) File.WriteAllText(stamp, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        long created = long.Parse(File.ReadAllText(stamp), CultureInfo.InvariantCulture);
        Loads.ActiveSaveInfo = new SaveInfo { SavePath = SlotFolder, DateCreated = new Il2CppSystem.DateTime(created, Il2CppSystem.DateTimeKind.Utc) };
        // The save info and the loaded flag are both set before the event is raised, so its
        // handlers already see a loaded game with its slot.
        Loads.IsGameLoaded = true;
        GameLifecycle.RaiseLoadComplete();
    }

    /// <summary>
    /// Raises the scene-change event while the game still counts as loaded, then clears the flag
    /// and runs 30 frames so per-frame code runs in the unloaded state before the next Load.
    /// </summary>
    void Leave()
    {
        GameLifecycle.RaisePreSceneChange();
        Loads.IsGameLoaded = false;
        Frames(30);
    }

    public void Frame()
    {
        // The clock moves before the mod runs, so OnUpdate sees this frame's count and time; game
        // time and unscaled time always advance together.
        Time.frameCount++;
        Time.deltaTime = Step;
        Time.time += Step;
        Time.unscaledTime += Step;
        Mod.OnUpdate();
        MelonCoroutines.Step();
        // Cleared just before OnGUI, so press and screen read only the labels of the latest frame.
        GUI.Drawn.Clear();
        Mod.OnGUI();
        Object.EndOfFrame();
        // Cleared last, so a key added to Down counts as pressed for one frame only, while Held
        // lasts until it is removed.
        Input.Down.Clear();
    }

    public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

    /// <summary>
    /// The key is in Down for the first frame only and in Held for max(1, round(seconds × 60))
    /// frames, then one more frame runs after release: hold 0.5 gives 30 held frames plus 1, click
    /// gives 1 plus 1.
    /// </summary>
    void Press(KeyCode k, float seconds = 0f)
    {
        Input.Down.Add(k);
        Input.Held.Add(k);
        Frames(Math.Max(1, (int)Math.Round(seconds * 60f)));
        Input.Held.Remove(k);
        Frame();
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same whatever the machine's locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Carries out one typed command.</summary>
    public void Run(string line)
    {
        // Arguments are read by position without count checks, so each command needs the ones it
        // uses.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        // Everything after the first word, inner spaces kept, for press and scene: "press  Buy
        // now" gives "Buy now".
        string rest = line.Trim().Substring(a[0].Length).Trim();
        switch (a[0])
        {
            case "frames": Frames(int.Parse(a[1])); break;
            case "wait": Frames((int)Math.Round(F(a[1]) * 60f)); break;
            case "click": Press(KeyCode.Mouse0); break;
            case "hold": Press(KeyCode.Mouse0, F(a[1])); break;
            case "rhold": Press(KeyCode.Mouse1, F(a[1])); break;
            case "key":
                var k = Enum.Parse<KeyCode>(a[1], true);
                bool alt = a.Length > 2 && a[2] == "alt";
                // LeftAlt is held through the press and removed afterwards, even if it was held
                // before.
                if (alt) Input.Held.Add(KeyCode.LeftAlt);
                Press(k);
                Input.Held.Remove(KeyCode.LeftAlt);
                break;
            case "press":
                // The first drawn label whose text begins with rest, matched case-sensitively;
                // with no match, FirstOrDefault gives a default entry whose text is null.
                var label = GUI.Drawn.FirstOrDefault(d => d.text.StartsWith(rest, StringComparison.Ordinal));
                if (label.text == null) { Console.WriteLine($"> no label starts with \"{rest}\""); break; }
                // Puts the mouse on the label's centre, flipping y from the GUI's top-left origin
                // to the screen's bottom-left one: height 1080 and a label at y 100, 40 tall, give
                // 960, which Ui.MouseGui turns back into 120, the label's middle.
                Input.mousePosition = new Vector3(label.rect.x + label.rect.width / 2f, Screen.height - label.rect.y - label.rect.height / 2f, 0f);
                Press(KeyCode.Mouse0);
                break;
            case "goto": PlayerObject.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3])); Frame(); break;
            case "look":
                var dir = new Vector3(F(a[1]), F(a[2]), F(a[3])) - CameraObject.transform.position;
                // Aimed from the camera; the body turns only about the vertical axis, with height
                // dropped, while the camera takes the full direction including pitch.
                PlayerObject.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
                CameraObject.transform.rotation = Quaternion.LookRotation(dir);
                Frame();
                break;
            case "give":
                var def = Registry.GetItem<ItemDefinition>(a[1]);
                if (def == null) { Console.WriteLine($"> no item {a[1]}"); break; }
                Inventory.AddItemToInventory(def.GetDefaultInstance(a.Length > 2 ? int.Parse(a[2]) : 1));
                Frame();
                break;
            case "equip":
                // "none" empties the hand; otherwise the first hotbar slot holding that id,
                // ignoring case, and no match also leaves nothing in hand.
                Inventory.equippedSlot = a[1] == "none" ? null
                    : Inventory.hotbarSlots.FirstOrDefault(s => s.ItemInstance != null && string.Equals(s.ItemInstance.ID, a[1], StringComparison.OrdinalIgnoreCase));
                Frame();
                break;
            case "cash": S1API.Money.Money.Balance = F(a[1]); break;
            case "time": S1API.GameTime.TimeManager.CurrentTime = int.Parse(a[1]); break;
            case "inv":
                foreach (var s in Inventory.hotbarSlots)
                    if (s.ItemInstance != null) Console.WriteLine($"> {s.ItemInstance.ID} x{s.ItemInstance.Quantity}{(s == Inventory.equippedSlot ? " (in hand)" : "")}");
                Console.WriteLine($"> cash ${S1API.Money.Money.Balance:0}");
                break;
            case "screen": foreach (var d in GUI.Drawn) Console.WriteLine("> " + d.text.Replace("\n", " / ")); break;
            case "scene":
                foreach (var go in Object.FindObjectsOfType<GameObject>())
                    if (go.name.StartsWith(rest, StringComparison.Ordinal))
                        Console.WriteLine($"> {go.name} at {go.transform.position:0.00} turned {go.transform.eulerAngles.y:0}");
                break;
            case "dev":
                // Only public static methods of Dev, found by exact name, invoked with no
                // arguments and their result printed, so a method that takes parameters makes
                // Invoke throw.
                var m = typeof(Dev).GetMethod(a[1], BindingFlags.Public | BindingFlags.Static);
                Console.WriteLine("> " + (m == null ? "no such call" : m.Invoke(null, null)));
                break;
            case "save": GameLifecycle.RaiseSaveStart(); break;
            case "reload": Leave(); Load(); break;
            // As reload, but the stamp is rewritten, so the slot gets a new creation time.
            case "newgame": Leave(); Load(fresh: true); break;
            // Joins the lobby kept in the named file as the given member id, leaving any lobby
            // joined before.
            case "lobby": Lobby.Join(a[1], ulong.Parse(a[2])); break;
            // No argument or "on" turns typing on; any other word turns it off.
            case "typing": GameInput.IsTyping = a.Length < 2 || a[1] == "on"; break;
            default: Console.WriteLine($"> unknown command: {a[0]}"); break;
        }
    }
}
