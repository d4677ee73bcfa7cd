/*
 * Tracks the contents of one meat rack's container and decides which items it may take.
 * RefreshState runs from Start, every 0.2 s of unscaled time in Update, and on demand. It
 * registers the container's current Inventory in a static registry so inventory patches can find
 * the rack via ForInventory. It also recounts supported meat and derives a raw/cooked storage
 * class, a single-meat assignment and up to five mixed-hook assignments. Only the ZDO owner writes
 * those values, any instance reads them, and the visual component is refreshed when they change.
 * AllowsPrefab recounts the live inventory instead of using the cached fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    public sealed class MeatRackStorage : MonoBehaviour
    {
        /// <summary>
        /// The class key stores an int, 0 when unassigned, otherwise the Raw or Cooked enum value.
        /// The assigned key stores a prefab name, or an empty string when WriteAssignedIfOwner is
        /// given null.
        /// </summary>
        private const string ZdoAssignedKey = "DSMR.AssignedMeat";
        private const string ZdoStorageClassKey = "DSMR.Storage.MeatClass";

        /// <summary>
        /// Entry i is the ZDO key for hook i. The loops index this array with mixedHookAssignments'
        /// indices, so both must keep five entries.
        /// </summary>
        private static readonly string[] MixedHookZdoKeys =
        {
            "DSMR.Mixed.Hook1",
            "DSMR.Mixed.Hook2",
            "DSMR.Mixed.Hook3",
            "DSMR.Mixed.Hook4",
            "DSMR.Mixed.Hook5"
        };

        // Consumer patches often receive an Inventory directly rather than a Container.
        // Keep a process-local index from inventory instance to owning rack component.
        private static readonly Dictionary<Inventory, MeatRackStorage> Registry = new Dictionary<Inventory, MeatRackStorage>();
        /// <summary>
        /// Holds every enabled rack, so the RefreshAll methods can reach them without a scene
        /// search.
        /// </summary>
        private static readonly HashSet<MeatRackStorage> Active = new HashSet<MeatRackStorage>();

        private Container container;
        private Inventory inventory;
        private ZNetView nview;
        /// <summary>
        /// Cached result of the last BuildCounts, sorted by count descending and then by display
        /// name, and replaced whole on each refresh.
        /// </summary>
        private readonly List<MeatCountEntry> meatCounts = new List<MeatCountEntry>();
        /// <summary>
        /// Local copy of the hook assignments, reloaded from the ZDO before each recompute so every
        /// peer starts from the persisted layout.
        /// </summary>
        private readonly string[] mixedHookAssignments = new string[5];

        private string assignedPrefab;
        private MeatStorageClass storageClass;
        private int storedCount;
        private int occupiedSlotCount;
        private int distinctMeatCount;
        private float nextRefresh;
        /// <summary>
        /// Starts at -10 so the first rejection message is shown at once, since NotifyRejected
        /// needs 0.6 s to have passed.
        /// </summary>
        private float lastRejectMessageTime = -10f;

        internal string AssignedPrefabName => assignedPrefab;
        internal MeatStorageClass StorageClass => storageClass;
        internal int StoredCount => storedCount;
        internal int OccupiedSlotCount => occupiedSlotCount;
        internal int DistinctMeatCount => distinctMeatCount;
        internal IList<MeatCountEntry> MeatCounts => meatCounts;

        /// <summary>
        /// Re-queries the component when the cached reference is missing or destroyed, using
        /// Unity's overloaded bool test.
        /// </summary>
        internal Container Container
        {
            get
            {
                if (!container)
                {
                    container = GetComponent<Container>();
                }
                return container;
            }
        }

        /// <summary>
        /// Falls back to Auto when the object has no MeatRackAppearance component.
        /// </summary>
        internal MeatRackBehaviour Behaviour
        {
            get
            {
                MeatRackAppearance appearance = GetComponent<MeatRackAppearance>();
                return appearance ? appearance.CurrentBehaviour : MeatRackBehaviour.Auto;
            }
        }

        /// <summary>
        /// Resetting nextRefresh makes the next Update refresh at once. After OnDisable cleared the
        /// inventory field, that refresh registers the inventory again.
        /// </summary>
        private void OnEnable()
        {
            Active.Add(this);
            nextRefresh = 0f;
        }

        private void Start()
        {
            container = GetComponent<Container>();
            nview = GetComponent<ZNetView>();
            RefreshState(true);
        }

        /// <summary>
        /// Throttles refreshes to one per 0.2 s of unscaled time, so they continue while game time
        /// is paused or scaled.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.unscaledTime + 0.2f;
            RefreshState(false);
        }

        /// <summary>
        /// Removing the registry entry here stops the inventory patches from applying rack rules
        /// while the rack is disabled.
        /// </summary>
        private void OnDisable()
        {
            Active.Remove(this);
            UnregisterInventory();
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            UnregisterInventory();
        }

        /// <summary>
        /// Clearing nextRefresh also pushes the next periodic refresh a full 0.2 s past this forced
        /// one.
        /// </summary>
        internal void ForceRefresh()
        {
            nextRefresh = 0f;
            RefreshState(true);
        }

        /// <summary>
        /// Works on a snapshot array so a change to Active during the loop cannot break iteration.
        /// Destroyed entries fail Unity's bool test and are skipped.
        /// </summary>
        internal static void RefreshAllVisuals()
        {
            MeatRackStorage[] active = new MeatRackStorage[Active.Count];
            Active.CopyTo(active);
            for (int i = 0; i < active.Length; i++)
            {
                if (active[i])
                {
                    active[i].RefreshState(true);
                }
            }
        }

        /// <summary>
        /// Redraws visuals from the cached state without recounting the inventory or touching the
        /// ZDO.
        /// </summary>
        internal static void RefreshAllAppearanceVisuals()
        {
            MeatRackStorage[] active = new MeatRackStorage[Active.Count];
            Active.CopyTo(active);
            for (int i = 0; i < active.Length; i++)
            {
                if (active[i])
                {
                    MeatRackVisual visual = active[i].GetComponent<MeatRackVisual>();
                    if (visual)
                    {
                        visual.Refresh(active[i]);
                    }
                }
            }
        }

        private void RefreshState(bool forceVisual)
        {
            if (!container)
            {
                container = GetComponent<Container>();
            }
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }
            if (!container)
            {
                return;
            }

            // A container can hand back a new Inventory instance. The old registry entry is
            // dropped first, so a replaced inventory no longer maps to this rack.
            Inventory currentInventory = container.GetInventory();
            if (!ReferenceEquals(inventory, currentInventory))
            {
                UnregisterInventory();
                inventory = currentInventory;
                if (inventory != null)
                {
                    Registry[inventory] = this;
                }
            }

            int total;
            int occupied;
            List<MeatCountEntry> counts = BuildCounts(out total, out occupied);
            bool unknown = HasUnrecognizedStoredItems();
            MeatRackBehaviour behaviour = Behaviour;
            MeatStorageClass newStorageClass = ResolveStorageClass(counts);
            string newAssigned = null;
            // A single-meat rack keeps its persisted meat while any of it remains, otherwise it
            // takes the most plentiful one. Example: ZDO holds B and counts are [A:12, B:3], so B
            // stays; once B is gone, A becomes assigned. An empty rack gets null, which is stored
            // as an empty string and releases the assignment.
            if (behaviour == MeatRackBehaviour.SingleMeat && counts.Count > 0)
            {
                string existing = ReadAssignedFromZdo();
                newAssigned = ContainsPrefab(counts, existing) ? existing : counts[0].PrefabName;
            }

            // A rack with a known catalogue ID that failed to restore is a guarded fallback.
            // Preserve its visible model and withdrawal-only ownership metadata.
            if (unknown)
            {
                MeatStorageClass persistedClass = ReadStorageClassFromZdo();
                if (persistedClass != MeatStorageClass.Unassigned)
                {
                    newStorageClass = persistedClass;
                }
                if (behaviour == MeatRackBehaviour.SingleMeat && nview && nview.IsValid() && nview.GetZDO() != null)
                {
                    // This read skips the IsSupported filter that ReadAssignedFromZdo applies, so
                    // an assignment naming an unavailable prefab is kept as is.
                    newAssigned = nview.GetZDO().GetString(ZdoAssignedKey, "");
                }
            }

            // Change flags are taken before the cached fields are overwritten below, because they
            // compare old values with new ones.
            bool countsChanged = !SameCounts(meatCounts, counts);
            bool classChanged = storageClass != newStorageClass;
            bool assignedChanged = !string.Equals(assignedPrefab, newAssigned, StringComparison.Ordinal);
            bool totalChanged = storedCount != total;
            bool slotsChanged = occupiedSlotCount != occupied;
            bool distinctChanged = distinctMeatCount != counts.Count;

            meatCounts.Clear();
            meatCounts.AddRange(counts);
            storageClass = newStorageClass;
            assignedPrefab = newAssigned;
            storedCount = total;
            occupiedSlotCount = occupied;
            distinctMeatCount = meatCounts.Count;

            // With unrecognised items present nothing is written, so the persisted class and
            // assignment survive until those items are removed.
            if (!unknown)
            {
                WriteStorageClassIfOwner(storageClass);
                WriteAssignedIfOwner(behaviour == MeatRackBehaviour.SingleMeat ? assignedPrefab : null);
            }

            // Hooks are used in MixedMeat mode, or in Auto once more than one distinct meat is
            // stored. Otherwise they are cleared. The && short-circuit skips both paths while
            // unrecognised items are present, leaving the hook array and ZDO keys as they were.
            bool usesMixedHooks = behaviour == MeatRackBehaviour.MixedMeat || (behaviour == MeatRackBehaviour.Auto && distinctMeatCount > 1);
            bool mixedHooksChanged = !unknown && (usesMixedHooks ? RefreshMixedHookAssignments() : ClearMixedHookAssignments());

            if (countsChanged || classChanged || assignedChanged || totalChanged || slotsChanged || distinctChanged || mixedHooksChanged || forceVisual)
            {
                MeatRackVisual visual = GetComponent<MeatRackVisual>();
                if (visual)
                {
                    visual.Refresh(this);
                }
            }
        }

        /// <summary>
        /// Items whose prefab is not supported are skipped entirely, so total and usedSlots count
        /// only supported meat. Every supported item adds one slot, even when stacks share a
        /// prefab. Example: A:20, A:5 and B:7 give [A:25, B:7], total 32, slots 3. Negative stacks
        /// count as zero.
        /// </summary>
        private List<MeatCountEntry> BuildCounts(out int total, out int usedSlots)
        {
            total = 0;
            usedSlots = 0;
            Dictionary<string, int> merged = new Dictionary<string, int>(StringComparer.Ordinal);

            if (inventory == null)
            {
                return new List<MeatCountEntry>();
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items != null)
            {
                foreach (ItemDrop.ItemData item in items)
                {
                    string prefab = MeatCatalog.PrefabName(item);
                    if (!MeatCatalog.IsSupported(prefab))
                    {
                        continue;
                    }

                    int stack = Mathf.Max(0, item.m_stack);
                    int existing;
                    // TryGetValue leaves existing at 0 for a prefab not seen yet, so the first
                    // stack starts the sum.
                    merged.TryGetValue(prefab, out existing);
                    merged[prefab] = existing + stack;
                    total += stack;
                    usedSlots++;
                }
            }

            List<MeatCountEntry> result = new List<MeatCountEntry>();
            foreach (KeyValuePair<string, int> pair in merged)
            {
                result.Add(new MeatCountEntry(pair.Key, pair.Value));
            }
            result.Sort((a, b) =>
            {
                int countComparison = b.Count.CompareTo(a.Count);
                if (countComparison != 0)
                {
                    return countComparison;
                }
                return string.Compare(MeatCatalog.DisplayName(a.PrefabName), MeatCatalog.DisplayName(b.PrefabName), StringComparison.Ordinal);
            });
            return result;
        }

        /// <summary>
        /// True as soon as one non-null item has a prefab outside the catalogue. Null entries are
        /// ignored.
        /// </summary>
        internal bool HasUnrecognizedStoredItems()
        {
            if (inventory == null)
            {
                return false;
            }
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null && !MeatCatalog.IsSupported(MeatCatalog.PrefabName(item)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first entry with a class sets the result, and a later entry of the other class is a
        /// contradiction. The persisted class then wins if there is one; otherwise the class of the
        /// first classed entry is returned. Because entries are sorted by count, that is the most
        /// plentiful meat. Example: [Raw A:9, Cooked B:2] with Cooked persisted gives Cooked, and
        /// with nothing persisted gives Raw.
        /// </summary>
        private MeatStorageClass ResolveStorageClass(IList<MeatCountEntry> entries)
        {
            MeatStorageClass result = MeatStorageClass.Unassigned;
            bool contradiction = false;
            if (entries != null)
            {
                foreach (MeatCountEntry entry in entries)
                {
                    MeatStorageClass entryClass = MeatCatalog.StorageClassOf(entry.PrefabName);
                    if (entryClass == MeatStorageClass.Unassigned)
                    {
                        continue;
                    }
                    if (result == MeatStorageClass.Unassigned)
                    {
                        result = entryClass;
                    }
                    else if (result != entryClass)
                    {
                        contradiction = true;
                        break;
                    }
                }
            }

            if (contradiction)
            {
                // Preserve an existing rack if bad input or inventory repair reveals a contradiction.
                MeatStorageClass persisted = ReadStorageClassFromZdo();
                if (persisted != MeatStorageClass.Unassigned)
                {
                    return persisted;
                }
            }
            return result;
        }

        /// <summary>
        /// Any stored int other than the Raw or Cooked value, including the default 0, reads as
        /// Unassigned.
        /// </summary>
        private MeatStorageClass ReadStorageClassFromZdo()
        {
            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return MeatStorageClass.Unassigned;
            }
            int value = nview.GetZDO().GetInt(ZdoStorageClassKey, 0);
            if (value != (int)MeatStorageClass.Raw && value != (int)MeatStorageClass.Cooked)
            {
                return MeatStorageClass.Unassigned;
            }
            return (MeatStorageClass)value;
        }

        /// <summary>
        /// Only the ZDO owner writes, and only when the encoded value differs, so a refresh with no
        /// change leaves the ZDO alone.
        /// </summary>
        private void WriteStorageClassIfOwner(MeatStorageClass value)
        {
            if (!nview || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null)
            {
                return;
            }
            int encoded = value == MeatStorageClass.Raw || value == MeatStorageClass.Cooked ? (int)value : 0;
            if (nview.GetZDO().GetInt(ZdoStorageClassKey, 0) != encoded)
            {
                nview.GetZDO().Set(ZdoStorageClassKey, encoded);
            }
        }

        /// <summary>
        /// Returns null for an empty or unsupported stored name, and also when the network view is
        /// not usable.
        /// </summary>
        private string ReadAssignedFromZdo()
        {
            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return null;
            }
            string value = nview.GetZDO().GetString(ZdoAssignedKey, "");
            return MeatCatalog.IsSupported(value) ? value : null;
        }

        private void WriteAssignedIfOwner(string value)
        {
            if (!nview || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null)
            {
                return;
            }
            string normalized = value ?? "";
            if (!string.Equals(nview.GetZDO().GetString(ZdoAssignedKey, ""), normalized, StringComparison.Ordinal))
            {
                nview.GetZDO().Set(ZdoAssignedKey, normalized);
            }
        }

        /// <summary>
        /// Publishes up to the five most plentiful meats onto hooks. Existing meats keep their
        /// hook, hooks holding unpublished or duplicate meats are freed, and new meats take the
        /// lowest free hook. Example: hooks [A, B, -, -, -] with counts [C, A, D] end as [A, C, D,
        /// -, -]. A non-owner computes the layout locally but cannot persist it. Returns true if
        /// the local array or the ZDO changed.
        /// </summary>
        private bool RefreshMixedHookAssignments()
        {
            LoadMixedHookAssignmentsFromZdo();
            int publishedLimit = Mathf.Min(5, meatCounts.Count);
            HashSet<string> publishedPrefabs = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < publishedLimit; i++)
            {
                publishedPrefabs.Add(meatCounts[i].PrefabName);
            }

            bool changed = false;
            HashSet<string> retained = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < mixedHookAssignments.Length; i++)
            {
                string current = mixedHookAssignments[i];
                if (string.IsNullOrEmpty(current) || !publishedPrefabs.Contains(current) || retained.Contains(current))
                {
                    if (!string.IsNullOrEmpty(current))
                    {
                        changed = true;
                    }
                    mixedHookAssignments[i] = null;
                    continue;
                }
                retained.Add(current);
            }

            for (int publishedIndex = 0; publishedIndex < publishedLimit; publishedIndex++)
            {
                string prefab = meatCounts[publishedIndex].PrefabName;
                if (retained.Contains(prefab))
                {
                    continue;
                }
                int empty = FirstEmptyMixedHook();
                if (empty < 0)
                {
                    break;
                }
                mixedHookAssignments[empty] = prefab;
                retained.Add(prefab);
                changed = true;
            }

            if (WriteMixedHookAssignmentsIfOwner())
            {
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Empties every hook, after loading, so a rack leaving mixed mode also clears the
        /// persisted keys when it is the owner.
        /// </summary>
        private bool ClearMixedHookAssignments()
        {
            LoadMixedHookAssignmentsFromZdo();
            bool changed = false;
            for (int i = 0; i < mixedHookAssignments.Length; i++)
            {
                if (!string.IsNullOrEmpty(mixedHookAssignments[i]))
                {
                    mixedHookAssignments[i] = null;
                    changed = true;
                }
            }
            if (WriteMixedHookAssignmentsIfOwner())
            {
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Unsupported stored names become null. When the network view is not usable the array
        /// keeps its previous contents.
        /// </summary>
        private void LoadMixedHookAssignmentsFromZdo()
        {
            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            for (int i = 0; i < mixedHookAssignments.Length; i++)
            {
                string stored = zdo.GetString(MixedHookZdoKeys[i], "");
                mixedHookAssignments[i] = MeatCatalog.IsSupported(stored) ? stored : null;
            }
        }

        /// <summary>
        /// Writes only the keys whose stored value differs, with null written as an empty string.
        /// Returns true when any key was written.
        /// </summary>
        private bool WriteMixedHookAssignmentsIfOwner()
        {
            if (!nview || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null)
            {
                return false;
            }
            ZDO zdo = nview.GetZDO();
            bool changed = false;
            for (int i = 0; i < mixedHookAssignments.Length; i++)
            {
                string normalized = mixedHookAssignments[i] ?? "";
                if (!string.Equals(zdo.GetString(MixedHookZdoKeys[i], ""), normalized, StringComparison.Ordinal))
                {
                    zdo.Set(MixedHookZdoKeys[i], normalized);
                    changed = true;
                }
            }
            return changed;
        }

        private int FirstEmptyMixedHook()
        {
            for (int i = 0; i < mixedHookAssignments.Length; i++)
            {
                if (string.IsNullOrEmpty(mixedHookAssignments[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Out-of-range indices are clamped rather than rejected: -1 reads hook 0 and 9 reads hook
        /// 4. The result is null for a free hook.
        /// </summary>
        internal string GetMixedHookAssignment(int hookIndex)
        {
            hookIndex = Mathf.Clamp(hookIndex, 0, mixedHookAssignments.Length - 1);
            return mixedHookAssignments[hookIndex];
        }

        /// <summary>
        /// Reads the cached counts, so the result can trail the live inventory until the next
        /// refresh.
        /// </summary>
        internal int CountForPrefab(string prefabName)
        {
            prefabName = MeatCatalog.NormalizePrefabName(prefabName);
            foreach (MeatCountEntry entry in meatCounts)
            {
                if (string.Equals(entry.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    return entry.Count;
                }
            }
            return 0;
        }

        /// <summary>
        /// A null item is allowed, which lets the prefixes pass calls that carry no item.
        /// </summary>
        internal bool Allows(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return true;
            }
            return AllowsPrefab(MeatCatalog.PrefabName(item));
        }

        internal bool AllowsPrefab(GameObject prefab)
        {
            return prefab && AllowsPrefab(prefab.name);
        }

        /// <summary>
        /// Rules are checked in order: the prefab must be supported, no unrecognised items may be
        /// stored, its raw/cooked class must match the rack's, and in Single Meat mode it must
        /// match the assignment. For example, a rack holding cooked meat refuses any raw prefab,
        /// and an empty Single Meat rack accepts any supported meat. The assignment fallback
        /// matches RefreshState: the persisted meat if still present, otherwise the most plentiful.
        /// </summary>
        internal bool AllowsPrefab(string prefabName)
        {
            prefabName = MeatCatalog.NormalizePrefabName(prefabName);
            if (!MeatCatalog.IsSupported(prefabName))
            {
                return false;
            }

            // Unrecognised stored items block every add until they are taken out.
            if (HasUnrecognizedStoredItems())
            {
                return false;
            }

            int total;
            int slots;
            List<MeatCountEntry> counts = BuildCounts(out total, out slots);
            MeatStorageClass currentClass = ResolveStorageClass(counts);
            MeatStorageClass candidateClass = MeatCatalog.StorageClassOf(prefabName);
            if (currentClass != MeatStorageClass.Unassigned && candidateClass != currentClass)
            {
                return false;
            }

            if (Behaviour != MeatRackBehaviour.SingleMeat)
            {
                return true;
            }

            string assigned = ReadAssignedFromZdo();
            if (!ContainsPrefab(counts, assigned))
            {
                assigned = counts.Count > 0 ? counts[0].PrefabName : null;
            }
            return string.IsNullOrEmpty(assigned) || string.Equals(assigned, prefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Messages are limited to one per 0.6 s of unscaled time. The reason is chosen in the same
        /// order as AllowsPrefab's checks. The Single Meat text uses the cached assignedPrefab and
        /// falls back to generic wording when DisplayName gives an empty result. Only the local
        /// player sees it.
        /// </summary>
        internal void NotifyRejected(string attemptedPrefab)
        {
            if (Time.unscaledTime - lastRejectMessageTime < 0.6f)
            {
                return;
            }
            lastRejectMessageTime = Time.unscaledTime;

            attemptedPrefab = MeatCatalog.NormalizePrefabName(attemptedPrefab);
            string message;
            if (HasUnrecognizedStoredItems())
            {
                message = "This rack has a stored prefab unavailable in the current catalogue. Restore its ID or withdraw it before adding items.";
            }
            else if (!MeatCatalog.IsSupported(attemptedPrefab))
            {
                message = MeatCatalog.IsAnyTargetMeat(attemptedPrefab)
                    ? "That meat prefab is not available in this running Valheim build."
                    : "This rack only accepts supported raw or cooked meat.";
            }
            else
            {
                int total;
                int slots;
                List<MeatCountEntry> counts = BuildCounts(out total, out slots);
                MeatStorageClass currentClass = ResolveStorageClass(counts);
                MeatStorageClass attemptedClass = MeatCatalog.StorageClassOf(attemptedPrefab);
                if (currentClass != MeatStorageClass.Unassigned && attemptedClass != currentClass)
                {
                    message = "This rack currently stores " + MeatCatalog.StorageClassDisplayName(currentClass) + " and cannot mix raw and cooked meat.";
                }
                else if (Behaviour == MeatRackBehaviour.SingleMeat)
                {
                    string assigned = MeatCatalog.DisplayName(assignedPrefab);
                    message = string.IsNullOrEmpty(assigned) ? "This Single Meat rack already contains a different meat type." : "This Single Meat rack can only hold " + assigned + ".";
                }
                else
                {
                    message = "This rack rejected the item.";
                }
            }

            Player player = Player.m_localPlayer;
            if (player)
            {
                player.Message(MessageHud.MessageType.Center, message);
            }
        }

        /// <summary>
        /// The registry entry is removed only when it still points to this rack, so a rack that
        /// later registered the same inventory keeps its entry. The inventory field is always
        /// cleared.
        /// </summary>
        private void UnregisterInventory()
        {
            if (inventory == null)
            {
                return;
            }
            MeatRackStorage current;
            if (Registry.TryGetValue(inventory, out current) && current == this)
            {
                Registry.Remove(inventory);
            }
            inventory = null;
        }

        /// <summary>
        /// Returns null for a null or unregistered inventory, and the patches treat null as "not a
        /// rack".
        /// </summary>
        internal static MeatRackStorage ForInventory(Inventory target)
        {
            if (target == null)
            {
                return null;
            }
            MeatRackStorage result;
            return Registry.TryGetValue(target, out result) ? result : null;
        }

        private static bool ContainsPrefab(IList<MeatCountEntry> entries, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || entries == null)
            {
                return false;
            }
            foreach (MeatCountEntry entry in entries)
            {
                if (string.Equals(entry.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Order-sensitive: the same entries in a different order count as changed. Because
        /// BuildCounts sorts, that happens only when the ranking itself moves.
        /// </summary>
        private static bool SameCounts(IList<MeatCountEntry> a, IList<MeatCountEntry> b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i].PrefabName, b[i].PrefabName, StringComparison.Ordinal) || a[i].Count != b[i].Count)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
