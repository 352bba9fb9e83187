/*
 * Drives the game from a line-based command script. On the first session of a process, the
 * constructor loads the plug-ins through the BepInEx chainloader; every session then starts a
 * fresh world and character. Run splits each line into words and Do dispatches them; most commands
 * act through the game's objects or GameHost and then run frames so the game reacts before the
 * next line. Log lines and HUD messages reach the output through static handlers that write to
 * whichever session s_current names, so the constructor and Run set it to themselves. Show, Tree
 * and Drawn turn game state into text, and Find resolves on-screen names for click, type and
 * slide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-ins as BepInEx does, starts the world with a local player, and takes the
    /// player's input as commands, one a line, running frames between them. What the player would see is
    /// written to the output.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Maps the names accepted after --with to assembly names; a name missing from this table
        /// makes the constructor throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> s_mods = new Dictionary<string, string>
        {
            { "storeandcraft", "StoreAndCraft" }, { "pathofvalheiman", "PathOfValheiman" }, { "extraslots", "ExtraSlots" },
        };

        /// <summary>
        /// The session the static log and message handlers write to; it is static because those
        /// handlers are attached only once per process.
        /// </summary>
        private static Session s_current;
        /// <summary>
        /// Item prefabs taken out of ObjectDB by "prefab remove", kept so "prefab add" can put the
        /// same object back.
        /// </summary>
        private static readonly List<GameObject> s_removed = new List<GameObject>();
        /// <summary>
        /// The remote player joined by "other-player join"; being static, it outlives the session
        /// that joined it, and the other other-player commands and "show other" use it.
        /// </summary>
        private static Player s_other;
        /// <summary>
        /// Collects what the current command printed; Run clears it first and returns it last.
        /// </summary>
        private readonly StringBuilder m_output = new StringBuilder();
        private readonly Action<string> m_echo;
        /// <summary>
        /// Set by "quit"; Program stops reading input once it is true.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>Loads the plug-ins (once per process), starts the world and spawns a new character.</summary>
        public Session(string configPath, IEnumerable<string> withMods = null, Action<string> echo = null)
        {
            m_echo = echo;
            if (s_current == null)
            {
                // The handlers read s_current when they fire rather than capturing this, so later
                // sessions get the output without subscribing again.
                ManualLogSource.Written += line => s_current.Write(line);
                MessageHud.Shown += (type, text) => s_current.Write("[" + type + "] " + text);
                // Set before the plug-ins load; the "file" and "show files" commands work in the
                // same folder.
                Paths.ConfigPath = configPath;
                Directory.CreateDirectory(configPath);
                // Gearhold is loaded in every case; each --with name adds its mapped assembly
                // after it, trimmed and lowercased first, so " StoreAndCraft" matches.
                var assemblies = new List<Assembly> { Assembly.Load("Gearhold") };
                foreach (string mod in withMods ?? Enumerable.Empty<string>())
                    assemblies.Add(Assembly.Load(s_mods[mod.Trim().ToLowerInvariant()]));
                // Set before Chainloader.Load so lines logged while the plug-ins start go to this
                // session.
                s_current = this;
                Chainloader.Load(assemblies.ToArray());
            }
            // A later session in the same process keeps the loaded plug-ins and replaces only the
            // world and the character.
            s_current = this;
            // The old character is destroyed so the spawn that follows leaves a single local
            // player.
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            GameHost.StartWorld();
            GameHost.SpawnPlayer();
            Frames.Run();
        }

        /// <summary>
        /// Each line goes both to the buffer Run returns and to the echo callback (Program passes
        /// Console.WriteLine), so output shows while a command is still running.
        /// </summary>
        private void Write(string line)
        {
            m_output.AppendLine(line);
            m_echo?.Invoke(line);
        }

        /// <summary>Runs one command and returns what it printed (log lines and messages included).</summary>
        public string Run(string line)
        {
            // Cleared first, so the returned text holds only this command's lines, including log
            // lines written during it.
            m_output.Clear();
            s_current = this;
            List<string> words = Split(line);
            // Blank lines and lines whose first word starts with # are comments: nothing runs and
            // an empty string is returned.
            if (words.Count == 0 || words[0].StartsWith("#")) return "";
            // Only these four exception types become "error:" lines; a missing argument raises
            // ArgumentOutOfRangeException from the list index, which is an ArgumentException, and
            // a bad number raises FormatException. Any other exception leaves Run.
            try { Do(words); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
            {
                Write("error: " + ex.Message);
            }
            return m_output.ToString();
        }

        private void Do(List<string> w)
        {
            // Read once per command; commands that replace the character, such as charselect, play
            // or relog, do not change this local while they run.
            Player player = Player.m_localPlayer;
            switch (w[0])
            {
                case "frames":
                    Frames.Run(int.Parse(w[1]));
                    break;
                case "give":
                    // The count defaults to 1 when no third word is given.
                    if (!GameHost.Give(w[1], w.Count > 2 ? int.Parse(w[2]) : 1)) Write("not picked up: " + w[1]);
                    Frames.Run();
                    break;
                case "inventory":
                    // Any second word other than "open" hides the inventory.
                    if (w[1] == "open") InventoryGui.instance.Show();
                    else InventoryGui.instance.Hide();
                    Frames.Run();
                    break;
                case "drag":
                    // Script coordinates start at 1; "drag 3 2" passes (2,1) to GridCell, which
                    // adds 1 back and finds "PlayerGrid/Cell 3,2", then left-clicks it.
                    Click(GridCell(int.Parse(w[1]) - 1, int.Parse(w[2]) - 1), "");
                    break;
                case "click":
                    // The optional third word picks the button and held key, as Click reads it.
                    Click(Find(w[1]), w.Count > 2 ? w[2] : "");
                    break;
                case "equip":
                    // Item sorts unworn copies first here and worn copies first for unequip, so
                    // equip and unequip each pick the copy whose state they change.
                    player.EquipItem(Item(player, w[1], false));
                    Frames.Run();
                    break;
                case "unequip":
                    player.UnequipItem(Item(player, w[1], true));
                    Frames.Run();
                    break;
                case "use":
                    player.UseItem(null, Item(player, w[1], false), true);
                    Frames.Run();
                    break;
                case "craft":
                    if (!GameHost.Craft(w[1])) Write("no recipe makes " + w[1]);
                    Frames.Run();
                    break;
                case "key":
                    // Key names joined by + are parsed case-insensitively into KeyCode values and
                    // pressed together, as in "key leftshift+tab"; an unknown name throws
                    // ArgumentException and becomes an error line.
                    Input.Press(w[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray());
                    Frames.Run();
                    break;
                case "buy":
                    StoreGui.instance.BuyItem(w[1], int.Parse(w[2]));
                    Frames.Run();
                    break;
                case "look":
                    // Any word other than "itemstand" passes false.
                    GameHost.LookAtItemStand(w[1] == "itemstand");
                    break;
                case "chest":
                    // "chest add NAME [COUNT]" puts items straight into the chest; any other
                    // second word stacks from the player's inventory into it.
                    if (w[1] == "add") GameHost.Chest.GetInventory().AddItem(w[2], w.Count > 3 ? int.Parse(w[3]) : 1, 1, 0, 0, "");
                    else GameHost.Chest.GetInventory().StackAll(player.GetInventory(), true);
                    Frames.Run();
                    break;
                case "portal":
                    GameHost.UsePortal();
                    break;
                case "die":
                    GameHost.Die();
                    Frames.Run();
                    break;
                case "grave":
                    if (!GameHost.InteractWithGrave()) Write("no grave here");
                    Frames.Run();
                    break;
                case "data":
                    if (w[1] == "set") player.m_customData[w[2]] = w[3];
                    else player.m_customData.Remove(w[2]);
                    break;
                case "prefab":
                    // Removal looks the prefab up in ObjectDB; adding back only finds prefabs
                    // earlier removed by this command, matched by name.
                    GameObject prefab = w[1] == "remove" ? ObjectDB.instance.GetItemPrefab(w[2]) : s_removed.FirstOrDefault(p => p.name == w[2]);
                    if (prefab == null) throw new ArgumentException("no prefab " + w[2]);
                    // The prefab moves between ObjectDB.m_items and s_removed, so after either
                    // command it sits in only one of the two lists.
                    if (w[1] == "remove") { ObjectDB.instance.m_items.Remove(prefab); s_removed.Add(prefab); }
                    else { s_removed.Remove(prefab); ObjectDB.instance.m_items.Add(prefab); }
                    break;
                case "othermod":
                    // Resizes the inventory outside Gearhold: "rows" goes through
                    // SetInventorySize, any other word sets the height directly, and the note is
                    // printed either way.
                    if (w[1] == "rows") player.SetInventorySize(int.Parse(w[2]));
                    else player.GetInventory().SetHeight(int.Parse(w[2]));
                    Write("another mod set the inventory " + w[1] + " to " + w[2]);
                    Frames.Run();
                    break;
                case "state":
                    // Only "on" turns a state on; any other third word turns it off.
                    SetState(player, w[1], w[2] == "on");
                    Frames.Run();
                    break;
                case "world":
                    // The second word is not read; the third is parsed case-insensitively as a
                    // GlobalKeys name and the fourth must be "on" to set it.
                    ZoneSystem.instance.SetGlobalKey((GlobalKeys)Enum.Parse(typeof(GlobalKeys), w[2], true), w[3] == "on");
                    break;
                case "learn":
                    // An unknown recipe throws through ?? so it shows as an error line and nothing
                    // is learned.
                    player.AddKnownRecipe(ObjectDB.instance.GetRecipe(w[1]) ?? throw new ArgumentException("no recipe makes " + w[1]));
                    break;
                case "type":
                    GameObject field = Find(w[1]);
                    // The field is selected while its text is set and deselected afterwards, so
                    // the change is made with it focused; with no third word the text is cleared.
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field);
                    field.GetComponent<TMPro.TMP_InputField>().text = w.Count > 2 ? w[2] : "";
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                    Frames.Run();
                    break;
                case "charselect":
                    GameHost.Logout();
                    Player preview = GameHost.CharacterSelect();
                    // Two frames run before the preview character is described.
                    Frames.Run(2);
                    Write("character select: " + Drawn(preview));
                    break;
                case "play":
                    GameHost.Login();
                    Frames.Run();
                    break;
                case "other-player":
                    // join must come first: wear, colors and the remaining words use s_other as it
                    // stands.
                    if (w[1] == "join") s_other = GameHost.JoinRemotePlayer();
                    else if (w[1] == "wear") GameHost.RemoteWears(s_other, w[2]);
                    else if (w[1] == "colors") s_other.GetComponent<ZNetView>().GetZDO().Set("BraneNo.Colors", w[2]);
                    else UnityEngine.Object.Destroy(s_other.gameObject);
                    Frames.Run();
                    break;
                case "file":
                    // The name is relative to the config folder; "write" replaces the whole file
                    // with the fourth word, any other word deletes it.
                    string file = Path.Combine(Paths.ConfigPath, w[2]);
                    if (w[1] == "write") File.WriteAllText(file, w[3]);
                    else File.Delete(file);
                    break;
                case "relog":
                    GameHost.Relog();
                    Frames.Run();
                    break;
                case "slide":
                    // Invariant culture makes "0.5" parse the same under any system locale.
                    Find(w[1]).GetComponent<UnityEngine.UI.Slider>().value = float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture);
                    Frames.Run();
                    break;
                case "config":
                    // Searches each loaded plug-in's config for the section and key and takes the
                    // first hit; with a fourth word the value is set from its serialized form,
                    // then the stored value is printed, as in "[Section] Key = 2".
                    ConfigEntryBase entry = Chainloader.PluginInfos.Values.Select(p => p.Instance?.Config[w[1], w[2]]).FirstOrDefault(e => e != null)
                        ?? throw new ArgumentException("no setting [" + w[1] + "] " + w[2]);
                    if (w.Count > 3) entry.SetSerializedValue(w[3]);
                    Write("[" + w[1] + "] " + w[2] + " = " + entry.GetSerializedValue());
                    Frames.Run();
                    break;
                case "show":
                    Show(w, player);
                    break;
                case "quit":
                    // Each plug-in's game object is destroyed and a frame runs so they shut down
                    // before Quit ends the input loop.
                    foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
                        UnityEngine.Object.Destroy(info.Instance.gameObject);
                    Frames.Run();
                    Quit = true;
                    break;
                default:
                    // Becomes an error line through Run's filter; nothing else changes.
                    throw new ArgumentException("unknown command " + w[0]);
            }
        }

        /// <summary>What the player is doing, or which of the game's screens is open, as the game would have it.</summary>
        private static void SetState(Player player, string state, bool on)
        {
            // Sets the flags and static visibility fields the game reads for each state; swimming
            // also clears m_onGround, so the player counts as off the ground while swimming.
            switch (state)
            {
                case "swimming": player.m_swimming = on; player.m_onGround = !on; break;
                case "attacking": player.m_attacking = on; break;
                case "dodging": player.m_dodging = on; break;
                case "teleporting": player.m_teleporting = on; break;
                case "cutscene": player.m_inCutscene = on; break;
                case "queued": player.SetActionQueued(on); break;
                case "chat": Chat.instance.m_focused = on; break;
                case "console": Console.s_visible = on; break;
                case "menu": Menu.s_visible = on; break;
                case "map": Minimap.s_open = on; break;
                case "text": TextInput.s_visible = on; break;
                case "store": StoreGui.s_visible = on; break;
                case "build": Hud.s_pieceSelectionVisible = on; break;
                default: throw new ArgumentException("no state " + state);
            }
        }

        /// <summary>
        /// Handles "show" subcommands; each writes text only and runs no frames.
        /// </summary>
        private void Show(List<string> w, Player player)
        {
            switch (w[1])
            {
                case "inventory":
                    ShowInventory(player.GetInventory());
                    break;
                case "screen":
                    Transform root = GameHost.Screen;
                    // An optional third word narrows the tree to the object Find returns.
                    if (w.Count > 2) root = Find(w[2]).transform;
                    Tree(root, 0).ForEach(Write);
                    // The tooltip line is printed only while its object is active and has a topic;
                    // newlines in its text show as " / ".
                    UITooltip tip = UITooltip.s_current;
                    if (tip != null && tip.gameObject.activeInHierarchy && tip.m_topic.Length > 0)
                        Write("tooltip: " + Localize(tip.m_topic) + " – " + Localize(tip.m_text).Replace("\n", " / "));
                    break;
                case "equipped":
                    var items = player.GetInventory().GetAllItems();
                    // "worn" lists what the player reports as equipped; "marked worn" lists items
                    // whose own flag says equipped although the player does not report them.
                    Write("worn: " + string.Join(", ", items.Where(player.IsItemEquiped).Select(i => Describe(i) + " (" + i.m_shared.m_itemType + ")")));
                    Write("marked worn: " + string.Join(", ", items.Where(i => i.m_equipped && !player.IsItemEquiped(i)).Select(Describe)));
                    Write("foods: " + string.Join(", ", player.GetFoods().Select(f => Localize(f.m_name) + " (" + Mathf.RoundToInt(f.m_time) + " s)")));
                    Write("effects: " + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e => e.name)));
                    Write("modifiers: movement " + player.GetEquipmentMovementModifier() + ", run stamina " + player.GetEquipmentRunStaminaModifier());
                    Write(Drawn(player));
                    break;
                case "other":
                    Write("other player: " + Drawn(s_other));
                    break;
                case "files":
                    // Ordinal sorting keeps the order the same on every platform; paths are shown
                    // relative to the config folder.
                    foreach (string f in Directory.GetFiles(Paths.ConfigPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        Write(Path.GetRelativePath(Paths.ConfigPath, f) + " (" + new FileInfo(f).Length + " bytes)");
                    break;
                case "chest":
                    Write("chest: " + string.Join(", ", GameHost.Chest.GetInventory().GetAllItems().Select(Describe)));
                    break;
                case "data":
                    foreach (var pair in player.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal))
                        Write(pair.Key + " = " + (pair.Value.Length > 120 ? pair.Value.Substring(0, 120) + "…" : pair.Value));
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                        foreach (var pair in item.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal))
                            Write("item " + Describe(item) + ": " + pair.Key + " = " + pair.Value);
                    break;
                default:
                    throw new ArgumentException("show inventory|equipped|screen|chest|data|other|files");
            }
        }

        /// <summary>The visible UI under a node: names with their texts, images and buttons; empty branches are left out.</summary>
        private static List<string> Tree(Transform node, int depth)
        {
            // Lines come depth-first, each node before its children and indented two spaces per
            // level.
            var lines = new List<string>();
            CanvasGroup group = node.GetComponent<CanvasGroup>();
            // An inactive node or a canvas group at alpha 0 drops the whole branch, children
            // included.
            if (!node.gameObject.activeSelf || (group != null && group.alpha <= 0f)) return lines;
            var parts = new List<string>();
            TMPro.TMP_Text text = node.GetComponent<TMPro.TMP_Text>();
            if (text != null && text.enabled && text.text.Length > 0) parts.Add("\"" + Localize(text.text).Replace("\n", " / ") + "\"");
            UnityEngine.UI.Image image = node.GetComponent<UnityEngine.UI.Image>();
            if (image != null && image.enabled)
                parts.Add(image.sprite != null ? "[image " + image.sprite.name + (image.color != Color.white ? " #" + ColorUtility.ToHtmlStringRGBA(image.color) : "") + "]"
                    : "[shape #" + ColorUtility.ToHtmlStringRGBA(image.color) + "]");
            UnityEngine.UI.Button button = node.GetComponent<UnityEngine.UI.Button>();
            if (button != null) parts.Add(button.interactable ? "[button]" : "[button, not clickable]");
            UnityEngine.UI.RawImage picture = node.GetComponent<UnityEngine.UI.RawImage>();
            if (picture != null && picture.texture != null) parts.Add("[picture " + picture.texture.name + "]");
            UnityEngine.UI.Slider slider = node.GetComponent<UnityEngine.UI.Slider>();
            if (slider != null) parts.Add($"[slider {slider.value} of {slider.minValue}..{slider.maxValue}]");
            // Children are described first so the node's own line can be left out when neither it
            // nor anything below it has something to show.
            foreach (Transform child in node) lines.AddRange(Tree(child, depth + 1));
            if (parts.Count > 0 || lines.Count > 0)
                lines.Insert(0, new string(' ', depth * 2) + node.name + (parts.Count > 0 ? " " + string.Join(" ", parts) : ""));
            return lines;
        }

        /// <summary>The text as shown: tokens translated, rich-text tags taken out (a tab stop shows as a gap).</summary>
        private static bool Visible(Transform t)
        {
            // Walks from the node up to the root; a CanvasGroup at alpha 0 or below on any
            // ancestor hides it. Inactive objects are filtered out by the caller.
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0f) return false;
            }
            return true;
        }

        /// <summary>
        /// Translates through Localization, turns "&lt;pos=" into a space before a tag and then
        /// strips every &lt;...&gt; tag: "Sword&lt;pos=50%&gt;10" becomes "Sword &lt;50%&gt;10" and
        /// then "Sword 10".
        /// </summary>
        private static string Localize(string text) =>
            System.Text.RegularExpressions.Regex.Replace(Localization.instance.Localize(text).Replace("<pos=", " <"), "<[^>]*>", "");

        /// <summary>The active object whose path ends with the given names (e.g. "BraneNoPanel/Body/SlotHelmet"), else the
        /// button labelled with that text, else the object whose tooltip is titled so; "PATH#N" is the N-th of these.</summary>
        private static GameObject Find(string path)
        {
            // "#N" is split off only when # is not the first character and N parses; "Button#2"
            // gives path "Button" and nth 2, while "#2" stays the whole path.
            int nth = 1, hash = path.LastIndexOf('#');
            if (hash > 0 && int.TryParse(path.Substring(hash + 1), out nth)) path = path.Substring(0, hash);
            else nth = 1;
            string[] names = path.Split('/');
            // Only active objects under the screen root, with no ancestor canvas group at alpha 0,
            // are candidates.
            Transform[] all = GameHost.Screen.GetComponentsInChildren<Transform>(false).Where(Visible).ToArray();
            // Compares names from the last segment upward through the parents: "Body/SlotHelmet"
            // matches a SlotHelmet whose parent is named Body.
            bool PathEnds(Transform t)
            {
                int i = names.Length - 1;
                for (Transform at = t; i >= 0 && at != null && at.name == names[i]; at = at.parent) i--;
                return i < 0;
            }
            // Candidates in priority order: exact name, path suffix, button with a child text
            // equal to the path, tooltip titled with it. Distinct drops objects matched twice, so
            // nth counts over the combined list.
            return all.Where(t => t.name == path).Concat(all.Where(PathEnds))
                .Concat(all.Where(t => t.GetComponent<UnityEngine.UI.Button>() != null
                    && t.GetComponentsInChildren<TMPro.TMP_Text>(false).Any(text => Localize(text.text) == path)))
                .Concat(all.Where(t => t.GetComponent<UITooltip>() is UITooltip tip && Localize(tip.m_topic) == path))
                .Select(t => t.gameObject).Distinct().Skip(nth - 1).FirstOrDefault()
                ?? throw new ArgumentException("nothing on screen at " + path);
        }

        private static GameObject GridCell(int x, int y)
        {
            // Cells are looked up among visible objects, so the inventory must be shown first.
            if (!InventoryGui.IsVisible()) throw new InvalidOperationException("open the inventory first");
            return Find("PlayerGrid/Cell " + (x + 1) + "," + (y + 1));
        }

        /// <summary>A pointer click: left, or "right", "shift-right", "alt-right" (the key held while clicking).</summary>
        private static void Click(GameObject target, string how)
        {
            // "shift-right" holds LeftShift and clicks the right button; an empty string holds
            // KeyCode.None and clicks left.
            KeyCode held = how.StartsWith("shift") ? KeyCode.LeftShift : how.StartsWith("alt") ? KeyCode.LeftAlt : KeyCode.None;
            Input.Hold(held, true);
            UnityEngine.EventSystems.EventSystem.Click(target, how.EndsWith("right")
                ? UnityEngine.EventSystems.PointerEventData.InputButton.Right : UnityEngine.EventSystems.PointerEventData.InputButton.Left);
            Input.Hold(held, false);
            // A frame runs after the key is released so the click's effect is visible to the next
            // command.
            Frames.Run();
        }

        /// <summary>The first item of this prefab in the inventory, worn ones first when asked.</summary>
        private static ItemDrop.ItemData Item(Player player, string prefab, bool worn) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                .OrderBy(i => i.m_equipped != worn).FirstOrDefault() ?? throw new ArgumentException("no " + prefab + " in the inventory");

        private void ShowInventory(Inventory inventory)
        {
            // Rows at or past the grid row count are hidden; with height 6 and 4 grid rows, it
            // prints "2 hidden rows" and a divider before row 5. When the grid covers the height,
            // Math.Max keeps the count at 0 and no divider appears.
            int grid = InventoryGui.instance.GetGridRows();
            Write($"inventory {inventory.GetWidth()}x{inventory.GetHeight()}: {grid} grid rows, {Math.Max(0, inventory.GetHeight() - grid)} hidden rows");
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                if (y == grid) Write("-- hidden rows --");
                var cells = new List<string>();
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    // An empty cell prints as ".".
                    cells.Add(item == null ? "." : Describe(item));
                }
                Write($"row {y + 1,2}: " + string.Join(" | ", cells));
            }
        }

        /// <summary>
        /// Uses the drop prefab's name when there is one, else the shared name; a stack of 20 wood
        /// that is worn reads "Wood x20 [worn]".
        /// </summary>
        private static string Describe(ItemDrop.ItemData item) =>
            (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "")
            + (item.m_equipped ? " [worn]" : "");

        /// <summary>What the character's visual equipment draws in each slot, and whether it is dyed or glows
        /// otherwise than its item prefab.</summary>
        private static string Drawn(Player player)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();
            var parts = new List<string>();
            foreach (string slot in new[] { "right", "left", "rightBack", "leftBack", "helmet", "chest", "leg", "shoulder", "utility" })
            {
                // A hash of 0 means the slot draws nothing, so it is left out.
                if (vis.CurrentHash(slot) == 0) continue;
                // When no prefab has this hash, the raw hash number is printed instead of a name.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(vis.CurrentHash(slot));
                GameObject[] models = vis.Models(slot);
                // Dyed means any renderer in the slot's models has a property block with a
                // _MainTex texture on any of its material indexes.
                bool dyed = models.SelectMany(m => m.GetComponentsInChildren<Renderer>(true)).Any(r =>
                    Enumerable.Range(0, r.sharedMaterials.Length).Any(i => r.PropertyBlockAt(i)?.GetTexture("_MainTex") != null));
                ParticleSystem glow = models.Select(m => m.GetComponentInChildren<ParticleSystem>(true)).FirstOrDefault(p => p != null);
                ParticleSystem plain = prefab?.GetComponentInChildren<ParticleSystem>(true);
                // Glow is reported only when both the drawn model and the prefab have a particle
                // system and their start colours differ.
                bool glows = glow != null && plain != null && glow.main.startColor.color != plain.main.startColor.color;
                parts.Add(slot + " " + (prefab?.name ?? vis.CurrentHash(slot).ToString()) + (dyed ? " (dyed)" : "") + (glows ? " (glow)" : ""));
            }
            // The body's chest and leg textures are compared with the armour material of the item
            // drawn in that slot; a difference reports that body part as dyed.
            Material body = vis.m_bodyModel.sharedMaterial;
            foreach (var (texture, slot) in new[] { ("_ChestTex", "chest"), ("_LegsTex", "leg") })
            {
                Material armour = ObjectDB.instance.GetItemPrefab(vis.CurrentHash(slot))?.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
                if (armour != null && body.GetTexture(texture) != armour.GetTexture(texture)) parts.Add("body " + slot + " (dyed)");
            }
            return "drawn: " + string.Join(", ", parts);
        }

        /// <summary>Splits a line into words; double quotes keep spaces inside one word, and \" is a quote inside it.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            // "any" records that a word has begun, so "" yields an empty word while runs of spaces
            // yield none.
            bool quoted = false, any = false, escaped = false;
            foreach (char c in line.Trim())
            {
                // Backslash escapes only inside quotes, and a quote toggles mid-word: ab"c d" is
                // one word "abc d", and "say \"hi\"" gives say "hi".
                if (escaped) { word.Append(c); escaped = false; }
                else if (c == '\\' && quoted) escaped = true;
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            // The last word is added here; an unclosed quote keeps the rest of the line as one
            // word.
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
