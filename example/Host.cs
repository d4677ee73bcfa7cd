/*
 * Boots a game world with the plug-in loaded through the BepInEx chainloader, then turns each
 * typed line into one game action and prints the result. Boot runs once. It creates the world,
 * loads the plug-in, raises the Jotunn prefab and GUI events and lets frames pass. Run splits a
 * line into words and hands them to Execute. It turns bad input into a one-line hint and lets
 * frames pass after each command that did not fail. Placed pieces are numbered from 1 in placement
 * order. Editor controls are numbered from 1 in the order they appear under the open editor
 * window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    using Console = System.Console;

    /// <summary>
    /// The host's part: makes the world, loads the plug-in as BepInEx does, raises Jotunn's
    /// events, then runs one typed command at a time and prints what the game would show.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Frames stepped after Boot and after each command that succeeds. Per-frame work has run
        /// before the next command, and look reads the hover text only after these frames.
        /// </summary>
        public const int FramesPerCommand = 10;
        /// <summary>
        /// Piece n is Placed[n - 1]. Nothing ever removes an entry, so destroying a piece never
        /// renumbers the others; Piece rejects a destroyed entry because Unity's bool test is false
        /// for it. The count also spaces the default positions used by place.
        /// </summary>
        public static readonly List<GameObject> Placed = new List<GameObject>();
        /// <summary>
        /// Set only by Boot; a non-null value means Boot has already run. The set command reads its
        /// Config.
        /// </summary>
        public static BaseUnityPlugin Plugin { get; private set; }
        /// <summary>
        /// Every number is parsed and printed with the invariant culture, so "1.5" means the same
        /// in every locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Printed unchanged by help; the argument positions listed here are the a[...] indices
        /// Execute reads.
        /// </summary>
        public const string Help = @"Commands (racks and other placed pieces are numbered from 1):
  learn <item>                        the player learns an item
  hammer                              open the hammer and list its pieces by category with costs
  select <piece>                      select a piece by name or prefab ID (builds its ghost)
  place [x z]                         place the selected piece
  look <n>                            look at piece n and show the hover text
  give <item> [amount]                give the player items
  inv                                 list the player's inventory
  store <n> <item> [amount x y]       move from the player into rack n (Inventory.MoveItemToThis)
  add <n> <item> [amount]             add a new stack straight into rack n (Inventory.AddItem)
  drag <n> <item> <amount> <x> <y>    drag from the player's grid onto a cell of rack n (InventoryGrid.DropItem)
  move <n> <x> <y> <x2> <y2>          drag a stack inside rack n
  take <n> <x> <y>                    move the stack at that cell to the player
  open <n> | close <n>                open or close rack n
  destroy <n>                         destroy piece n
  key <KeyCode>                       press a key (P, Escape, R, LeftBracket, RightBracket, RightControl)
  ui                                  list the open editor window's controls
  click <i> | toggle <i>              click a button or flip a toggle
  slide <i> <value> | type <i> <text> set a slider, or type into a field
  set <section>|<key>|<value>         set a config entry
  show <n>                            show piece n: grids, items, ZDO values, hanging meat
  client [server uid]                 join another server as a client
  admin on|off                        the local player's admin flag on that server
  peer <uid> <host> admin|user        a peer connects
  rpc <uid> <setting> <value>         deliver that peer's routed admin call (capacity|raw|cooked)
  frames <n>                          let n frames pass
  help                                this list";

        /// <summary>
        /// Safe to call more than once; only the first call builds anything.
        /// </summary>
        public static void Boot()
        {
            // A loaded plug-in marks the world as already built.
            if (Plugin != null)
            {
                return;
            }
            // The order is world, plug-in, prefab event, GUI event, frames. Handlers the plug-in
            // registers while loading only see the events because it is loaded before they are
            // raised.
            GameWorld.Create();
            // Takes the first plug-in the chainloader finds in that assembly; this is null if it
            // finds none.
            Plugin = Chainloader.LoadPlugins(Assembly.Load("DynamicStorageMeatRack")).FirstOrDefault();
            PrefabManager.RaisePrefabsRegistered();
            GUIManager.RaiseCustomGUIAvailable();
            // Lets frame-driven setup finish before the first command is read.
            UnityStub.Step(FramesPerCommand);
        }

        /// <summary>
        /// For example, "store 1 Wood 5 0 0" becomes the words [store, 1, Wood, 5, 0, 0], and a[1]
        /// names rack 1.
        /// </summary>
        public static void Run(string line)
        {
            // RemoveEmptyEntries collapses runs of spaces, so "give  Wood   3" still yields three
            // words. A blank line returns here, and no frames pass.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
            {
                return;
            }
            try
            {
                // Only the command word is lower-cased; arguments keep their case. The whole
                // trimmed line is passed for commands whose argument may contain spaces.
                Execute(a[0].ToLowerInvariant(), a, line.Trim());
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is KeyNotFoundException)
            {
                // These four types come from bad numbers, missing arguments and the
                // ArgumentExceptions thrown by Piece, Rack, Find and the ?? throws. Other
                // exceptions propagate. A failed command skips the frame step below.
                Console.WriteLine("? " + ex.Message + " (type help)");
                return;
            }
            UnityStub.Step(FramesPerCommand);
            // The hover text is read after the frames and printed without markup by Plain.
            if (a[0] == "look")
            {
                Console.WriteLine(Plain(GameWorld.Player.LastHoverText));
            }
        }

        /// <summary>
        /// a[0] is the command, and a[1] onward are its arguments. A missing argument throws
        /// IndexOutOfRangeException, which Run reports.
        /// </summary>
        private static void Execute(string cmd, string[] a, string line)
        {
            Inventory playerInv = GameWorld.Player.GetInventory();
            switch (cmd)
            {
                case "help": Console.WriteLine(Help); break;
                case "learn": Say(GameWorld.LearnItem(a[1]), "Learned " + a[1], "Unknown item " + a[1]); break;
                case "hammer": GameWorld.OpenHammer(); ListHammer(); break;
                case "select":
                    // The name is everything after the first space, so "select Meat Rack" selects
                    // "Meat Rack".
                    string name = line.Substring(line.IndexOf(' ') + 1);
                    if (!GameWorld.SelectPiece(name)) { Console.WriteLine("The build menu does not list " + name); break; }
                    GameObject ghost = GameWorld.Player.GetPlacementGhost();
                    Console.WriteLine(ghost ? "Ghost " + ghost.name + ": " + Describe(ghost.transform) : "Selected " + name + " (no ghost)");
                    break;
                case "place":
                    // With no coordinates, pieces go 4 units apart along x at z = 3. The third
                    // placement, with Count 2, lands at (8, 0, 3). Given coordinates fill x and z,
                    // and y stays 0.
                    Vector3 at = a.Length > 2 ? new Vector3(F(a[1]), 0f, F(a[2])) : new Vector3(Placed.Count * 4f, 0f, 3f);
                    GameObject placed = GameWorld.PlaceSelectedPiece(at);
                    if (!placed) { Console.WriteLine("Nothing selected to place"); break; }
                    Placed.Add(placed);
                    // The printed number is the one later commands use for this piece.
                    Console.WriteLine("Placed " + placed.name + " as " + Placed.Count + " at " + at);
                    break;
                case "look": GameWorld.Hover(Piece(a[1])); break;
                case "give": Say(GameWorld.GiveItem(a[1], a.Length > 2 ? I(a[2]) : 1), "Given " + a[1], "Could not give " + a[1]); break;
                case "inv": ListItems(playerInv); break;
                case "store":
                    // The item is found in the player's inventory by drop prefab name. With amount
                    // and cell given, MoveItemToThis places that amount at that cell and its
                    // result is printed. Otherwise the overload without them is used.
                    ItemDrop.ItemData item = Find(playerInv, a[2]);
                    Inventory rack = Rack(a[1]);
                    if (a.Length > 5) Console.WriteLine("Moved: " + rack.MoveItemToThis(playerInv, item, I(a[3]), I(a[4]), I(a[5])));
                    else rack.MoveItemToThis(playerInv, item);
                    break;
                case "add":
                    // An unknown item becomes an ArgumentException, so Run prints a hint instead
                    // of adding null.
                    ItemDrop.ItemData fresh = GameWorld.CreateItem(a[2], a.Length > 3 ? I(a[3]) : 1) ?? throw new ArgumentException("Unknown item " + a[2]);
                    Console.WriteLine("Added: " + Rack(a[1]).AddItem(fresh));
                    break;
                case "drag":
                    Inventory target = Rack(a[1]);
                    // Amount is a[3] and the target cell is (a[4], a[5]). The drop goes through
                    // the rack's inventory grid, as a drag would.
                    Console.WriteLine("Dropped: " + GameWorld.GridFor(target).DropItem(playerInv, Find(playerInv, a[2]), I(a[3]), new Vector2i(I(a[4]), I(a[5]))));
                    break;
                case "move":
                    Inventory inside = Rack(a[1]);
                    // The source and the target are the same inventory, and the whole stack is
                    // moved.
                    ItemDrop.ItemData stack = inside.GetItemAt(I(a[2]), I(a[3])) ?? throw new ArgumentException("No stack there");
                    Console.WriteLine("Dropped: " + GameWorld.GridFor(inside).DropItem(inside, stack, stack.m_stack, new Vector2i(I(a[4]), I(a[5]))));
                    break;
                case "take":
                    Inventory from = Rack(a[1]);
                    // Moves the stack found at that cell of the rack into the player's inventory.
                    playerInv.MoveItemToThis(from, from.GetItemAt(I(a[2]), I(a[3])) ?? throw new ArgumentException("No stack there"));
                    break;
                case "open": Say(GameWorld.OpenContainer(Piece(a[1])), "Opened " + a[1], "Could not open " + a[1]); break;
                case "close": GameWorld.CloseContainer(Piece(a[1])); Console.WriteLine("Closed " + a[1]); break;
                // Unity destroys the object at the end of the frame, not at once. The entry stays
                // in Placed, so later pieces keep their numbers.
                case "destroy": UnityEngine.Object.Destroy(Piece(a[1])); Console.WriteLine("Destroyed " + a[1]); break;
                // Parsing ignores case, so "escape" works. An unknown key name throws
                // ArgumentException.
                case "key": UnityStub.PressKey(Enum.Parse<KeyCode>(a[1], true)); break;
                case "ui": ListControls(); break;
                case "click": case "toggle": case "slide": case "type": Work(cmd, a, line); break;
                case "set":
                    // Substring(4) drops "set ". "set General|Capacity|12" gives the parts
                    // [General, Capacity, 12]. Fewer than three parts throws
                    // IndexOutOfRangeException.
                    string[] parts = line.Substring(4).Split('|');
                    ConfigEntryBase entry = Plugin.Config[parts[0].Trim(), parts[1].Trim()];
                    entry.SetSerializedValue(parts[2].Trim());
                    // Reading the value back shows it as the entry stored it after
                    // SetSerializedValue.
                    Console.WriteLine(parts[0].Trim() + " | " + parts[1].Trim() + " = " + entry.GetSerializedValue());
                    break;
                case "show": Show(Piece(a[1])); break;
                // With no uid given, the server's uid is 2000.
                case "client": GameWorld.BecomeClient(a.Length > 1 ? long.Parse(a[1]) : 2000L); Console.WriteLine("Joined server " + ZRoutedRpc.instance.GetServerPeerID() + " as a client"); break;
                case "admin": GameWorld.SetLocalAdmin(a[1] == "on"); Console.WriteLine("Admin " + a[1]); break;
                case "peer": GameWorld.AddPeer(long.Parse(a[1]), a[2], a[3] == "admin"); Console.WriteLine("Peer " + a[1] + " (" + a[2] + ", " + a[3] + ") connected"); break;
                // All words after the setting name are joined with single spaces into the value. A
                // false result means no handler is registered for that call name.
                case "rpc": Say(GameWorld.DeliverRoutedCall(long.Parse(a[1]), "DSMR_AdminSetting", a[2], string.Join(" ", a.Skip(3))), "Delivered", "No handler registered"); break;
                case "frames": UnityStub.Step(I(a[1])); break;
                default: Console.WriteLine("Unknown command " + cmd + " (type help)"); break;
            }
        }

        /// <summary>
        /// Prints one heading per category. The label comes from m_categoryLabels when it has that
        /// index, otherwise from the category's enum name.
        /// </summary>
        private static void ListHammer()
        {
            PieceTable table = GameWorld.Hammer;
            for (int c = 0; c < table.m_categories.Count; c++)
            {
                List<Piece> pieces = table.GetAvailableInCategory(table.m_categories[c]);
                Console.WriteLine("[" + (c < table.m_categoryLabels.Count ? table.m_categoryLabels[c] : table.m_categories[c].ToString()) + "]");
                foreach (Piece piece in pieces)
                {
                    // A cost reads like "Wood 10, Iron 2". A requirement with no item shows "?".
                    string cost = string.Join(", ", piece.m_resources.Select(r => (r.m_resItem ? r.m_resItem.name : "?") + " " + r.m_amount));
                    Console.WriteLine("  " + piece.m_name + " (" + piece.gameObject.name + "): " + cost +
                        (piece.m_craftingStation ? " at " + piece.m_craftingStation.name : ""));
                }
            }
        }

        private static void Show(GameObject piece)
        {
            Console.WriteLine(piece.name + ": " + Describe(piece.transform));
            Container container = piece.GetComponent<Container>();
            // Unity's bool test also skips a destroyed container, and a container without an
            // inventory yet is skipped.
            if (container && container.GetInventory() != null)
            {
                Inventory inventory = container.GetInventory();
                Console.WriteLine("Container " + container.m_width + "x" + container.m_height + ", inventory " + inventory.GetWidth() + "x" + inventory.GetHeight() + (container.IsOpen() ? ", open" : ""));
                ListItems(inventory);
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view && view.GetZDO() != null)
            {
                foreach (KeyValuePair<string, object> pair in view.GetZDO().GetValues())
                {
                    string value = Convert.ToString(pair.Value, Inv);
                    // A value longer than 60 characters is cut to its first 60 and followed by its
                    // full length.
                    Console.WriteLine("  ZDO " + pair.Key + " = " + (value.Length > 60 ? value.Substring(0, 60) + "... (" + value.Length + " chars)" : value));
                }
            }
            // The rack visual and its hanging meat are found by child name. Pieces without them
            // skip this part.
            Transform visual = piece.transform.Find("DSMR_IronRackVisual");
            if (visual)
            {
                Console.WriteLine("Rack visual: " + Describe(visual));
                Transform hanging = visual.Find("DSMR_HangingMeatVisuals");
                // The hanging check sits in the loop condition, so a missing hanging-meat child
                // ends the loop before any GetChild.
                for (int i = 0; hanging && i < hanging.childCount; i++)
                {
                    Transform meat = hanging.GetChild(i);
                    Transform pose = meat.Find("VariationPivot/CalibratedBasePose");
                    Console.WriteLine("  hanging " + meat.name + ": position " + V(meat.localPosition) +
                        (pose ? ", meat scale " + (pose.parent.localScale.x * pose.localScale.x).ToString("0.###", Inv) : ""));
                }
            }
        }

        /// <summary>
        /// The numbers printed match those click, toggle, slide and type accept, because both sides
        /// read Controls in the same order.
        /// </summary>
        private static void ListControls()
        {
            List<Selectable> controls = Controls();
            if (controls.Count == 0)
            {
                Console.WriteLine("No editor window is open");
                return;
            }
            Text[] texts = Window().GetComponentsInChildren<Text>();
            // The window's title texts are the non-empty ones with font size 30 or more.
            Console.WriteLine("Window: " + string.Join(" | ", texts.Where(t => t.fontSize >= 30 && t.text != "").Select(t => t.text)));
            for (int i = 0; i < controls.Count; i++)
            {
                Console.WriteLine("  " + (i + 1) + ". " + Caption(controls[i]) + (controls[i].interactable ? "" : " (disabled)"));
            }
            Console.WriteLine("Status: " + Status());
        }

        /// <summary>
        /// The status is the last Text sitting directly under the window root. It is "" when no
        /// window is open or no such Text exists.
        /// </summary>
        private static string Status()
        {
            Text status = Window() ? Window().GetComponentsInChildren<Text>().LastOrDefault(t => t.transform.parent == Window().transform) : null;
            return status ? status.text : "";
        }

        /// <summary>
        /// Each caption shows what the control holds: its texts, value and range, on or off state,
        /// or field text and placeholder.
        /// </summary>
        private static string Caption(Selectable control)
        {
            string label = LabelBeside(control);
            switch (control)
            {
                case Button button: return "button \"" + string.Join(" / ", button.GetComponentsInChildren<Text>().Select(t => t.text)) + "\"" + (Lit(button) ? " [selected]" : "");
                case Slider slider: return "slider " + label + slider.value.ToString("0.###", Inv) + " (" + slider.minValue.ToString(Inv) + ".." + slider.maxValue.ToString(Inv) + ")";
                case Toggle toggle: return "toggle \"" + string.Join(" ", toggle.GetComponentsInChildren<Text>().Select(t => t.text)) + "\" " + (toggle.isOn ? "on" : "off");
                case InputField field: return "field " + label + "\"" + field.text + "\"" + (field.placeholder is Text hint ? " (" + hint.text + ")" : "");
                default: return control.GetType().Name;
            }
        }

        /// <summary>
        /// What the eye sees: a tab shows its accent, a chosen button its bright background.
        /// </summary>
        private static bool Lit(Button button)
        {
            // A child named Accent decides by being active. Otherwise a background whose red
            // channel is above 0.2 counts as selected, so 0.075 does not.
            Transform accent = button.transform.Find("Accent");
            Image image = button.GetComponent<Image>();
            return accent ? accent.gameObject.activeSelf : image && image.color.r > 0.2f;
        }

        /// <summary>
        /// Picks the sibling Text on exactly the same anchored y and left of the control. Among
        /// those it takes the leftmost, and returns "" if there is none.
        /// </summary>
        private static string LabelBeside(Selectable control)
        {
            RectTransform own = control.GetComponent<RectTransform>();
            Text label = control.transform.parent.GetComponentsInChildren<Text>()
                .Where(t => t.transform.parent == control.transform.parent && t.GetComponent<RectTransform>().anchoredPosition.y == own.anchoredPosition.y
                    && t.GetComponent<RectTransform>().anchoredPosition.x < own.anchoredPosition.x)
                .OrderBy(t => t.GetComponent<RectTransform>().anchoredPosition.x).FirstOrDefault();
            return label ? "\"" + label.text + "\" " : "";
        }

        private static List<Selectable> Controls()
        {
            // GetComponentsInChildren skips inactive objects by default, so hidden controls get no
            // number.
            return Window() ? Window().GetComponentsInChildren<Selectable>().ToList() : new List<Selectable>();
        }

        private static void Work(string cmd, string[] a, string line)
        {
            List<Selectable> controls = Controls();
            // Users count from 1, and the list from 0. A destroyed control fails the bool test.
            int index = I(a[1]) - 1;
            if (index < 0 || index >= controls.Count || !controls[index])
            {
                Console.WriteLine("No control " + a[1] + " (type ui)");
                return;
            }
            Selectable control = controls[index];
            if (!control.interactable || !control.gameObject.activeInHierarchy)
            {
                Console.WriteLine("Control " + a[1] + " cannot be used");
                return;
            }
            // The caption and status are taken before acting so the output can show the state
            // before and after.
            string caption = Caption(control);
            string status = Status();
            // Setting isOn, value or text through these properties raises the change events, as a
            // user edit does. A control of the wrong kind only prints its type.
            if (cmd == "click" && control is Button button) button.onClick.Invoke();
            else if (cmd == "toggle" && control is Toggle toggle) toggle.isOn = !toggle.isOn;
            else if (cmd == "slide" && control is Slider slider) slider.value = F(a[2]);
            else if (cmd == "type" && control is InputField field)
            {
                // The text is the words after the index joined by single spaces, so runs of spaces
                // collapse.
                field.text = string.Join(" ", a.Skip(2));
            }
            else
            {
                Console.WriteLine("Control " + a[1] + " is a " + control.GetType().Name);
                return;
            }
            // The action may destroy the control, so its new caption is printed only if it still
            // exists.
            Console.WriteLine(cmd + " " + a[1] + ": " + caption + (control ? " -> " + Caption(control) : ""));
            // The status line is printed only when the action changed it.
            if (Status() != status)
            {
                Console.WriteLine("Status: " + Status());
            }
        }

        /// <summary>
        /// Returns the editor window only while it exists under CustomGUIFront and is active;
        /// otherwise null.
        /// </summary>
        private static GameObject Window()
        {
            Transform window = GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform.Find("ButchersHallAppearanceEditor") : null;
            return window && window.gameObject.activeInHierarchy ? window.gameObject : null;
        }

        /// <summary>
        /// Throws ArgumentException for an out-of-range or destroyed piece, which Run reports as a
        /// hint.
        /// </summary>
        private static GameObject Piece(string number)
        {
            int n = I(number);
            if (n < 1 || n > Placed.Count || !Placed[n - 1])
            {
                throw new ArgumentException("No piece " + number);
            }
            return Placed[n - 1];
        }

        /// <summary>
        /// Throws when the piece has no Container.
        /// </summary>
        private static Inventory Rack(string number)
        {
            Container container = Piece(number).GetComponent<Container>();
            return container ? container.GetInventory() : throw new ArgumentException("Piece " + number + " holds no inventory");
        }

        /// <summary>
        /// Matches the drop prefab name exactly and returns the first such stack. Items without a
        /// drop prefab never match.
        /// </summary>
        private static ItemDrop.ItemData Find(Inventory inventory, string prefab)
        {
            return inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab)
                ?? throw new ArgumentException("The player has no " + prefab);
        }

        private static void ListItems(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Console.WriteLine("  " + item);
            }
        }

        /// <summary>
        /// All values are local to the parent, and rotation is given in Euler degrees.
        /// </summary>
        private static string Describe(Transform t)
        {
            return "position " + V(t.localPosition) + ", scale " + V(t.localScale) + ", rotation " + V(t.localRotation.eulerAngles);
        }

        private static string V(Vector3 v)
        {
            // Prints up to three decimals without trailing zeros: 1.5 prints "1.5" and 0.12345
            // prints "0.123".
            return "(" + v.x.ToString("0.###", Inv) + ", " + v.y.ToString("0.###", Inv) + ", " + v.z.ToString("0.###", Inv) + ")";
        }

        /// <summary>
        /// The HUD renders rich text; the console shows it without the markup.
        /// </summary>
        public static string Plain(string text)
        {
            // Strips only color and b tags, so "<color=orange>Rack</color>" becomes "Rack". A null
            // text becomes "".
            return Regex.Replace(text ?? "", "</?(color|b)(=[^>]*)?>", "");
        }

        private static void Say(bool ok, string yes, string no)
        {
            Console.WriteLine(ok ? yes : no);
        }

        private static int I(string s) => int.Parse(s, Inv);

        private static float F(string s) => float.Parse(s, Inv);
    }
}
