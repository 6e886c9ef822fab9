// The host: does the BepInEx loader's and the game's part for the plug-in, no more. It builds the
// scene objects the game has (player manager, card choice, Arms Race mode, camera, time handler),
// creates Plugin on a GameObject as the loader does (Awake, then Start), runs frames and OnGUI,
// fires the game-mode hooks in the game's order and reads typed commands on stdin, one a line.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CyroTix;
using Photon.Pun;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

public static class HostGame
{
    /// <summary>
    /// Null until Load has run; the set command reads the plug-in's Config through it.
    /// </summary>
    public static Plugin Plugin { get; private set; }
    /// <summary>
    /// Every line the host writes goes through this. Load hooks both loggers to lambdas that read
    /// Print at call time, so reassigning it later also redirects log output.
    /// </summary>
    public static Action<string> Print = Console.WriteLine;
    /// <summary>
    /// Used only by the help command, which pads each command to 24 columns; Execute's switch does
    /// not read this table.
    /// </summary>
    static readonly (string command, string help)[] Help =
    {
        ("players N", "add N players, teams alternating"), ("start", "game start, point start, battle start"),
        ("point", "point end, revive, point start, battle start"), ("end", "point end, game end"), ("hook NAME", "fire one game-mode hook"),
        ("pick P CARD", "give player P the card by its registered name"), ("cards", "list registered cards"),
        ("offer P N", "draw N cards that the card choice offers player P"), ("shoot P", "player P fires"), ("block P", "player P blocks"),
        ("aim P X Y", "point player P's aim"), ("frames N", "run N frames"), ("press KEYS", "press keys, e.g. LeftControl+LeftShift+F10"),
        ("hold KEY / release KEY", "hold or let go of a key"), ("gui", "print what OnGUI draws"), ("click TEXT", "click a drawn button or toggle"),
        ("type TEXT", "type into the focused text field"), ("stats P", "print player P's stats"),
        ("set SECTION KEY VALUE", "change a config entry"), ("menu", "open the mod options menu and print it"),
        ("option NAME VALUE", "set a menu toggle by its label or a field by its Section:Key"), ("button TEXT", "press a menu button"), ("help", "this list"), ("quit", "leave"),
    };

    /// <summary>Builds the scene and loads the plug-in as BepInEx does.</summary>
    public static Plugin Load()
    {
        // Unity's Object truth test makes a second call return the loaded plug-in instead of
        // building a second scene.
        if (Plugin) return Plugin;
        BepInEx.Logging.Logger.Listener = line => Print(line);
        EngineLoop.Log = line => Print(line);
        // The game's singletons are created before the plug-in component, so they exist when the
        // plug-in is created. Each of them sets its static instance in Awake.
        new GameObject("PlayerManager").AddComponent<PlayerManager>();
        new GameObject("CardChoice").AddComponent<CardChoice>();
        new GameObject("PlayerAssigner").AddComponent<PlayerAssigner>();
        // PhotonView goes on first because GM_ArmsRace's Awake takes it from the same object.
        // GM_ArmsRace later sends its round RPC through that view.
        var mode = new GameObject("GameMode"); mode.AddComponent<PhotonView>(); mode.AddComponent<GM_ArmsRace>();
        new GameObject("TimeHandler").AddComponent<TimeHandler>();
        // Camera precedes MainCam because MainCam's Awake looks the Camera up on the same object.
        var cam = new GameObject("MainCamera"); cam.AddComponent<Camera>(); cam.AddComponent<MainCam>();
        // GM_ArmsRace reports both team scores to this handler each time a point is won.
        GameModeManager.CurrentHandler = new ArmsRaceHandler();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        EngineLoop.Frame();
        return Plugin;
    }

    /// <summary>
    /// Root object of the options menu last opened by the menu command. MenuItem returns null until
    /// it is set.
    /// </summary>
    static GameObject menu;
    /// <summary>
    /// Text of the first TextMeshProUGUI on the object or below it, inactive ones included, or null
    /// when there is none.
    /// </summary>
    static string Label(GameObject g) => g.GetComponentInChildren<TMPro.TextMeshProUGUI>(true)?.text;
    /// <summary>
    /// Walks the tree depth first. A child holding a toggle, input field, button or text prints one
    /// line and is not entered; any other child prints its name and then its children two spaces
    /// deeper. The toggle test comes first, so a toggle that also carries a text shows as a toggle.
    /// </summary>
    static void PrintMenu(Transform node, string indent)
    {
        foreach (Transform child in node)
        {
            var g = child.gameObject;
            if (g.GetComponent<UnityEngine.UI.Toggle>() is { } toggle) Print($"{indent}[toggle] {(toggle.isOn ? "[x]" : "[ ]")} {Label(g)}");
            else if (g.GetComponent<TMPro.TMP_InputField>() is { } field) Print($"{indent}[field] {g.name} = {field.text}");
            else if (g.GetComponent<UnityEngine.UI.Button>()) Print($"{indent}[button] {Label(g)}");
            else if (g.GetComponent<TMPro.TextMeshProUGUI>() is { } text) Print($"{indent}[text] {text.text}");
            else { Print($"{indent}{g.name}:"); PrintMenu(child, indent + "  "); }
        }
    }
    /// <summary>
    /// Searches active and inactive objects under the menu and returns the first one whose T
    /// component passes match. Returns null while no menu is open.
    /// </summary>
    static GameObject MenuItem<T>(Func<GameObject, bool> match) where T : Component
        => menu ? menu.GetComponentsInChildren<T>(true).Select(c => c.gameObject).FirstOrDefault(match) : null;

