/*
 * Drives the recipe browser plug-in through scripted commands. The constructor resets the engine,
 * registers three plug-ins in the Chainloader registry, creates the plug-in's component and builds
 * the World. Each Run call then parses one command line, sets pointer, key, inventory or config
 * state, and steps frames. Pointer targets are found by searching the overlay (World.Front), and
 * PointOn probes each target by raycast so the pointer lands where the target actually receives
 * it. Screen walks the same overlay tree to print every visible panel as text, followed by the
 * inventory screen when it is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using RecipeBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// Plays the host's part: loads the plug-in as the mod loader does, into the example world, runs
/// the frames and turns each command line into the player's input.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// The Host that the static handlers feed. The constructor sets it and each Run sets it again,
    /// so with several hosts the one used most recently collects the output.
    /// </summary>
    private static Host current;
    /// <summary>
    /// Where Print echoes lines: standard output, unless the constructor is given a writer.
    /// </summary>
    private readonly TextWriter output;

    /// <summary>Everything printed and logged, in order.</summary>
    public List<string> Lines { get; } = new();
    public World World { get; }
    public Plugin Plugin { get; }
    public ConfigFile Config => Plugin.Config;

    /// <summary>
    /// Subscribes once per process, not once per instance. The handlers forward through current, so
    /// a new Host needs no new subscription, and nothing is collected before the first Host exists.
    /// </summary>
    static Host()
    {
        BepInEx.Logging.Logger.Logged += line => current?.Lines.Add(line);
        Player.Messaged += text => current?.Print("Message: " + text);
    }

    public Host(string folder, TextWriter output = null)
    {
        this.output = output ?? System.Console.Out;
        // Set before the plug-in and the world are built, so lines logged while they are created
        // land in this host's Lines.
        current = this;
        // Clears state left by an earlier host. The loop that follows releases input blocks until
        // IsInputBlocked is false, because one release may not be enough.
        Engine.Reset();
        while (GUIManager.IsInputBlocked) GUIManager.BlockInput(false);

        // The loader's own steps: paths, the registry of plug-ins, then the plug-in's GameObject.
        Paths.ConfigPath = Path.Combine(folder, "config");
        Paths.CachePath = Path.Combine(folder, "cache");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The registry is static, so it is emptied before this host adds its three entries. Each
        // Location is only a path string under folder/plugins/<dir>; no file is created there.
        Chainloader.PluginInfos.Clear();
        Register(typeof(Plugin).GetCustomAttribute<BepInPlugin>(), "RecipeBrowser");
        // World.ModGuid is the key that World later reads back to attach the stew item to this
        // plug-in's metadata, so this entry must exist before the World is built.
        Register(new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.20.0"), "Jotunn");
        Register(new BepInPlugin(World.ModGuid, "More Food", "1.0.0"), "MoreFood");
        // The plug-in exists before the world is built. One frame is then stepped, so the first
        // command starts from a world the plug-in has already seen once.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        World = new World();
        Engine.Step();

        // Keys each entry by GUID, so registering the same GUID twice replaces the first entry.
        void Register(BepInPlugin plugin, string dir) => Chainloader.PluginInfos[plugin.GUID] = new PluginInfo
            { Metadata = plugin, Location = Path.Combine(folder, "plugins", dir, dir + ".dll") };
    }

    public void Print(string line)
    {
        Lines.Add(line);
        output.WriteLine(line);
    }

    /// <summary>Runs one command; each runs at least one frame.</summary>
    public void Run(string line)
    {
        current = this;
        // Splits on whitespace but keeps a double-quoted run as one argument without its quotes:
        // click "Bronze sword" right gives click, Bronze sword, right. A blank line or one
        // starting with # is skipped without running a frame.
        List<string> args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
        if (args.Count == 0 || args[0].StartsWith("#")) return;
        // Remembered so that any movement a command causes is reported afterwards; the deliberate
        // teleports are not reported.
        Vector3 from = World.Player.transform.position;
        switch (args[0])
        {
            case "open":
                World.Gui.Show();
                // The container grid is filled straight from the chest's inventory before the
                // frame runs.
                World.Gui.m_containerGrid.UpdateInventory(World.Chest.GetInventory());
                Frame();
                break;
            case "close": World.Gui.Hide(); Frame(); break;
            case "key":
                // Every listed key is pressed in the same frame, so several keys act as a chord.
                // The releases get no frame of their own; they take effect in the next command's
                // first frame.
                List<KeyCode> keys = args.Skip(1).Select(Key).ToList();
                keys.ForEach(Input.Press);
                Frame();
                keys.ForEach(Input.Release);
                break;
            // hold and release spread one key press over several commands, so a key can stay down
            // while other commands run.
            case "hold": Input.Press(Key(args[1])); Frame(); break;
            case "release": Input.Release(Key(args[1])); Frame(); break;
            case "hover": Hover(args[1], args.Skip(2).ToList()); Frame(); break;
            // Click steps its own frames, so no extra Frame follows it. A third argument of right
            // uses the right mouse button.
            case "click": Click(Find(args[1]), args.Count > 2 && args[2] == "right"); break;
            // Takes the raw text after the first "type" in the line, so quotes and repeated spaces
            // survive; the argument split would drop them.
            case "type": Type(line.Substring(line.IndexOf("type", StringComparison.Ordinal) + 4).Trim()); break;
            case "drag":
            case "resize":
                // The grip is Resize for resize, Handle when dragging the recipe window, and
                // Header for any other panel. Arguments 2 and 3 give the pointer offset in screen
                // units.
                GameObject panel = Panel(args[1]);
                Drag(Child(panel, args[0] == "resize" ? "Resize" : args[1] == "window" ? "Handle" : "Header"),
                    new Vector2(float.Parse(args[2]), float.Parse(args[3])), null);
                break;
            case "move":
                // move drags a bookmark either onto the bookmark grid itself (move Wood end) or
                // onto the bookmark named by the fourth argument. Unless it is end, the third
                // argument is read only as a placeholder word.
                GameObject source = Slots(true).First(s => Is(s.Entry, args[1])).gameObject;
                GameObject target = args[2] == "end" ? Child(Panel("bookmarks"), "Grid") : Slots(true).First(s => Is(s.Entry, args[3])).gameObject;
                Drag(source, Vector2.zero, target);
                break;
            case "scroll":
                // The pointer is placed over the scroll area first. Each step is one notch in its
                // own frame: a count of 3 runs three frames of delta -1, and -3 runs three frames
                // of +1.
                Input.mousePosition = PointOn(Child(Panel(args[1]), args[1] == "window" ? "Cards" : "Grid"), true);
                for (int i = 0, n = int.Parse(args[2]); i < Math.Abs(n); i++)
                {
                    Input.mouseScrollDelta = new Vector2(0, n > 0 ? -1 : 1);
                    Frame();
                }
                break;
            case "wait": Engine.Wait(float.Parse(args[1])); break;
            // Inventory changes go through Refresh, so an open inventory screen is redrawn before
            // the frame.
            case "give": World.Player.GetInventory().AddItem(World.Prefabs[args[1]], int.Parse(args[2])); Refresh(); break;
            // RemoveItem takes the item's shared name token, not the prefab key, so NameOf looks
            // the token up from the prefab.
            case "take": World.Player.GetInventory().RemoveItem(NameOf(args[1]), int.Parse(args[2])); Refresh(); break;
            case "chest": World.Chest.GetInventory().AddItem(World.Prefabs[args[1]], int.Parse(args[2])); Refresh(); break;
            // Teleports one unit along x from a placed object. Teleports are excluded from the
            // walking report.
            case "at": World.Player.transform.position = World.Placed[args[1]].transform.position + new Vector3(1, 0, 0); Refresh(); break;
            case "away": World.Player.transform.position = new Vector3(-200, 0, 0); Refresh(); break;
            case "set":
                // Finds the entry by section and key and sets it from its text form, as in set
                // <section> <key> <value>.
                Config[args[1], args[2]].SetSerializedValue(args[3]);
                Frame();
                break;
            // Runs a frame first, so the printout reflects the state after the previous command's
            // last input.
            case "show": Frame(); Print(Screen()); break;
            default: Print("Unknown command: " + line); break;
        }
        Vector3 to = World.Player.transform.position;
        // Only x and z are printed, with at most one decimal each.
        if (to != from && args[0] is not ("at" or "away")) Print($"Player walked from ({from.x:0.#}, {from.z:0.#}) to ({to.x:0.#}, {to.z:0.#})");
    }

    private static void Frame() => Engine.Step();

    /// <summary>
    /// A single digit maps to the top-row key, so "3" gives Alpha3. Anything else is parsed as a
    /// KeyCode name, ignoring case, so "escape" works and an unknown name throws.
    /// </summary>
    private static KeyCode Key(string name) =>
        name.Length == 1 && char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0') : Enum.Parse<KeyCode>(name, true);

    private string NameOf(string key) => World.Prefabs[key].GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

    /// <summary>The game redraws its panels when the inventory or the station changes.</summary>
    private void Refresh()
    {
        // Show is called again only when the screen is already open, so inventory commands never
        // open it themselves.
        if (InventoryGui.IsVisible()) World.Gui.Show();
        Frame();
    }

    private void Hover(string what, List<string> rest)
    {
        // Slots use PointOn, so they are reached where nothing covers them; grid cells and recipe
        // rows use their plain centre, and crafting takes a row index. An unknown target puts the
        // pointer off screen at (-100, -100), away from everything.
        Input.mousePosition = what switch
        {
            "slot" => PointOn(Slots(false).First(s => Is(s.Entry, rest[0])).gameObject),
            "bookmark" => PointOn(Slots(true).First(s => Is(s.Entry, rest[0])).gameObject),
            "inventory" => Center(Element(World.Gui.m_playerGrid, rest)),
            "chest" => Center(Element(World.Gui.m_containerGrid, rest)),
            "crafting" => Center(World.Gui.m_availableRecipes[int.Parse(rest[0])].InterfaceElement),
            _ => new Vector3(-100, -100),
        };
    }

    /// <summary>
    /// Finds the cell whose grid position equals the two numbers, as in hover inventory 2 0; throws
    /// if no cell has that position.
    /// </summary>
    private static GameObject Element(InventoryGrid grid, List<string> xy) =>
        grid.m_elements.First(e => e.m_pos == new Vector2i(int.Parse(xy[0]), int.Parse(xy[1]))).m_go;

    /// <summary>
    /// Matches either the entry's key or its shown name, ignoring case. A null entry never matches.
    /// </summary>
    private static bool Is(Entry entry, string text) =>
        entry != null && (string.Equals(entry.Key, text, StringComparison.OrdinalIgnoreCase) || string.Equals(entry.Name, text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Chooses slots inside the bookmark panel or outside it, and skips slots not bound to an
    /// entry.
    /// </summary>
    private IEnumerable<Slot> Slots(bool bookmarks) =>
        World.Front.GetComponentsInChildren<Slot>().Where(s => s.InBookmarks == bookmarks && s.Entry != null);

    /// <summary>The panels under the overlay, topmost first.</summary>
    private IEnumerable<GameObject> Panels() =>
        World.Front.transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeInHierarchy).Reverse();

    /// <summary>
    /// Matches the computed Title, not the object name. "window" is shorthand for the recipe
    /// window.
    /// </summary>
    private GameObject Panel(string name) => Panels().First(p => Title(p).Equals(name, StringComparison.OrdinalIgnoreCase)
        || name == "window" && Title(p) == "Recipe window");

    /// <summary>
    /// Searches every descendant, the parent included, by object name. The first match in hierarchy
    /// order wins, and a missing name throws.
    /// </summary>
    private static GameObject Child(GameObject parent, string name) =>
        parent.GetComponentsInChildren<RectTransform>().First(t => t.gameObject.name == name).gameObject;

    /// <summary>The visible button, chip, tab, slot, card or row that shows the text, topmost first.</summary>
    private GameObject Find(string text)
    {
        // For each panel, topmost first, tries in turn: a button whose label equals the text or
        // starts with the text plus " (" (so Wood matches Wood (3)); a slot whose entry matches;
        // then a text starting with it whose parent handles pointer clicks or presses, returning
        // that parent. Labels are compared after Plain strips tags and line breaks.
        foreach (GameObject panel in Panels())
        {
            Button button = panel.GetComponentsInChildren<Button>().FirstOrDefault(b =>
                Plain(b.GetComponentInChildren<Text>()?.text) is string label && (Same(label, text) || label.StartsWith(text + " (", StringComparison.OrdinalIgnoreCase)));
            if (button) return button.gameObject;
            Slot slot = panel.GetComponentsInChildren<Slot>().FirstOrDefault(s => Is(s.Entry, text));
            if (slot) return slot.gameObject;
            Text label = panel.GetComponentsInChildren<Text>().FirstOrDefault(t => Plain(t.text).StartsWith(text, StringComparison.OrdinalIgnoreCase)
                && t.transform.parent.gameObject.GetComponents<MonoBehaviour>().Any(b => b is IPointerClickHandler or IPointerDownHandler));
            if (label) return label.transform.parent.gameObject;
        }
        throw new InvalidOperationException("Nothing visible shows " + text);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static Vector3 Center(GameObject go)
    {
        // rect.rect is measured from the pivot, so adding its centre to the pivot's position gives
        // the visual centre whatever the pivot is.
        var rect = (RectTransform)go.transform;
        return rect.position + (Vector3)rect.rect.center;
    }

    /// <summary>A point of the object that the pointer reaches it at (not covered by anything
    /// else), nearest its centre; within also takes points over its children.</summary>
    private static Vector3 PointOn(GameObject target, bool within = false)
    {
        // Samples a 21 by 21 grid of cell centres (441 points) and tries them nearest the centre
        // first. The first point whose raycast hits the target wins (with within, a hit on a
        // descendant also counts). If none hits, the plain centre is returned, so a fully covered
        // target still gets a position.
        var rect = (RectTransform)target.transform;
        Rect area = rect.rect;
        Vector3 centre = Center(target);
        // For a rect 210 wide starting at xMin -105, column i lies at -105 + 10 × (i + 0.5): -100,
        // -90, up to 100.
        IEnumerable<Vector3> points = Enumerable.Range(0, 21).SelectMany(i => Enumerable.Range(0, 21).Select(j =>
            rect.position + new Vector3(area.xMin + area.width * (i + 0.5f) / 21, area.yMin + area.height * (j + 0.5f) / 21)));
        foreach (Vector3 point in points.OrderBy(p => Vector3.Distance(p, centre)))
        {
            GameObject hit = EventSystem.RaycastAt(point);
            if (hit == target || within && hit && Within(hit.transform, target.transform)) return point;
        }
        return centre;
    }

    private static bool Within(Transform t, Transform ancestor)
    {
        // Walks up the parent chain starting at t itself, so an object counts as within itself.
        for (; t is not null; t = t.parent) if (t == ancestor) return true;
        return false;
    }

    private static void Click(GameObject target, bool right)
    {
        // The pointer moves in a frame of its own first, so hover state is already set when the
        // button goes down.
        KeyCode button = right ? KeyCode.Mouse1 : KeyCode.Mouse0;
        Input.mousePosition = PointOn(target);
        Frame();
        // Down and up in one frame, so a panel redrawn between them can't swallow the click.
        Input.Press(button);
        Input.Release(button);
        Frame();
    }

    private static void Drag(GameObject handle, Vector2 by, GameObject onto)
    {
        // With a drop target, the end point is found on that object; otherwise it is the start
        // plus the offset. The press gets its own frame so a drag can begin, then the pointer
        // moves in four equal frames before the release. An offset of (100, 0) passes x+25, +50,
        // +75 and +100.
        Vector3 start = PointOn(handle);
        Vector3 end = onto ? PointOn(onto) : start + (Vector3)by;
        Input.mousePosition = start;
        Frame();
        Input.Press(KeyCode.Mouse0);
        Frame();
        for (int step = 1; step <= 4; step++)
        {
            Input.mousePosition = start + (end - start) * (step / 4f);
            Frame();
        }
        Input.Release(KeyCode.Mouse0);
        Frame();
    }

    /// <summary>Clicks into the search field, then types each character as a key press.</summary>
    private void Type(string text)
    {
        // Uses the first input field on the overlay. The click is skipped when the field already
        // has focus, so its caret and text stay as they are.
        InputField field = World.Front.GetComponentsInChildren<InputField>().First();
        if (!field.isFocused) Click(field.gameObject, false);
        foreach (char c in text)
        {
            // Letters map to A to Z by their lower-case form, digits to Alpha0 to Alpha9, and
            // space to Space; anything else maps to None. inputString still carries the real
            // character, and each character gets its own frame.
            KeyCode key = char.IsLetter(c) ? KeyCode.A + (char.ToLowerInvariant(c) - 'a') : char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0')
                : c == ' ' ? KeyCode.Space : KeyCode.None;
            Input.Press(key);
            Input.inputString = c.ToString();
            Frame();
            Input.Release(key);
        }
    }

    /// <summary>What the overlay shows, panel by panel, then the game's inventory screen.</summary>
    public string Screen()
    {
        var text = new StringBuilder();
        // Lists panels in sibling order, bottom first, which is the reverse of the order Panels
        // uses.
        foreach (GameObject panel in World.Front.transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeInHierarchy))
        {
            text.AppendLine("== " + Title(panel) + " ==");
            var line = new List<string>();
            Describe(panel.transform, line, text);
            Flush(line, text);
        }
        if (InventoryGui.IsVisible())
        {
            InventoryGui gui = World.Gui;
            text.AppendLine("== Inventory ==");
            text.AppendLine("Player: " + string.Join(", ", World.Player.GetInventory().GetAllItems().Select(Item)));
            text.AppendLine("Chest: " + string.Join(", ", World.Chest.GetInventory().GetAllItems().Select(Item)));
            // Each recipe row shows its localized item name, plus the quality of the item it would
            // upgrade when there is one, and marks the row at m_selectedRecipe.
            text.AppendLine((gui.InCraftTab() ? "Craft: " : "Upgrade: ") + string.Join(", ", gui.m_availableRecipes.Select((p, i) =>
                Localization.instance.Localize(p.Recipe.m_item.m_itemData.m_shared.m_name) + (p.ItemData != null ? " " + p.ItemData.m_quality : "")
                + (i == gui.m_selectedRecipe ? " (selected)" : ""))));
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Prints, for example, Bronze sword ×1 q2. The quality suffix appears only when the item's max
    /// quality is above 1.
    /// </summary>
    private static string Item(ItemDrop.ItemData item) =>
        Localization.instance.Localize(item.m_shared.m_name) + " ×" + item.m_stack + (item.m_shared.m_maxQuality > 1 ? " q" + item.m_quality : "");

    /// <summary>
    /// Identifies a panel by its contents, checked in this order: a search field means Results; a
    /// direct child named Handle means the recipe window; a first text of Bookmarks means the
    /// bookmark panel, or its bar when an Expand button is present; an Expand button alone means
    /// the results bar; a TextMeshPro text means the tooltip. Otherwise the object's name is used.
    /// The bookmark check must come before the results-bar check because both bars carry Expand.
    /// </summary>
    private static string Title(GameObject panel)
    {
        if (panel.GetComponentInChildren<InputField>()) return "Results";
        if (panel.transform.Cast<Transform>().Any(c => c.gameObject.name == "Handle")) return "Recipe window";
        if (panel.GetComponentsInChildren<Text>().FirstOrDefault()?.text == "Bookmarks")
            return panel.GetComponentsInChildren<Button>().Any(b => b.GetComponentInChildren<Text>()?.text == "Expand") ? "Bookmarks bar" : "Bookmarks";
        if (panel.GetComponentsInChildren<Button>().Any(b => b.GetComponentInChildren<Text>()?.text == "Expand")) return "Results bar";
        if (panel.GetComponentInChildren<TMP_Text>()) return "Tooltip";
        return panel.name;
    }

    private static void Describe(Transform t, List<string> line, StringBuilder text)
    {
        // Depth-first walk that turns the tree into lines. Slots, buttons and input fields become
        // one token each, and their children are not visited. Inactive objects are pruned with
        // their subtrees. Named block objects, and any direct child of a Grid (printed as —
        // heading —), flush the current line before and after, so each card or group starts and
        // ends its own lines.
        GameObject go = t.gameObject;
        if (!go.activeInHierarchy) return;
        if (go.GetComponent<Slot>() is Slot slot && slot)
        {
            Text amount = go.GetComponentInChildren<Text>();
            // Reads the amount's colour back as a mark: Ui.Enough gives ok and Ui.Missing gives
            // short. An empty amount prints no × part.
            string mark = amount.color == Ui.Enough ? " ok" : amount.color == Ui.Missing ? " short" : "";
            line.Add($"[{slot.Entry.Name}{(amount.text.Length > 0 ? " ×" + amount.text : "")}{mark}]");
            return;
        }
        if (go.GetComponent<Button>() is Button button && button)
        {
            Text label = button.GetComponentInChildren<Text>();
            // An orange label is marked * and a missing-coloured one !.
            line.Add("(" + Plain(label?.text) + (label?.color == Ui.Orange ? "*" : label?.color == Ui.Missing ? "!" : "") + ")");
            return;
        }
        if (go.GetComponent<InputField>() is InputField field && field)
        {
            // A filled field prints its text, with | while focused; an empty field prints its
            // placeholder.
            line.Add(field.text.Length > 0 ? "<" + field.text + (field.isFocused ? "|" : "") + ">" : "<" + Plain(((Text)field.placeholder).text) + ">");
            return;
        }
        bool heading = t.parent?.gameObject.name == "Grid";
        bool block = heading || go.name is "Card" or "Grid" or "Header" or "Groups" or "Cards" or "Suggestion" or "Bkg";
        if (block) Flush(line, text);
        string shown = Plain(go.GetComponent<Text>()?.text ?? go.GetComponent<TMP_Text>()?.text);
        if (shown.Length > 0) line.Add(heading ? "— " + shown + " —" : shown);
        foreach (Transform child in t) Describe(child, line, text);
        if (block) Flush(line, text);
    }

    private static void Flush(List<string> line, StringBuilder text)
    {
        // Joins the tokens with two spaces. The list is cleared either way, so flushing an empty
        // line prints nothing.
        if (line.Count > 0) text.AppendLine(string.Join("  ", line));
        line.Clear();
    }

    /// <summary>
    /// Strips rich-text tags, turns line breaks into " / " and trims. Null becomes an empty string.
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " / ").Trim();
}
