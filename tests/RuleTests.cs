/*
 * xUnit tests that drive the meat rack mod through a simulated world, where the World helper
 * places racks, runs command lines and frames, and hands back the log text they produce. Each test
 * builds its own racks with the small helpers at the top, changes a setting or static table, and
 * checks grid sizes, cell positions, hanging piece counts, log lines or stored strings. The
 * config, owner and catalog state a test touches is put back in its finally block, so the tests
 * can run in any order. Private members are reached through reflection only in the hook anchor
 * test.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DynamicStorageMeatRack.Tests
{
    /// <summary>
    /// The rules the jobs rest on, one test a rule, each on racks of its own; every config or
    /// static state a test changes is put back in a finally.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Command prefix for the capacity setting: appending a number and passing it to World.Run
        /// changes every rack's slot count, and appending the saved value in a finally block
        /// restores it.
        /// </summary>
        private const string Slots = "set Server Settings|Meat Rack Slots|";
        /// <summary>
        /// Binding flags for the private instance field and method of MeatRackVisual that the hook
        /// anchor test reaches through reflection.
        /// </summary>
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// xUnit creates a new instance of the class for every Fact, so this constructor runs
        /// before each test, not once per class.
        /// </summary>
        public RuleTests()
        {
            World.Run(); // boots the world before any test calls the mod directly
        }

        /// <summary>
        /// The live plugin instance, used both to read the current config values and to restore
        /// them after a test.
        /// </summary>
        private static DynamicStorageMeatRackPlugin Plugin => DynamicStorageMeatRackPlugin.Current;

        /// <summary>
        /// Adds the stack first and then overwrites its cell. A test can therefore put a stack
        /// outside the current grid or on a cell another stack already holds, which the inventory
        /// itself would not choose. The item is returned so its m_gridPos can be checked after a
        /// relocation; y is used only when x is 0 or more.
        /// </summary>
        private static ItemDrop.ItemData Add(int rack, string prefab, int amount, int x = -1, int y = -1)
        {
            ItemDrop.ItemData item = GameWorld.CreateItem(prefab, amount);
            Assert.True(World.Inventory(rack).AddItem(item), "could not add " + prefab);
            if (x >= 0)
            {
                item.m_gridPos = new Vector2i(x, y);
            }
            return item;
        }

        /// <summary>
        /// Gives the container's size and then the inventory's size, e.g. "5x2/5x2", so an assert
        /// also fails if the two halves disagree.
        /// </summary>
        private static string Grid(int rack)
        {
            Container c = World.Get<Container>(rack);
            return c.m_width + "x" + c.m_height + "/" + World.Inventory(rack).GetWidth() + "x" + World.Inventory(rack).GetHeight();
        }

        /// <summary>
        /// Changes only the behaviour and LooksFullAt mode, keeping scale at 1 with meat scaling
        /// on. The out text from TryApplyEditorState becomes the failure message.
        /// </summary>
        private static void Look(int rack, MeatRackBehaviour behaviour, LooksFullAtMode mode)
        {
            MeatRackEditorState state = new MeatRackEditorState { RackScale = 1f, ScaleMeatWithRack = true, Behaviour = behaviour, LooksFullAt = mode };
            Assert.True(World.Get<MeatRackAppearance>(rack).TryApplyEditorState(state, out string result), result);
        }

        /// <summary>
        /// The catalog is static, so tests that call Initialize with their own lists rebuild it
        /// from the plugin's configured lists when they finish.
        /// </summary>
        private static void RestoreCatalog() => MeatCatalog.Initialize(Plugin.AdditionalRawPrefabs, Plugin.AdditionalCookedPrefabs);

        /// <summary>
        /// Listed capacities map to fixed grids: 10 gives 5x2, 20 gives 5x4, 40 gives 8x5 and 60
        /// gives 6x10. The unlisted 30 falls back to the largest grid, 8x10.
        /// </summary>
        [Fact]
        public void GetSafeStorageGrid_GivesEachCapacityItsGridAndUnlistedTheLargest()
        {
            (int capacity, string grid)[] cases = { (10, "5x2"), (20, "5x4"), (40, "8x5"), (60, "6x10"), (30, "8x10") };
            foreach ((int capacity, string grid) in cases)
            {
                DynamicStorageMeatRackPlugin.GetSafeStorageGrid(capacity, out int w, out int h);
                Assert.Equal(grid, w + "x" + h);
            }
        }

        /// <summary>
        /// Worked trace from 5x4 down to 5x2: raw (0,0), lox (1,0), neck (3,0) and hare (0,1) fit,
        /// so they stay. Deer shares (0,0), while wolf (4,3) and chicken (2,3) have y of 2 or more.
        /// These three move, in the order they were added, to the free cells (2,0), (4,0) and
        /// (1,1), which gives moved=3 of stacks=7.
        /// </summary>
        [Fact]
        public void Relocation_KeepsStacksInsideTheTargetAndFillsFreeCellsRowMajor()
        {
            int n = World.PlaceRack();
            // Saved so the finally block can set the capacity back for the other tests.
            int before = Plugin.StorageCapacity;
            // In a 5x2 target: raw, lox, neck and hare stay; deer shares raw's cell, wolf and
            // chicken lie outside, so those three fill the free cells in order.
            ItemDrop.ItemData raw = Add(n, "RawMeat", 1, 0, 0), deer = Add(n, "DeerMeat", 1, 0, 0), wolf = Add(n, "WolfMeat", 1, 4, 3);
            ItemDrop.ItemData lox = Add(n, "LoxMeat", 1, 1, 0), neck = Add(n, "NeckTail", 1, 3, 0), hare = Add(n, "HareMeat", 1, 0, 1);
            ItemDrop.ItemData chicken = Add(n, "ChickenMeat", 1, 2, 3);
            try
            {
                string log = World.Run(Slots + "10");
                Assert.Contains("committed 5x4 -> 5x2; stacks=7, moved=3, requested=10, effective=10.", log);
                Assert.Equal("5x2/5x2", Grid(n));
                Assert.Equal(new Vector2i(0, 0), raw.m_gridPos);
                Assert.Equal(new Vector2i(1, 0), lox.m_gridPos);
                Assert.Equal(new Vector2i(3, 0), neck.m_gridPos);
                Assert.Equal(new Vector2i(0, 1), hare.m_gridPos);
                Assert.Equal(new Vector2i(2, 0), deer.m_gridPos);
                Assert.Equal(new Vector2i(4, 0), wolf.m_gridPos);
                Assert.Equal(new Vector2i(1, 1), chicken.m_gridPos);
                // The count is still 7, so no stack was merged or dropped while moving.
                Assert.Equal(7, World.Inventory(n).GetAllItems().Count);
            }
            finally
            {
                World.Run(Slots + before);
            }
        }

        /// <summary>
        /// Both racks belong to a peer that is not GameWorld.LocalUid. The stack on "stays" already
        /// lies inside 5x2, so that rack resizes with no move. The stack on "moves" sits at column
        /// 6, past even the 5x4 width, so that rack keeps 5x4 and reports the deferral.
        /// </summary>
        [Fact]
        public void Relocation_OwnershipGatesMovesButNotAResizeWithoutMoves()
        {
            // The open-rack and owner deferrals of a capacity change are JobTests.Capacity_ResizesEveryRackSafely.
            int moves = World.PlaceRack(), stays = World.PlaceRack();
            int before = Plugin.StorageCapacity;
            ItemDrop.ItemData raw = Add(moves, "RawMeat", 1, 6, 0);
            Add(stays, "RawMeat", 1, 0, 0);
            // 4242L is simply a uid that differs from the local one, so this client is not the
            // owner.
            GameWorld.SetOwner(World.Rack(moves), 4242L);
            GameWorld.SetOwner(World.Rack(stays), 4242L);
            try
            {
                World.Run(Slots + "10");
                Assert.Equal("5x2/5x2", Grid(stays));
                Assert.Equal("5x4/5x4", Grid(moves));
                Assert.Equal(new Vector2i(6, 0), raw.m_gridPos);
                Assert.Contains("Deferred relocation: waiting for authoritative owner", World.Get<MeatRackCapacity>(moves).DebugStatus);
                // The stack at column 6 lies outside the 5x4 grid that was kept, so the look
                // output counts one inaccessible stack.
                Assert.Contains("STORAGE SAFETY WARNING\n1 stored stack(s) are currently inaccessible", World.Run("look " + moves));
            }
            finally
            {
                // Ownership is handed back before the capacity is restored, so the restore is not
                // deferred on these racks as well.
                GameWorld.SetOwner(World.Rack(moves), GameWorld.LocalUid);
                GameWorld.SetOwner(World.Rack(stays), GameWorld.LocalUid);
                World.Run(Slots + before);
            }
        }

        [Fact]
        public void Relocation_RollsBackToTheOriginalCellsWhenTheSaveFails()
        {
            int n = World.PlaceRack();
            int before = Plugin.StorageCapacity;
            ItemDrop.ItemData raw = Add(n, "RawMeat", 1, 1, 0), deer = Add(n, "DeerMeat", 1, 2, 3);
            Inventory inventory = World.Inventory(n);
            Action saved = inventory.m_onChanged;
            // Replacing the change callback with one that throws makes the save step of the commit
            // fail. The old delegate is kept so it can be put back.
            inventory.m_onChanged = () => throw new InvalidOperationException("save failed");
            try
            {
                string log = World.Run(Slots + "10");
                Assert.Contains("Capacity relocation persistence failed; original positions restored.", log);
                Assert.Contains("Rollback: could not persist relocated coordinates", World.Get<MeatRackCapacity>(n).DebugStatus);
                Assert.Equal(new Vector2i(1, 0), raw.m_gridPos);
                Assert.Equal(new Vector2i(2, 3), deer.m_gridPos);
                // After the failed commit, the rack stays at 10x10 with both stacks back on their
                // original cells, and neither 5x2 nor the old grid is kept.
                Assert.Equal("10x10/10x10", Grid(n));
                Assert.Equal(2, inventory.GetAllItems().Count);

                // Once the handler is restored, a later frame retries the commit without another
                // config change. Raw at (1,0) fits in 5x2 and stays, and deer at (2,3) takes the
                // first free cell in row order, (0,0).
                inventory.m_onChanged = saved;
                World.Run("frames 5");
                Assert.Equal("5x2/5x2", Grid(n));
                Assert.Equal(new Vector2i(1, 0), raw.m_gridPos);
                Assert.Equal(new Vector2i(0, 0), deer.m_gridPos);
            }
            finally
            {
                // Restored here again in case an assert failed before the earlier restore ran.
                inventory.m_onChanged = saved;
                World.Run(Slots + before);
            }
        }

        [Fact]
        public void CatalogInitialize_ParsesCustomListsAndLeavesOutBadEntries()
        {
            try
            {
                // An empty pair of lists gives the built-in-only count that the later counts are
                // compared against.
                MeatCatalog.Initialize("", "");
                int builtIn = MeatCatalog.FoundCount;
                // In the raw list, the leading space is trimmed, "(Clone)" is stripped and the
                // empty entry is skipped. Honey appears in both lists, RawMeat and CookedMeat are
                // built-in, and piece_workbench is no ItemDrop, so only Entrails (raw) and Flint
                // (cooked) are added.
                string log = World.Capture(() => MeatCatalog.Initialize(
                    " Entrails(Clone),Honey,RawMeat,,piece_workbench", "Honey, CookedMeat ,  Flint(Clone)"));

                Assert.True(MeatCatalog.IsSupported("Entrails"));
                Assert.Equal(MeatStorageClass.Raw, MeatCatalog.StorageClassOf("Entrails"));
                Assert.True(MeatCatalog.IsSupported("Flint"));
                Assert.Equal(MeatStorageClass.Cooked, MeatCatalog.StorageClassOf("Flint"));

                Assert.False(MeatCatalog.IsSupported("Honey"));
                Assert.False(MeatCatalog.IsConfigured("Honey"));
                // Honey sits in both lists, yet exactly one log line warns about it.
                Assert.Single(log.Split('\n'), l => l.Contains("in both raw and cooked lists and will be ignored: Honey"));

                Assert.Contains("Custom meat list ignores built-in prefab: RawMeat", log);
                Assert.Contains("Custom meat list ignores built-in prefab: CookedMeat", log);
                // Built-in prefabs named in a custom list keep their built-in class.
                Assert.Equal(MeatStorageClass.Raw, MeatCatalog.StorageClassOf("RawMeat"));
                Assert.Equal(MeatStorageClass.Cooked, MeatCatalog.StorageClassOf("CookedMeat"));

                Assert.Contains("unavailable or not an ItemDrop: piece_workbench", log);
                Assert.False(MeatCatalog.IsSupported("piece_workbench"));

                // FoundCount rises by exactly two, one each for Entrails and Flint.
                Assert.Equal(builtIn + 2, MeatCatalog.FoundCount);
                Assert.Equal(MeatCatalog.AllDefinitions.Count() + 3, MeatCatalog.CandidateCount);
                Assert.Contains((builtIn + 2) + "/" + MeatCatalog.CandidateCount + " target", log);
            }
            finally
            {
                // Rebuilds the catalog from the plugin's configured lists for the other tests.
                RestoreCatalog();
            }
        }

        [Fact]
        public void VisualProfile_RoundTripsAndRejectsMalformedPayloads()
        {
            MeatRackVisualProfile profile = MeatRackVisualProfile.Capture(Plugin);
            // Values like -33.3, 179.5 and 1e-7 test that the text form round-trips floats
            // exactly. The asserts below read 1e-7 back as ScaleVariance and -33.3 as RotationX.
            profile.SetEditorTuning("RawMeat", new MeatVisualTuning(0.5f, 1.25f, 0.75f, 2f, -33.3f, 12f, 179.5f, -0.125f, 0.1f, -0.2f, 0.3f, 45f, 0.01f, 1e-7f));
            string payload = profile.Serialize();
            // Fields split on '|': s[0] is the version, s[1] the ';'-separated meat entries, s[2]
            // the hook entries and s[3] the overrides.
            string[] s = payload.Split('|');

            Assert.True(MeatRackVisualProfile.TryDeserialize(payload, out MeatRackVisualProfile back));
            // Serializing the parsed profile again must give the same text, character for
            // character.
            Assert.Equal(payload, back.Serialize());
            Assert.True(back.HasEditorOverride("RawMeat"));
            Assert.False(back.HasEditorOverride("DeerMeat"));
            Assert.Equal(1e-7f, back.GetMeatTuning("RawMeat").ScaleVariance);
            Assert.Equal(-33.3f, back.GetMeatTuning("RawMeat").RotationX);
            Assert.Equal(Plugin.GetHookAnchorOffset(4), back.GetHookOffset(4));

            // Accepted with losses: version 1 has no overrides, a bad non-legacy meat entry and an
            // override without a tuning are dropped on their own; an override's name is
            // normalized as its meat entry's is.
            Assert.True(MeatRackVisualProfile.TryDeserialize("1|" + s[1] + "|" + s[2], out MeatRackVisualProfile v1));
            Assert.False(v1.HasEditorOverride("RawMeat"));
            // Shortens the Fish12 entry to "Fish12,1,2", so only that one entry is malformed.
            string noFish = string.Join(";", s[1].Split(';').Select(e => e.StartsWith("Fish12,") ? "Fish12,1,2" : e));
            // "RawMeat(Clone)" is stored as RawMeat, while Ghost has no meat tuning and is
            // dropped. The whole payload is still accepted.
            Assert.True(MeatRackVisualProfile.TryDeserialize("2|" + noFish + "|" + s[2] + "|RawMeat(Clone);Ghost", out MeatRackVisualProfile lossy));
            Assert.False(lossy.HasMeatTuning("Fish12"));
            Assert.False(lossy.HasEditorOverride("Ghost"));
            Assert.True(lossy.HasEditorOverride("RawMeat"));

            string noSeal = string.Join(";", s[1].Split(';').Where(e => !e.StartsWith("SealBlubber,")));
            string[] hooks = s[2].Split(';');
            // Rejected in full: empty text; a bare version; version 2 with only three fields;
            // version 3; only four hook entries; a first hook entry that is not numbers; a meat
            // list missing the SealBlubber entry entirely, unlike the malformed Fish12 entry
            // above.
            string[] rejected =
            {
                "", "2", "2|" + s[1] + "|" + s[2], "3|" + s[1] + "|" + s[2] + "|" + s[3],
                "2|" + s[1] + "|" + string.Join(";", hooks.Take(4)) + "|" + s[3],
                "2|" + s[1] + "|a,b,c;" + string.Join(";", hooks.Skip(1)) + "|" + s[3],
                "2|" + noSeal + "|" + s[2] + "|" + s[3]
            };
            foreach (string bad in rejected)
            {
                // Long payloads are cut to 80 characters in the failure message.
                Assert.False(MeatRackVisualProfile.TryDeserialize(bad, out MeatRackVisualProfile none), bad.Length > 80 ? bad.Substring(0, 80) : bad);
                // A rejected payload also leaves the out profile null.
                Assert.Null(none);
            }
        }

        [Fact]
        public void HookAnchors_SpanTheMiddleOfTheRackBelowItsTop()
        {
            // BuildHookAnchors' own example: a rack 3 wide and 2 high with its top at 2.
            int n = World.PlaceRack();
            MeatRackVisual visual = World.Get<MeatRackVisual>(n);
            // The private anchor cache is cleared so the invoked method starts from no cached
            // estimate.
            typeof(MeatRackVisual).GetField("cachedEstimatedHookAnchors", Flags).SetValue(visual, null);
            // The bounds center is (0,1,0) and the size is (3,2,1), so x spans -1.5 to 1.5 and y
            // spans 0 to 2.
            Vector3[] anchors = (Vector3[])typeof(MeatRackVisual).GetMethod("BuildHookAnchors", Flags)
                .Invoke(visual, new object[] { new Bounds(new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 1f)) });
            for (int i = 0; i < 5; i++)
            {
                // Subtracting the rack's per-hook offset leaves only the estimate built from the
                // bounds.
                Vector3 estimated = anchors[i] - World.Get<MeatRackAppearance>(n).GetHookAnchorOffset(i);
                // Five anchors, 0.555 apart, run from -1.11 to 1.11, covering 2.22 of the 3-unit
                // width around its center. All sit at y 1.68, which is 0.32 below the top at 2,
                // and at z 0. Rounding to three places absorbs float error.
                Assert.Equal((Math.Round(-1.11 + i * 0.555, 3), 1.68, 0f), (Math.Round(estimated.x, 3), Math.Round(estimated.y, 3), estimated.z));
            }
        }

        [Fact]
        public void LooksFull_MapsFillToZeroToFivePiecesPerMode()
        {
            int n = World.PlaceRack();
            Look(n, MeatRackBehaviour.Auto, LooksFullAtMode.AlwaysFull);
            World.Run("frames 1");
            // An empty rack hangs nothing, even in AlwaysFull mode.
            Assert.Equal(0, World.Hanging(n));

            Add(n, "RawMeat", 45); // 20 + 20 + 5 in a 5x4 rack: 3 slots, 45 meat
            (LooksFullAtMode mode, int pieces)[] cases =
            {
                (LooksFullAtMode.AlwaysFull, 5), (LooksFullAtMode.OccupiedSlots25Percent, 3), (LooksFullAtMode.OccupiedSlots50Percent, 2),
                (LooksFullAtMode.OccupiedSlots75Percent, 1), (LooksFullAtMode.OccupiedSlots100Percent, 1),
                (LooksFullAtMode.MeatCount40, 5), (LooksFullAtMode.MeatCount60, 4), (LooksFullAtMode.MeatCount100, 3)
            };
            foreach ((LooksFullAtMode mode, int pieces) in cases)
            {
                Look(n, MeatRackBehaviour.Auto, mode);
                World.Run("frames 1");
                Assert.True(pieces == World.Hanging(n), mode + ": expected " + pieces + ", got " + World.Hanging(n));
            }

            Look(n, MeatRackBehaviour.SingleMeat, LooksFullAtMode.OccupiedSlots50Percent);
            // 45 + 120 = 165 meat fills 8 stacks of 20 plus 5, which is 9 slots.
            Add(n, "RawMeat", 120); // 9 slots of the 10 that look full: 4.5 rounds up but stays below 5
            World.Run("frames 1");
            Assert.Equal(4, World.Hanging(n));
            // 185 meat is 9 full stacks plus 5, which is 10 slots: the 50% point of 20, so all 5
            // pieces hang.
            Add(n, "RawMeat", 20); // 10 slots
            World.Run("frames 1");
            Assert.Equal(5, World.Hanging(n));
        }

        /// <summary>
        /// An empty open rack takes either class but no non-meat item. Once raw meat is stored, it
        /// refuses cooked meat but still takes other raw meat such as DeerMeat.
        /// </summary>
        [Fact]
        public void Allows_KeepsClassSingleMeatAndUnrecognisedItemLocks()
        {
            int a = World.PlaceRack();
            MeatRackStorage open = World.Get<MeatRackStorage>(a);
            Assert.True(open.Allows(GameWorld.CreateItem("RawMeat")));
            Assert.True(open.Allows(GameWorld.CreateItem("CookedMeat")));
            Assert.False(open.Allows(GameWorld.CreateItem("Wood")));
            Add(a, "RawMeat", 3);
            Assert.False(open.Allows(GameWorld.CreateItem("CookedMeat")));
            Assert.True(open.Allows(GameWorld.CreateItem("DeerMeat")));

            int b = World.PlaceRack();
            MeatRackStorage single = World.Get<MeatRackStorage>(b);
            // In SingleMeat mode an empty rack takes any meat. After DeerMeat is stored, it
            // refuses even RawMeat of the same class, as well as CookedDeerMeat.
            Look(b, MeatRackBehaviour.SingleMeat, LooksFullAtMode.OccupiedSlots50Percent);
            Assert.True(single.Allows(GameWorld.CreateItem("DeerMeat")));
            Add(b, "DeerMeat", 2);
            Assert.True(single.Allows(GameWorld.CreateItem("DeerMeat")));
            Assert.False(single.Allows(GameWorld.CreateItem("RawMeat")));
            Assert.False(single.Allows(GameWorld.CreateItem("CookedDeerMeat")));

            int c = World.PlaceRack();
            MeatRackStorage guarded = World.Get<MeatRackStorage>(c);
            try
            {
                MeatCatalog.Initialize("Entrails", "");
                Add(c, "RawMeat", 1);
                ItemDrop.ItemData entrails = Add(c, "Entrails", 1);
                MeatCatalog.Initialize("", ""); // the ID leaves the list while its item is stored
                // While a stored item is no longer in the catalog, the rack refuses all items,
                // even RawMeat. Removing that item lifts the lock.
                Assert.True(guarded.HasUnrecognizedStoredItems());
                Assert.False(guarded.Allows(GameWorld.CreateItem("RawMeat")));
                World.Inventory(c).RemoveItem(entrails);
                Assert.True(guarded.Allows(GameWorld.CreateItem("RawMeat")));
            }
            finally
            {
                RestoreCatalog();
            }
        }

        [Fact]
        public void MixedHooks_KeepTheirMeatAsCountsChange()
        {
            int n = World.PlaceRack();
            MeatRackStorage storage = World.Get<MeatRackStorage>(n);
            // ForceRefresh runs before each read so the hooks reflect the inventory right now. An
            // empty hook prints as "-".
            Func<string> hooks = () =>
            {
                storage.ForceRefresh();
                return string.Join(",", Enumerable.Range(0, 5).Select(i => storage.GetMixedHookAssignment(i) ?? "-"));
            };

            Add(n, "RawMeat", 10);
            ItemDrop.ItemData deer = Add(n, "DeerMeat", 5);
            Assert.Equal("RawMeat,DeerMeat,-,-,-", hooks());

            Add(n, "DeerMeat", 15);
            // Deer (20) and raw (10) keep hooks 0 and 1 even though deer now leads, and wolf takes
            // the first free hook, 2.
            Add(n, "WolfMeat", 15); // top five now Deer 20, Wolf 15, Raw 10: only Wolf moves in
            Assert.Equal("RawMeat,DeerMeat,WolfMeat,-,-", hooks());

            World.Inventory(n).RemoveItem(deer);
            // Removing the deer item empties hook 1 without shifting wolf back.
            Assert.Equal("RawMeat,-,WolfMeat,-,-", hooks());

            Add(n, "LoxMeat", 1);
            Add(n, "NeckTail", 2);
            Add(n, "BjornMeat", 3);
            // The new types fill free hooks from most to least plentiful: Bjorn (3) takes hook 1,
            // NeckTail (2) hook 3, and Lox (1) hook 4.
            Assert.Equal("RawMeat,BjornMeat,WolfMeat,NeckTail,LoxMeat", hooks());

            Add(n, "ChickenMeat", 5); // a sixth type pushes the least plentiful off its hook
            // Lox, with 1, is the least plentiful of six types, so it loses hook 4 to ChickenMeat,
            // with 5.
            Assert.Equal("RawMeat,BjornMeat,WolfMeat,NeckTail,ChickenMeat", hooks());
            // The fifth hook, index 4, is stored in the rack's ZDO under the key ending "Hook5".
            Assert.Equal("ChickenMeat", World.Zdo(n).GetString("DSMR.Mixed.Hook5"));
            World.Run("frames 1");
            Assert.Equal(5, World.Hanging(n));
        }

        [Fact]
        public void AdminSettingRpc_AppliesOnlyAnAdminPeersValidValues()
        {
            // A user peer's call, an admin's 30 and an over-long list are JobTests.AdminSettings_*.
            int before = Plugin.StorageCapacity;
            string raw = Plugin.AdditionalRawPrefabs, cooked = Plugin.AdditionalCookedPrefabs;
            // The value always differs from the current one, so a wrongly applied call would show.
            int other = before == 40 ? 60 : 40;
            try
            {
                Assert.Contains("Rejected unauthorised", World.Run("rpc 7100 capacity " + other));
                Assert.Equal(before, Plugin.StorageCapacity);

                // Once 7102 is registered as admin, neither "60.0"-style text nor a "scale"
                // setting changes capacity or the cooked list.
                World.Run("peer 7102 h7102 admin", "rpc 7102 capacity " + other + ".0", "rpc 7102 scale 2");
                Assert.Equal((before, cooked), (Plugin.StorageCapacity, Plugin.AdditionalCookedPrefabs));

                // The padded raw list from the admin is trimmed before it is stored.
                GameWorld.DeliverRoutedCall(7102L, "DSMR_AdminSetting", "raw", "  Entrails  ");
                Assert.Equal("Entrails", Plugin.AdditionalRawPrefabs);
            }
            finally
            {
                // Restored through the plugin's own setters rather than through the RPC.
                Plugin.TrySetServerCapacity(before);
                Plugin.TrySetAdditionalPrefabs(false, raw);
                Plugin.TrySetAdditionalPrefabs(true, cooked);
            }
        }

        [Fact]
        public void RackMeatTuning_FollowsGlobalThenNewerLiveThenEditorThenSaved()
        {
            int n = World.PlaceRack();
            MeatRackAppearance rack = World.Get<MeatRackAppearance>(n);
            // The Boar Meat scale entry is the one these asserts read back as RawMeat's scale.
            var scale = World.Entry("Advanced Meat Visual - 01 Boar Meat", "Scale");
            var tools = World.Entry("Advanced Debug", "Enable Calibration Tools");
            var global = World.Entry("Advanced Debug", "Use Global Meat Visual Tuning On All Racks");
            // Boxed values are saved so the finally block can put all three entries back.
            object scaleBefore = scale.BoxedValue, toolsBefore = tools.BoxedValue, globalBefore = global.BoxedValue;
            try
            {
                tools.BoxedValue = false;
                global.BoxedValue = false;
                World.Run("frames 3");
                // With tools and global off, a freshly placed rack saved the config scale current
                // at placement.
                float saved = rack.GetMeatVisualTuning("RawMeat").Scale;
                Assert.Equal(Plugin.GetMeatVisualTuning("RawMeat").Scale, saved);

                scale.BoxedValue = 2f; // config edit without tools: the placed rack keeps its saved look
                Assert.Equal(saved, rack.GetMeatVisualTuning("RawMeat").Scale);
                tools.BoxedValue = true; // a live revision with no editor edit: config wins
                Assert.Equal(2f, rack.GetMeatVisualTuning("RawMeat").Scale);

                // The rack's own edit, read back as Scale 0.5, now outranks the older config
                // revision.
                Assert.True(rack.TryApplyEditorMeatTuning("RawMeat", 0, 0.5f, out string result), result);
                Assert.Equal(0.5f, rack.GetMeatVisualTuning("RawMeat").Scale);
                int other = World.PlaceRack(); // another client's copy of the rack keeps its edit too
                // Copying the profile string from the ZDO into another rack shows that the edit
                // lives in the synced string.
                World.Zdo(other).Set("DSMR.Appearance.MeatProfile", World.Zdo(n).GetString("DSMR.Appearance.MeatProfile", ""));
                World.Run("frames 3");
                Assert.Equal(0.5f, World.Get<MeatRackAppearance>(other).GetMeatVisualTuning("RawMeat").Scale);
                // Global tuning overrides the rack's edit with the config value 2; turning global
                // and tools off returns the saved 0.5.
                global.BoxedValue = true;
                Assert.Equal(2f, rack.GetMeatVisualTuning("RawMeat").Scale);
                global.BoxedValue = false;
                tools.BoxedValue = false;
                Assert.Equal(0.5f, rack.GetMeatVisualTuning("RawMeat").Scale);

                tools.BoxedValue = true;
                // A config change made after the rack's edit wins while tools are on, and only
                // then.
                scale.BoxedValue = 1.5f; // a live edit after the rack's edit outranks it
                Assert.Equal(1.5f, rack.GetMeatVisualTuning("RawMeat").Scale);
                tools.BoxedValue = false;
                Assert.Equal(0.5f, rack.GetMeatVisualTuning("RawMeat").Scale);
            }
            finally
            {
                // Restores scale before the other two entries, with tools last.
                scale.BoxedValue = scaleBefore;
                global.BoxedValue = globalBefore;
                tools.BoxedValue = toolsBefore;
            }
        }
    }
}