    /// <summary>
    /// Compares the typed id with playerID as text, so "01" does not find player 1. Returns null
    /// when nothing matches.
    /// </summary>
    static Player Get(string id) => PlayerManager.instance.players.FirstOrDefault(p => p.playerID.ToString() == id);
    /// <summary>
    /// Each hook's coroutine runs to its end before the next key fires, so handlers see the hooks
    /// in the order given. Each hook is echoed only after it finishes.
    /// </summary>
    static void Hooks(params string[] keys) { foreach (var key in keys) { EngineLoop.RunToEnd(GameModeManager.TriggerHook(key)); Print("hook " + key); } }
    /// <summary>
    /// Matches cardName first, ignoring case. Only when no card matches does it try the class name
    /// of the card's CustomCard component. Returns null when neither matches.
    /// </summary>
    static CardInfo Card(string name) => CustomCard.cards.FirstOrDefault(c => string.Equals(c.cardName, name, StringComparison.OrdinalIgnoreCase))
        ?? CustomCard.cards.FirstOrDefault(c => string.Equals(c.GetComponent<CustomCard>()?.GetType().Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs one typed command; returns false on quit.</summary>
    public static bool Execute(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // Joins the words from index from onward with single spaces, so runs of spaces in names or
        // typed text collapse to one.
        string rest(int from) => string.Join(" ", words.Skip(from));
        // Resolved from the second word for every command, whether or not the command takes a
        // player. It is null when that word is missing or names no player.
        Player player = words.Length > 1 ? Get(words[1]) : null;
        switch (words[0].ToLowerInvariant())
        {
            case "quit": case "exit": return false;
            case "help": foreach (var (command, help) in Help) Print($"{command,-24} {help}"); break;
            case "players":
                // Defaults to two when no count is given or the count is not a number. A zero or
                // negative count adds no players.
                int count = words.Length > 1 && int.TryParse(words[1], out int n) ? n : 2;
                // Each new id is the current player count and its team is the id's parity. With no
                // players yet, "players 3" spawns ids 0, 1 and 2 on teams 0, 1 and 0.
                for (int i = 0; i < count; i++) { int id = PlayerManager.instance.players.Count; PlayerManager.instance.SpawnPlayer(id % 2, id); Print($"player {id} on team {id % 2}"); }
                break;
            case "start": Hooks(GameModeHooks.HookGameStart, GameModeHooks.HookPointStart, GameModeHooks.HookBattleStart); break;
            case "point":
                Hooks(GameModeHooks.HookPointEnd);
                // Players are revived between PointEnd and PointStart. The truth test skips list
                // entries whose objects were destroyed.
                foreach (var p in PlayerManager.instance.players.Where(p => p)) p.data.healthHandler.Revive();
                Hooks(GameModeHooks.HookPointStart, GameModeHooks.HookBattleStart);
                break;
            case "end": Hooks(GameModeHooks.HookPointEnd, GameModeHooks.HookGameEnd); break;
            case "hook": Hooks(rest(1)); break;
            case "cards": foreach (var c in CustomCard.cards) Print($"{c.cardName} ({c.rarity})"); break;
            case "pick":
                // The card is looked up only once the player is found, so a bad player id is
                // reported rather than the card.
                var card = player ? Card(rest(2)) : null;
                if (!player) Print("No player " + (words.Length > 1 ? words[1] : ""));
                else if (!card) Print("No card named " + rest(2));
                else { CardChoice.Give(player, card); Print($"player {player.playerID} picked {card.cardName}"); }
                break;
            case "offer":
                if (!player) { Print("No player"); break; }
                // Offers five cards unless a count follows. A count that is not a number throws,
                // and Main prints the error.
                foreach (var c in CardChoice.instance.Offer(player, words.Length > 2 ? int.Parse(words[2]) : 5)) Print("offered " + c.cardName);
                break;
            // Attack returns false while the cooldown is still running or the magazine is empty;
            // both cases are reported as not ready.
            case "shoot": if (player) Print(player.data.weaponHandler.gun.Attack(0f) ? "shot" : "gun not ready"); break;
            // TryBlock does nothing while the block is on cooldown. Reading IsBlocking right
            // afterwards tells which of the two happened.
            case "block": if (player) { player.data.block.TryBlock(); Print(player.data.block.IsBlocking() ? "blocking" : "block on cooldown"); } break;
            // Needs both X and Y. A missing or non-numeric value throws before anything is
            // assigned, so the aim stays as it was.
            case "aim": if (player) player.data.aimDirection = new Vector3(float.Parse(words[2]), float.Parse(words[3])); break;
            case "frames": for (int i = 0, f = words.Length > 1 ? int.Parse(words[1]) : 1; i < f; i++) EngineLoop.Frame(); break;
            case "press":
                // Key names are split on + and parsed ignoring case, so leftcontrol+f10 gives
                // LeftControl and F10. An unknown name throws before any key is pressed.
                var keys = words[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                // Only the Press call is inside the loop. All keys go down together, then a single
                // frame and a single GUI pass see them held and just pressed.
                foreach (var k in keys) Input.Press(k); EngineLoop.Frame(); EngineLoop.Gui();
                // Every key is released and a second frame runs, so nothing stays held after the
                // command ends.
                foreach (var k in keys) Input.Release(k); EngineLoop.Frame();
                break;
            case "hold": Input.Press(Enum.Parse<KeyCode>(words[1], true)); break;
            case "release": Input.Release(Enum.Parse<KeyCode>(words[1], true)); break;
            case "gui": EngineLoop.Gui(); foreach (var text in GUI.Drawn) Print(text); break;
            // A GUI pass runs after the queued click, and after typed text, so OnGUI can act on
            // it.
            case "click": GUI.Click(rest(1)); EngineLoop.Gui(); break;
            case "type": GUI.Type(rest(1)); EngineLoop.Gui(); break;
            case "stats":
                if (!player) { Print("No player"); break; }
                var d = player.data; var gun = d.weaponHandler.gun;
                Print($"player {player.playerID} team {player.teamID}: health {d.health:0.#}/{d.maxHealth:0.#} dead {d.dead} damage {gun.damage:0.###} attack {gun.attackSpeed:0.###} " +
                      $"projectile speed {gun.projectileSpeed:0.###} ammo {d.weaponHandler.GetComponentInChildren<GunAmmo>()?.maxAmmo} move {d.stats.movementSpeed:0.###} size {d.stats.sizeMultiplier:0.###} block cd {d.block.Cooldown():0.##}");
                // currentCards holds each pick's source card, so a card picked twice is listed
                // twice.
                Print("cards: " + string.Join(", ", d.currentCards.Select(c => c.cardName)));
                break;
            case "set":
                // Section and key must match exactly, including case.
                var entry = Plugin.Config.Keys.FirstOrDefault(k => k.Section == words[1] && k.Key == words[2]);
                if (entry == null) { Print($"No setting {words[1]}/{words[2]}"); break; }
                // SetSerializedValue swallows parse errors, so an unparsable value leaves the
                // entry unchanged. The echoed BoxedValue shows what the entry holds afterwards,
                // after any clamping.
                Plugin.Config[entry].SetSerializedValue(rest(3)); Print($"{words[1]}/{words[2]} = {Plugin.Config[entry].BoxedValue}");
                break;
            // A menu left by an earlier menu command is destroyed first, so MenuItem cannot find
            // its controls. The tree prints from the parent of the object OpenMenu returns.
            case "menu": if (menu) UnityEngine.Object.Destroy(menu); menu = UnboundLib.Unbound.OpenMenu("CyroTix").transform.parent.gameObject; PrintMenu(menu.transform, ""); break;
            case "option":
                // The last word is the value and the words between are the name, so labels with
                // spaces work: "option Show damage true" sets the toggle labelled "Show damage".
                var value = words.Last(); var name = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                // Input fields are matched by object name and are tried before toggles. After the
                // text is set, onEndEdit is fired with the value so its listeners run as they
                // would when an edit finishes.
                if (MenuItem<TMPro.TMP_InputField>(g => g.name == name) is { } box) { var input = box.GetComponent<TMPro.TMP_InputField>(); input.text = value; input.onEndEdit.Invoke(value); Print($"{name} = {input.text}"); }
                else if (MenuItem<UnityEngine.UI.Toggle>(g => Label(g) == name) is { } item) { item.GetComponent<UnityEngine.UI.Toggle>().isOn = bool.Parse(value); Print($"{name} = {value}"); }
                else Print("No option " + name);
                break;
            case "button":
                // Buttons are matched by their label text and pressed through onClick.
                if (MenuItem<UnityEngine.UI.Button>(g => Label(g) == rest(1)) is { } pressed) { pressed.GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); Print("pressed " + rest(1)); }
                else Print("No button " + rest(1));
                break;
            default: Print("Unknown command " + words[0] + "; try help"); break;
        }
        return true;
    }

    public static void Main()
    {
        Load();
        Print("Ready; type help for the commands.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A failing command prints its exception message and the loop goes on. Only quit, exit
            // or the end of input stops it.
            try { if (!Execute(line)) break; }
            catch (Exception e) { Print("error: " + e.Message); }
        }
    }
}
