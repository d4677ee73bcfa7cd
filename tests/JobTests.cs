/*
 * Drives the meat rack mod through a scripted world and checks what it reports. Each fact sends
 * text commands to World.Run: "set Section|Key|value" for config entries, plus give, add, place,
 * look, key, ui, click and others. It then asserts on the returned log and on a rack's inventory,
 * transforms and ZDO fields. The world and config persist from one fact to the next, so a fact
 * that changes a setting puts it back in a finally block, even when an assertion fails partway.
 * The private helpers at the end turn a rack number into its grid size, hung-meat count, pose and
 * variation, and read control numbers from the editor's "ui" listing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DynamicStorageMeatRack.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Path from a rack's root to the first hanging meat visual; Pose and the variation checks
        /// look beneath it.
        /// </summary>
        private const string Meat0 = "DSMR_IronRackVisual/DSMR_HangingMeatVisuals/HangingMeat_00_RawMeat";
        /// <summary>
        /// Each prefix needs a value appended; a prefix sent with nothing after it, as RawList is
        /// at 724, 747 and 795, sets that entry to empty text.
        /// </summary>
        private const string Calibration = "set Advanced Debug|Enable Calibration Tools|";
        private const string Slots = "set Server Settings|Meat Rack Slots|";
        private const string RawList = "set Server Settings|Additional Raw Meat Prefabs|";
        private const string CookedList = "set Server Settings|Additional Cooked Meat Prefabs|";
        private const string RackScale = "set Rack Settings|Rack Scale|";
        private const string Height = "set Rack Settings|Rack Visual Height Offset|";
        private const string Behaviour = "set Rack Settings|Storage Behaviour|";
        private const string LooksFull = "set Rack Settings|Looks Full At (Single-Meat Display)|";
        private const string Global = "set Advanced Debug|Use Global Meat Visual Tuning On All Racks|";
        private const string BoarScale = "set Advanced Meat Visual - 01 Boar Meat|Scale|";
        private const string Hook1X = "set Advanced Debug - Hook Anchor 1|Offset X|";

        // Boots the shared world before a test reaches into it directly.
        public JobTests()
        {
            // xUnit builds a new JobTests for every fact, so this runs once before each one, with
            // no commands.
            World.Run();
        }

        [Fact]
        public void Start_BindsEveryEntryAndInstallsEveryHook()
        {
            string log = World.BootLog;
            Assert.Contains("DynamicStorage Meat Rack 1.1.0 loaded.", log);
            Assert.DoesNotContain("hook failed", log);
            Assert.DoesNotContain("not found", log);
            ILookup<string, string> sections = Host.Plugin.Config.Keys.ToLookup(k => k.Section, k => k.Key);
            // Tuple equality checks all five counts in one assertion. The total is traced as
            // 3+5+3+2 section entries, plus 5 hook anchors × 3 = 15, plus 30 meat sections × 14 =
            // 420, giving 448.
            Assert.Equal((3, 5, 3, 2, 448), (sections["Server Settings"].Count(), sections["Rack Settings"].Count(),
                sections["Advanced Debug"].Count(), sections["Advanced Debug - Hook Anchor Calibration"].Count(), Host.Plugin.Config.Count));
            Assert.All(Enumerable.Range(1, 5), i => Assert.Equal(3, sections["Advanced Debug - Hook Anchor " + i].Count()));
            string[] meats = sections.Select(g => g.Key).Where(k => k.StartsWith("Advanced Meat Visual - ")).ToArray();
            Assert.Equal(30, meats.Length);
            // One meat the catalogue knows has no tuning section, so only 30 sections exist.
            Assert.DoesNotContain(meats, k => k.EndsWith("Raw Anglerfish"));
            Assert.All(meats, k => Assert.Equal(14, sections[k].Count()));
        }

        [Fact]
        public void Registration_RebuildsTheIronRackAndAddsItToTheHammer()
        {
            string log = World.BootLog;
            Assert.Contains("Skipping inactive/lower-LOD Iron rack renderer: model/iron_rack_lod1", log);
            Assert.Contains("mesh='DSMR_Baked_iron_chain'", log);
            // The capacity 20 is the 5x4 grid, which the placement fact sees committed from 10x10.
            Assert.Contains("Registered Meat Rack 1.1.0: functionalRoot='piece_chest_barrel', visualSource='piece_cookingstation_iron', preservedContainerColliders=1, "
                + "sourceRackColliders=4, reconstructedRackBlockingColliders=3, skippedRackTriggers=1, hiddenContainerRenderers=1, rackMeshRenderers=4, "
                + "rackSkinnedRenderers=1, capacity=20 (5x4), enabledMeats=46", log);
            // The station's model stands off-centre and below ground: rebuilt, its legs stand on the ground either side of the middle.
            Transform visual = PrefabManager.Instance.GetPrefab("DSMR_MeatRack").transform.Find("DSMR_IronRackVisual");
            Assert.Equal("(-0.90, 0.60, 0.00) (0.90, 0.60, 0.00)",
                string.Join(" ", visual.GetComponentsInChildren<RackVisualPart>(true).Take(2).Select(p => p.transform.localPosition)));
            // The category heading is the raw token, and the line ends with the recipe and the
            // station it needs.
            Assert.Contains("[$jotunn_cat_dynamic_storage]\n  Dynamic Meat Rack (DSMR_MeatRack): Wood 10, LeatherScraps 2, Flint 2 at piece_workbench",
                World.Run("learn RawMeat", "hammer"));
        }

        [Fact]
        public void Discovery_FirstSupportedMeatShowsTheRackOnce()
        {
            // A character new to the world knows nothing yet, whatever other tests taught the first one.
            Player veteran = Player.m_localPlayer;
            // Swapped in before any command, so "learn" and "hammer" act on a player with no
            // discoveries.
            Player.m_localPlayer = new GameObject("NewcomerPlayer").AddComponent<Player>();
            try
            {
                string materials = World.Run("learn Wood", "learn LeatherScraps", "learn Flint", "hammer");
                // The first supported meat unlocks the piece, after the three materials alone did
                // not.
                string first = World.Run("learn DeerMeat");
                // A second meat must not repeat the notice, but the piece stays in the hammer and
                // can be selected.
                string later = World.Run("learn RawMeat", "hammer", "select Dynamic Meat Rack");
                Assert.DoesNotContain("Dynamic Meat Rack", materials);
                Assert.Contains("[Center] New build piece: Dynamic Meat Rack", first);
                Assert.DoesNotContain("New build piece", later);
                Assert.Contains("[$jotunn_cat_dynamic_storage]\n  Dynamic Meat Rack (DSMR_MeatRack)", later);
                Assert.Contains("Ghost DSMR_MeatRack: position", later);
            }
            finally
            {
                // The ghost belongs to the temporary player, so it is destroyed before the player
                // and the original is put back.
                Object.Destroy(Player.m_localPlayer.GetPlacementGhost());
                Object.Destroy(Player.m_localPlayer.gameObject);
                Player.m_localPlayer = veteran;
                // The hammer is listed again for the restored player, so the next fact starts from
                // its build list.
                World.Run("hammer");
            }
        }

        [Fact]
        public void Placement_GhostPreviewsAndNewRackSavesTheTemplate()
        {
            try
            {
                // Putting the hammer away drops the old ghost, so selecting the rack builds a new one.
                GameWorld.Player.SetPlaceMode(null);
                // Scale and height are set before selecting, so the new ghost is built with them.
                string ghost = World.Run(RackScale + "1.5", Height + "0.5",
                    "learn RawMeat", "hammer", "select Dynamic Meat Rack");
                Assert.Contains("Ghost DSMR_MeatRack: position (0, 0, 2), scale (1.5, 1.5, 1.5)", ghost);
                Assert.Equal(0.5f, GameWorld.Player.GetPlacementGhost().transform.Find("DSMR_IronRackVisual").localPosition.y, 3);

                // Spaces racks 5 units apart along x by how many are already placed; for example,
                // with three placed it sends "place 15 20".
                string placed = World.Run("place " + Host.Placed.Count * 5 + " 20");
                // The count after placing is the number the World helpers use for this newest
                // rack.
                int n = Host.Placed.Count;
                ZDO zdo = World.Zdo(n);
                Assert.Contains("saved Meat Rack placement template (behaviour=Auto)", placed);
                Assert.Contains("safe grid committed 10x10 -> 5x4", placed);
                // RackRotation is read with a default of -1, so a missing key cannot pass as the
                // expected 0.
                Assert.Equal((1.5f, 0.5f, 0f), (zdo.GetFloat("DSMR.Appearance.Scale"), zdo.GetFloat("DSMR.Appearance.HeightOffset"), zdo.GetFloat("DSMR.Appearance.RackRotation", -1f)));
                // Behaviour is also read with -1 as default; the stored 0 is Auto.
                Assert.Equal((1, 0, 1), (zdo.GetInt("DSMR.Appearance.ScaleMeat"), zdo.GetInt("DSMR.Storage.Behaviour", -1), zdo.GetInt("DSMR.Appearance.LooksFullMode")));
                Assert.StartsWith("2|", zdo.GetString("DSMR.Appearance.MeatProfile"));
                Assert.Equal(1.5f, World.Rack(n).transform.localScale.x, 3);
                Assert.Equal("5x4", Grid(n));
            }
            finally
            {
                // Resets scale and height even if an assertion above failed, since later facts
                // place racks with the config values.
                World.Run(RackScale + "1", Height + "0");
            }
        }

        [Fact]
        public void Storage_TakesMeatOnlyByEveryPath()
        {
            int n = World.PlaceRack();
            Inventory rack = World.Inventory(n), player = GameWorld.Player.GetInventory();
            World.Run("give RawMeat 5", "give Wood 5", "give CookedMeat 5");
            int wood = player.CountItems("Wood"), cooked = player.CountItems("CookedMeat");
            // The size of the whole cooked stack, so the drag below moves all of it at once.
            int dragged = player.GetAllItems().First(i => i.m_dropPrefab.name == "CookedMeat").m_stack;
            // The whole stack dragged onto the raw meat's cell would swap the two without the rack's grid guard.
            string log = World.Run($"store {n} RawMeat", $"store {n} Wood", $"drag {n} CookedMeat {dragged} 0 0", $"add {n} DeerMeat 2");
            // Wood is turned away at the first check, before any meat-class rule.
            Assert.Contains("[Center] This rack only accepts supported raw or cooked meat.", log);
            Assert.Contains("[Center] This rack currently stores raw meat or fish and cannot mix raw and cooked meat.\nDropped: False", log);
            Assert.Equal((5, 2, 0, 0), (rack.CountItems("RawMeat"), rack.CountItems("DeerMeat"), rack.CountItems("Wood"), rack.CountItems("CookedMeat")));
            // Both refused items remain in the player's inventory.
            Assert.Equal((wood, cooked), (player.CountItems("Wood"), player.CountItems("CookedMeat")));
            Assert.Equal((true, false), (rack.CanAddItem(GameWorld.CreateItem("RawMeat")), rack.CanAddItem(GameWorld.CreateItem("Wood"))));

            // A move whose item the game already lifted off its source: back to it, or dropped when it is full.
            Inventory chest = new Inventory("chest", null, 1, 1);
            // The chest is empty, so the refused wood goes back into it.
            World.Capture(() => rack.MoveItemToThis(chest, GameWorld.CreateItem("Wood", 3)));
            Assert.Equal(3, chest.CountItems("Wood"));
            // The 1x1 chest is now taken up by the wood, so the stone cannot return and is
            // dropped.
            Assert.Contains("[Center] Inventory full: rejected item dropped nearby.", World.Capture(() => rack.MoveItemToThis(chest, GameWorld.CreateItem("Stone", 2))));
            Assert.Equal(0, rack.CountItems("Stone"));

            int unlisted = RackWithUnlistedHoney();
            // A stored item outside the catalogue blocks adding even a supported meat.
            Assert.Contains("[Center] This rack has a stored prefab unavailable in the current catalogue.", World.Run($"add {unlisted} RawMeat 1"));
            // Moving the unlisted item within the rack is refused, and the item is dropped.
            Assert.Contains("Dropped: True", World.Run($"move {unlisted} 0 0 4 3"));
            try
            {
                World.Run(Behaviour + "SingleMeat");
                int single = World.PlaceRack();
                // The first meat sets the rack's one type, so deer meat is refused after boar
                // meat.
                Assert.Contains("[Center] This Single Meat rack can only hold Boar Meat.", World.Run($"add {single} RawMeat 3", $"add {single} DeerMeat 3"));
            }
            finally
            {
                World.Run(Behaviour + "Auto");
            }
        }

        [Fact]
        public void Capacity_ResizesEveryRackSafely()
        {
            int full = World.PlaceRack(), empty = World.PlaceRack();
            // 240 raw meat fill 12 stacks, as the tooltip below shows, so stacks here hold 20.
            World.Run($"add {full} RawMeat 240");
            try
            {
                World.Run("set Advanced Debug|Show Storage Debug Tooltip|true", Slots + "10");
                // At 10 slots the empty rack shrinks to 5x2, but the full one keeps 5x4 because
                // its 12 stacks would not fit.
                Assert.Equal(("5x4", "5x2"), (Grid(full), Grid(empty)));
                string held = World.Run($"look {full}");
                Assert.Contains("Stacks: 12\nOccupied bounds: x=0..4, y=0..2", held);
                Assert.Contains("Last safety action: Holding larger grid because stack count exceeds requested capacity", held);

                // 300 meat make 15 stacks, and both racks can now take the 8x5 grid for 40 slots.
                World.Run(Slots + "40", $"add {full} RawMeat 60");
                Assert.Equal(("8x5", "8x5"), (Grid(full), Grid(empty)));

                // Opening the container first makes the full rack defer the 60-slot grid, while
                // the empty rack takes 6x10 at once.
                string open = World.Run($"open {full}", Slots + "60", $"look {full}");
                Assert.Contains("Last safety action: Deferred while container is open", open);
                Assert.Equal(("8x5", "6x10"), (Grid(full), Grid(empty)));
                // With another peer as owner, closing still does not resize the rack.
                GameWorld.SetOwner(World.Rack(full), 2000L);
                Assert.Contains("Deferred relocation: waiting for authoritative owner", World.Run($"close {full}", $"look {full}"));
                Assert.Equal("8x5", Grid(full));
                GameWorld.SetOwner(World.Rack(full), GameWorld.LocalUid);
                // Once ownership is local again, a few frames are enough for the deferred commit,
                // moving 2 of the 15 stacks.
                Assert.Contains("safe grid committed 8x5 -> 6x10; stacks=15, moved=2", World.Run("frames 5"));
            }
            finally
            {
                // Restores ownership and closes the container before resetting slots, so the
                // 20-slot resize is not held back.
                GameWorld.SetOwner(World.Rack(full), GameWorld.LocalUid);
                World.Run($"close {full}", Slots + "20", "set Advanced Debug|Show Storage Debug Tooltip|false");
            }
        }

        [Fact]
        public void HangingMeat_FollowsFillAndKeepsEachTypeOnItsHook()
        {
            int single = World.PlaceRack(), mixed = World.PlaceRack();
            // With 20 slots and stacks of 20, the counts are 20 meat in 1 slot giving 1 visual and
            // 100 in 5 slots giving 3. At 200, 10 of 20 slots are filled, which is the default
            // "Looks full at" of 50% occupied slots, so all 5 hooks hang.
            Assert.Equal(1, Hung(single, "add {0} RawMeat 20"));
            Assert.Equal(3, Hung(single, "add {0} RawMeat 80"));
            Assert.Equal(5, Hung(single, "add {0} RawMeat 100"));
            // Without "Scale meat" the meat keeps its size when the rack doubles.
            float size = Pose(single).localScale.x;
            World.Get<MeatRackAppearance>(single).TryApplyEditorState(new MeatRackEditorState
                { RackScale = 2f, ScaleMeatWithRack = false, Behaviour = MeatRackBehaviour.Auto, LooksFullAt = LooksFullAtMode.OccupiedSlots50Percent }, out _);
            World.Run("frames 1");
            // The pose's local scale times the rack's scale of 2 equals the old size, so the
            // meat's world size did not change.
            Assert.Equal(size, Pose(single).localScale.x * World.Rack(single).transform.localScale.x, 3);

            Assert.Equal(3, Hung(mixed, "add {0} RawMeat 5", "add {0} DeerMeat 4", "add {0} NeckTail 1"));
            string[] three = Variation(mixed);
            // More of a type already hung adds no hook.
            Assert.Equal(3, Hung(mixed, "add {0} NeckTail 10"));
            Assert.Equal(5, Hung(mixed, "add {0} WolfMeat 3", "add {0} LoxMeat 2", "add {0} BjornMeat 1"));
            // Rebuilt for five types, the first three hang as before: the variation is the rack's own.
            Assert.Equal(three, Variation(mixed).Take(3));
            ZDO zdo = World.Zdo(mixed);
            // Hook assignments are saved in the order the types were first stored.
            Assert.Equal(new[] { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat" },
                Enumerable.Range(1, 5).Select(i => zdo.GetString("DSMR.Mixed.Hook" + i)));
            // Two racks with the same meat on hook 1 still get different variation.
            Assert.NotEqual(World.Rack(single).transform.Find(Meat0 + "/VariationPivot").localRotation.eulerAngles,
                World.Rack(mixed).transform.Find(Meat0 + "/VariationPivot").localRotation.eulerAngles);
        }

        [Fact]
        public void Hover_ShowsPromptWarningAndCalibrationHotkeys()
        {
            int n = RackWithUnlistedHoney();
            // With calibration off, the bracket key shows no centre message and the hover shows no
            // panel.
            string plain = World.Run($"look {n}", "key RightBracket");
            Assert.Contains("[P] Open Appearance Editor\nStored item ID unavailable; restore its configured prefab or withdraw it.", plain);
            Assert.DoesNotContain("MEAT RACK CALIBRATION", plain);
            Assert.DoesNotContain("[Center]", plain);
            try
            {
                // Changing the rack scale setting leaves this rack's saved scale at 1 (see 641)
                // until R applies the template.
                string panel = World.Run(Calibration + "true", RackScale + "1.5", $"look {n}");
                Assert.Contains("MEAT RACK CALIBRATION\nBehaviour: Auto\nStorage class: raw meat or fish", panel);
                Assert.Contains("Hook calibration: Orb OFF, Hook 3 @", panel);
                // The brackets step the selected hook from 3 up to 4 and back.
                Assert.Contains("[Center] Meat Rack Hook 4 anchor local=", World.Run("key RightBracket"));
                Assert.Contains("[Center] Meat Rack Hook 3 anchor local=", World.Run("key LeftBracket"));
                // RightControl toggles the orb; the next press turns it off again.
                Assert.Contains("[Center] Hook anchor orb: ON. Meat Rack Hook 3", World.Run("key RightControl"));
                Assert.True(World.Rack(n).transform.Find("DSMR_IronRackVisual/DSMR_HangingMeatVisuals/DSMR_HookAnchorDebugOrb").gameObject.activeSelf);
                Assert.Contains("[Center] Hook anchor orb: OFF", World.Run("key RightControl"));
                Assert.Equal(1f, World.Zdo(n).GetFloat("DSMR.Appearance.Scale"));
                Assert.Contains("[Center] Applied current Meat Rack template and visual calibration snapshot.", World.Run("key R"));
                Assert.Equal((1.5f, 1.5f), (World.Zdo(n).GetFloat("DSMR.Appearance.Scale"), World.Rack(n).transform.localScale.x));
            }
            finally
            {
                // Puts the selected hook back to 3 and the orb back to off, since a later fact
                // expects the Hook 3 default.
                World.Run(Calibration + "false", RackScale + "1",
                    "set Advanced Debug - Hook Anchor Calibration|Selected Hook|3", "set Advanced Debug - Hook Anchor Calibration|Show Anchor Orb|false");
            }
        }

        [Fact]
        public void Editor_EditsTheHoveredRackAndClosesCleanly()
        {
            int n = World.PlaceRack(), gone = World.PlaceRack();
            World.Run($"add {n} RawMeat 5", $"add {n} DeerMeat 5");
            try
            {
                // Pressing P while the container is open opens no editor.
                Assert.Contains("No editor window is open", World.Run($"open {n}", $"look {n}", "key P", "ui", $"close {n}"));
                string ui = World.Run($"look {n}", "key P", "ui");
                // An open editor frees and shows the cursor and blocks game input.
                Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None && GUIManager.InputBlocked);
                Assert.All(new[] { "Window: Appearance Editor", "25% slots", "toggle \"Scale meat\" on", "toggle \"Show all types\" off", "button \"Deer Meat\"" },
                    shown => Assert.Contains(shown, ui));

                // The rack holds boar and deer meat, so Single Meat is refused.
                Assert.Contains("Status: Remove extra item types before switching to Single Meat.", Click(ui, "Single Meat /"));
                ui = Click(ui, "Mixed Meat /");
                Assert.DoesNotContain("25% slots", ui);
                // The saved behaviour value for Mixed is 2; Auto is 0 (see 515).
                Assert.Equal(2, World.Zdo(n).GetInt("DSMR.Storage.Behaviour"));
                int scale = Control(ui, "slider \"Rack scale\"");
                Assert.Contains("Status: Saved on this Dynamic Meat Rack.", World.Run($"slide {scale} 1.5", "ui"));
                Assert.Equal(1.5f, World.Rack(n).transform.localScale.x, 3);
                // The control numbered right after the scale slider returns the scale to 1.
                World.Run($"click {scale + 1}");
                Assert.Equal(1f, World.Zdo(n).GetFloat("DSMR.Appearance.Scale"));

                ui = Click(World.Run("ui"), "button \"Boar Meat\"");
                // One slider for each of the 14 entries in a meat's tuning section (see 451).
                Assert.Equal(14, Regex.Matches(ui, "slider ").Count);
                Click(ui, "Full rack preview: Off");
                // The preview hangs all 5 hooks even though the rack holds only 10 meat.
                Assert.Equal(5, World.Rack(n).transform.Find("DSMR_IronRackVisual/DSMR_HangingMeatVisuals").GetComponentsInChildren<Transform>()
                    .Count(t => t.name.EndsWith("_RawMeat")));

                Assert.Contains("No editor window is open", World.Run("key Escape", "ui"));
                Assert.True(!Cursor.visible && Cursor.lockState == CursorLockMode.Locked && !GUIManager.InputBlocked);
                // The editor is opened on a rack that is then destroyed, so "ui" reports no
                // selected rack.
                Assert.Contains("No Dynamic Meat Rack selected", World.Run($"look {gone}", "key P", $"destroy {gone}", "ui"));
            }
            finally
            {
                World.Run("key Escape");
            }
        }

        [Fact]
        public void AdminSettings_HostAppliesClientSendsPeersAreChecked()
        {
            DynamicStorageMeatRackPlugin plugin = DynamicStorageMeatRackPlugin.Current;
            int n = World.PlaceRack();
            try
            {
                string ui = Click(World.Run($"look {n}", "key P", "ui"), "button \"ADMIN SETTINGS\"");
                // Capacity buttons apply at once here, because the local game is its own server.
                ui = Click(ui, "button \"40\"");
                int raw = Control(ui, "field \"Additional raw meat\"");
                // The control after the field saves it.
                Assert.Contains("Status: Prefab IDs saved. Valid items are available immediately.", World.Run($"type {raw} Honey", $"click {raw + 1}", "ui"));
                Assert.Equal((40, "Honey"), (plugin.StorageCapacity, plugin.AdditionalRawPrefabs));

                Assert.Contains("Rejected unauthorised Butcher's Hall admin setting request.", World.Run("peer 3000 alice user", "rpc 3000 capacity 10"));
                // Neither the capacity 30 nor the 4097-character list takes effect, even from an
                // admin peer, as the next assertion shows; 60 from the same peer does.
                World.Run("peer 3001 bob admin", "rpc 3001 capacity 30", "rpc 3001 raw " + new string('x', 4097));
                Assert.Equal((40, "Honey"), (plugin.StorageCapacity, plugin.AdditionalRawPrefabs));
                World.Run("rpc 3001 capacity 60");
                Assert.Equal(60, plugin.StorageCapacity);

                // In client mode a capacity click is sent as an RPC to the server instead of being
                // applied locally.
                string sent = World.Run("client", $"click {Control(ui, "button \"20\"")}", "ui");
                Assert.Contains("[RPC sent] DSMR_AdminSetting to 2000: capacity, 20\nclick", sent);
                Assert.Contains("Status: Capacity change sent to the server.", sent);
                // Without admin rights the buttons are disabled and nothing is sent.
                string refused = World.Run("admin off", $"click {Control(ui, "button \"10\"")}", "ui");
                Assert.Contains("Status: Only the server or an authorized admin can change capacity.", refused);
                Assert.Contains("button \"40\" (disabled)", refused);
                Assert.DoesNotContain("[RPC sent]", refused);
                Assert.Equal(60, plugin.StorageCapacity);
            }
            finally
            {
                // Back to the local game that is its own server.
                ZNet.instance = new ZNet(GameWorld.LocalUid);
                ZRoutedRpc.instance = new ZRoutedRpc(GameWorld.LocalUid);
                // Also clears the raw list that the admin field set to Honey.
                World.Run("key Escape", Slots + "20", RawList);
            }
        }

        [Fact]
        public void CustomMeat_ListsAddStorableMeatOfTheirClass()
        {
            int n = World.PlaceRack();
            try
            {
                // The list is trimmed around commas and "(Clone)" is dropped, so Fish1 is
                // recognised as built-in; Nope matches no ItemDrop.
                string log = World.Run(RawList + "Nope, Honey , Fish1(Clone)",
                    CookedList + "Flint", $"add {n} RawMeat 1", $"add {n} Honey 2", $"add {n} Flint 1");
                Assert.Contains("Custom meat list ignores built-in prefab: Fish1", log);
                Assert.Contains("Meat/fish prefab unavailable or not an ItemDrop: Nope", log);
                Assert.Contains("Meat catalogue initialized: 47/48", log);
                // Flint, listed as cooked, is refused by a rack that already holds raw meat.
                Assert.Contains("[Center] This rack currently stores raw meat or fish and cannot mix raw and cooked meat.", log);
                Assert.Equal((2, 0), (World.Inventory(n).CountItems("Honey"), World.Inventory(n).CountItems("Flint")));
                Assert.Contains("Custom prefab is in both raw and cooked lists and will be ignored: Honey",
                    World.Run(CookedList + "Flint, Honey"));
                // A prefab in both lists stops being supported at all.
                Assert.False(MeatCatalog.IsSupported("Honey"));
            }
            finally
            {
                World.Run(RawList, CookedList);
            }
        }

        [Fact]
        public void LiveCalibration_RehangsEveryRackAndLeavesPlacedRacksAsSaved()
        {
            int a = World.PlaceRack(), b = World.PlaceRack(), bare = World.PlaceRack();
            // With its appearance removed, this rack places meat at the config hook anchors only.
            Object.Destroy(World.Get<MeatRackAppearance>(bare)); // a rack with no appearance hangs at the config's hooks
            World.Run($"add {a} RawMeat 20", $"add {b} RawMeat 20", $"add {bare} RawMeat 20");
            float hookX = World.Rack(a).transform.Find(Meat0).localPosition.x, bareX = World.Rack(bare).transform.Find(Meat0).localPosition.x;
            try
            {
                World.Run(Calibration + "true", BoarScale + "2");
                Assert.Equal((2f, 2f), (Pose(a).localScale.x, Pose(b).localScale.x));
                World.Run(Hook1X + "0.9");
                // Hook 1's X goes from its default of 0.5 (restored at 784) to 0.9, so the meat
                // shifts by 0.4 on both racks.
                Assert.All(new[] { a, b }, n => Assert.Equal(hookX + 0.4f, World.Rack(n).transform.Find(Meat0).localPosition.x, 3));
                // The rack without an appearance follows the same shift.
                Assert.Equal(bareX + 0.4f, World.Rack(bare).transform.Find(Meat0).localPosition.x, 3);

                string meat = Click(World.Run($"look {a}", "key P", "ui"), "button \"Boar Meat\"");
                World.Run($"slide {Control(meat, "slider \"Overall scale\"")} 0.5", "key Escape");
                // The editor's 0.5 applies only to rack a; rack b keeps the config's 2.
                Assert.Equal((0.5f, 2f), (Pose(a).localScale.x, Pose(b).localScale.x));
                World.Run(Global + "true");
                // Global tuning overrides a's own value, and turning it off brings 0.5 back.
                Assert.Equal(2f, Pose(a).localScale.x, 3);
                World.Run(Global + "false");
                Assert.Equal(0.5f, Pose(a).localScale.x, 3);

                World.Run(RackScale + "1.5", Height + "0.5",
                    Behaviour + "SingleMeat", LooksFull + "Always Full",
                    "set Rack Settings|Scale Meat With Rack|false");
                // Rack b was placed before these settings changed and still shows the values it
                // was saved with.
                Assert.Contains("Behaviour: Auto\nStorage class: raw meat or fish\nAssigned (Single only): None\nStored meat: 20 across 1 type(s)\n"
                    + "Rack scale: 1\nRack visual height: 0\nScale meat with rack: On\nLooks full at (single): 50% occupied slots", World.Run($"look {b}"));
                Assert.Equal((1f, 0f, 1), (World.Rack(b).transform.localScale.x, World.Rack(b).transform.Find("DSMR_IronRackVisual").localPosition.y, World.Hanging(b)));
            }
            finally
            {
                // Escape closes the editor opened at 766, and every changed setting goes back to
                // the default the other facts expect.
                World.Run("key Escape", Global + "false",
                    BoarScale + "1.12", Hook1X + "0.5",
                    Calibration + "false", RackScale + "1", Height + "0",
                    Behaviour + "Auto", LooksFull + "50% Occupied Slots",
                    "set Rack Settings|Scale Meat With Rack|true");
            }
        }

        // A rack holding Honey stored while it was listed as raw meat, then unlisted.
        private static int RackWithUnlistedHoney()
        {
            int n = World.PlaceRack();
            // Honey is listed, stored, then unlisted, which leaves a stored item the catalogue no
            // longer knows.
            World.Run(RawList + "Honey", $"add {n} Honey 2", RawList);
            return n;
        }

        private static string Grid(int n) => World.Inventory(n).GetWidth() + "x" + World.Inventory(n).GetHeight();

        private static int Hung(int n, params string[] commands)
        {
            // Each command has its {0} filled with the rack number before they are run together.
            World.Run(commands.Select(c => string.Format(c, n)).ToArray());
            return World.Hanging(n);
        }

        /// <summary>
        /// One entry per VariationPivot, with position, rotation and scale in a single string so
        /// whole poses can be compared.
        /// </summary>
        private static string[] Variation(int n) => World.Rack(n).GetComponentsInChildren<Transform>().Where(t => t.name == "VariationPivot")
            .Select(t => t.localPosition + " " + t.localRotation.eulerAngles + " " + t.localScale).ToArray();

        private static Transform Pose(int n) => World.Rack(n).transform.Find(Meat0 + "/VariationPivot/CalibratedBasePose");

        // The number the editor's control list gives the first control whose line holds the caption.
        private static int Control(string ui, string caption)
        {
            // Finds the listing line "N. ..." that contains the caption; [^\n]* keeps the match
            // within one line, and group 1 is N.
            Match line = Regex.Match(ui, @"(\d+)\. [^\n]*" + Regex.Escape(caption));
            Assert.True(line.Success, "The editor lists no " + caption);
            return int.Parse(line.Groups[1].Value);
        }

        /// <summary>
        /// Clicks the control, then returns the editor's new listing.
        /// </summary>
        private static string Click(string ui, string caption) => World.Run($"click {Control(ui, caption)}", "ui");
    }
}
