/*
 * Keeps a storage container's grid matched to a configured slot count without leaving any stored
 * stack outside the visible slots. Each enabled rack joins a shared set and reconciles on a
 * 0.35-second timer, and again right after placement or interaction. Reconciling raises the
 * requested capacity to fit the current stack count. It then moves items from off-grid or shared
 * cells into free cells, but only when the container is known to be closed and owned locally, and
 * it validates and persists that move before writing the new width and height. Any step it cannot
 * confirm leaves at least a 10x10 envelope in place and records the reason in lastSafetyAction,
 * while the patch class forces that envelope before Container.Awake and forwards Interact calls to
 * the rack.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Component attached next to a Container. It owns the resize decisions for that container's
    /// grid and reports hidden stacks through SafetyWarning and DebugStatus.
    /// </summary>
    public sealed class MeatRackCapacity : MonoBehaviour
    {
        /// <summary>
        /// Highest stack count that can still be reconciled to a final grid.
        /// SmallestSupportedCapacityForStacks maps 61 to 80 stacks to this value, and anything
        /// above it keeps the recovery envelope.
        /// </summary>
        internal const int MaximumRecoveryCapacity = 80;
        /// <summary>
        /// Widest grid that will ever be committed. CountInaccessibleStacks treats any item at
        /// column 8 or beyond as hidden, whatever the live width.
        /// </summary>
        internal const int UiSafeMaximumWidth = 8;
        /// <summary>
        /// The envelope is 10 by 10, which is 100 cells. It is applied before Container.Awake and
        /// whenever reconciliation defers, so positions up to column 9 and row 9 stay inside the
        /// live grid.
        /// </summary>
        internal const int MigrationEnvelopeWidth = 10;
        internal const int MigrationEnvelopeHeight = 10;

        /// <summary>
        /// Shared across all racks for RefreshAll. A rack is added in OnEnable and removed in both
        /// OnDisable and OnDestroy.
        /// </summary>
        private static readonly HashSet<MeatRackCapacity> Active = new HashSet<MeatRackCapacity>();
        /// <summary>
        /// Reflection handles to Inventory's private dimensions. If either resolves to null,
        /// ApplySafeCapacity only holds the envelope, and ReadDimension falls back to the
        /// container's fields.
        /// </summary>
        private static readonly FieldInfo InventoryWidthField = AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo InventoryHeightField = AccessTools.Field(typeof(Inventory), "m_height");
        /// <summary>
        /// Resolves the parameterless IsInUse overload. A null handle makes IsContainerInUse report
        /// the open state as unknown, which blocks every resize that needs a change.
        /// </summary>
        private static readonly MethodInfo ContainerIsInUseMethod = AccessTools.Method(typeof(Container), "IsInUse", Type.EmptyTypes);
        /// <summary>
        /// Resolved once when the type initializes. A null result blocks relocations that move
        /// items, but a resize needing no moves can still be committed.
        /// </summary>
        private static readonly MethodInfo InventoryChangedMethod = ResolveInventoryChangedMethod();

        /// <summary>
        /// Holds one item's grid position and identity fields, captured before relocation.
        /// RestoreSnapshots rolls back using Position, and ValidateSnapshots compares the other
        /// fields to confirm the same item data is still present.
        /// </summary>
        private sealed class ItemSnapshot
        {
            internal ItemDrop.ItemData Item;
            internal Vector2i Position;
            internal string PrefabName;
            internal int Stack;
            internal int Quality;
            internal float Durability;
            internal int Variant;
            internal long CrafterId;
            internal string CrafterName;
        }

        /// <summary>
        /// Filled lazily by CacheReferences. Every public entry point calls that first, so these
        /// may be null until the sibling components exist.
        /// </summary>
        private Container container;
        private Inventory inventory;
        private ZNetView nview;
        /// <summary>
        /// Next unscaled time at which Update may reconcile. Setting it to zero makes the next
        /// Update run at once.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// These two flags and observedNonEmptyInventory are the positive evidence that an empty
        /// inventory is really empty. Without any of them, ApplySafeCapacity will not shrink an
        /// empty rack.
        /// </summary>
        private bool newPlacementConfirmed;
        private bool interactionConfirmed;
        /// <summary>
        /// Set the first time any stack is seen and never cleared, so a rack that is later emptied
        /// may still be resized.
        /// </summary>
        private bool observedNonEmptyInventory;
        /// <summary>
        /// Ensures the missing-Changed error is logged once per rack rather than on every timer
        /// tick.
        /// </summary>
        private bool warnedMissingChanged;
        /// <summary>
        /// Holds the hidden-stack count between scans. Only a scan on a grid 1 to 8 columns wide
        /// with no hidden stacks resets it to zero.
        /// </summary>
        private int lastKnownInaccessibleStacks;
        /// <summary>
        /// Human-readable outcome of the latest reconcile, shown only in DebugStatus.
        /// </summary>
        private string lastSafetyAction = "None";

        private void OnEnable()
        {
            Active.Add(this);
            // A zero value makes the first Update after enabling reconcile immediately instead of
            // waiting for the throttle.
            nextRefresh = 0f;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }

        private void Start()
        {
            // References are cached before the first reconcile. ReconcileCapacity also caches them
            // itself, so this order only ensures the first pass sees the components.
            CacheReferences();
            ReconcileCapacity();
        }

        private void Update()
        {
            // Throttles reconciling to about once per 0.35 seconds of unscaled time, so pausing or
            // changing the time scale does not stop it.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.35f;
            ReconcileCapacity();
        }

        internal static void RefreshAll()
        {
            // Iterates a copy rather than the shared set, because each rack runs its reconcile and
            // visual refresh inside the loop.
            MeatRackCapacity[] racks = new MeatRackCapacity[Active.Count];
            Active.CopyTo(racks);
            foreach (MeatRackCapacity rack in racks)
            {
                // A destroyed Unity component compares equal to null, so a stale entry is skipped
                // instead of dereferenced.
                if (rack == null) continue;
                rack.nextRefresh = 0f;
                rack.ReconcileCapacity();
                rack.RefreshVisualFill();
            }
        }

        /// <summary>
        /// Called for newly built racks. The flag lets an empty inventory be resized immediately
        /// instead of waiting for evidence that its items have loaded.
        /// </summary>
        internal void InitializeNewPlacement()
        {
            CacheReferences();
            newPlacementConfirmed = true;
            nextRefresh = 0f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Reached through ContainerInteractPrefix from every patched Interact overload. It marks
        /// the inventory as observed and forces a reconcile; that reconcile still defers while the
        /// container reports itself open.
        /// </summary>
        internal void NotifyContainerInteraction()
        {
            CacheReferences();
            interactionConfirmed = true;
            nextRefresh = 0f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Returns an empty string when no stack is hidden, otherwise rich-text warning lines. The
        /// advice depends on whether the stack count exceeds the 80-stack recovery limit.
        /// </summary>
        internal string SafetyWarning
        {
            get
            {
                CacheReferences();
                // Reading the warning also updates the hidden-stack count. Viewing a tooltip on a
                // grid 1 to 8 columns wide can therefore clear an earlier warning.
                int hiddenStacks = RefreshHiddenStackObservation();
                if (hiddenStacks <= 0) return string.Empty;

                int occupied = CountStacks(inventory);
                // Example: 85 stacks gives a shortage of 5, so the message asks the player to
                // remove at least 5 stacks. 60 stacks gives 0, and the second message is used
                // instead.
                int shortage = Mathf.Max(0, occupied - MaximumRecoveryCapacity);

                if (shortage > 0)
                {
                    return "\n<color=#FF5555><b>STORAGE SAFETY WARNING</b></color>" +
                        "\n<color=#FF7777>" + hiddenStacks + " stored stack(s) are currently inaccessible in the container UI. The items are still present.</color>" +
                        "\n<color=#FFAAAA>Remove at least " + shortage + " stack(s) so every item can be restored to visible slots safely.</color>";
                }

                // At 80 stacks or fewer a validated layout can exist, so this text points the
                // player to the timer-driven recovery and the debug tooltip.
                return "\n<color=#FF5555><b>STORAGE SAFETY WARNING</b></color>" +
                    "\n<color=#FF7777>" + hiddenStacks + " stored stack(s) are currently inaccessible in the container UI. The items are still present.</color>" +
                    "\n<color=#FFAAAA>Automatic recovery will move them into visible slots only after a fully validated layout is available and the rack is closed. If this warning persists, enable Advanced Debug -> Show Storage Debug Tooltip and check Last safety action.</color>";
            }
        }

        /// <summary>
        /// Diagnostic text for the debug tooltip. A value of -1 marks a missing plugin or container
        /// rather than a real size.
        /// </summary>
        internal string DebugStatus
        {
            get
            {
                CacheReferences();
                DynamicStorageMeatRackPlugin plugin = DynamicStorageMeatRackPlugin.Current;
                int configuredCapacity = plugin != null ? plugin.StorageCapacity : -1;
                // Prefers the inventory's private dimension and falls back to the container's
                // field. That fallback is also used when no inventory is cached, so the two grid
                // lines can differ while a resize is pending.
                int width = inventory != null ? ReadDimension(InventoryWidthField, inventory, container != null ? container.m_width : 0) : (container != null ? container.m_width : 0);
                int height = inventory != null ? ReadDimension(InventoryHeightField, inventory, container != null ? container.m_height : 0) : (container != null ? container.m_height : 0);
                int stacks = CountStacks(inventory);
                string bounds;
                int outside, inaccessible;
                GetOccupiedDiagnostics(inventory, width, height, out bounds, out outside, out inaccessible);
                // The hash code shows whether the container has handed out a different Inventory
                // object between two readings.
                int inventoryId = inventory != null ? inventory.GetHashCode() : 0;
                int containerWidth = container != null ? container.m_width : -1;
                int containerHeight = container != null ? container.m_height : -1;
                bool inUseKnown;
                bool inUse = IsContainerInUse(out inUseKnown);
                // Reports Unknown when the network view is missing or invalid, which is the same
                // condition that makes CanMutateInventory refuse relocation.
                string owner = nview != null && nview.IsValid() ? (nview.IsOwner() ? "Yes" : "No") : "Unknown";
                return "\n<color=#8FD3FF><b>MEAT RACK STORAGE DEBUG</b></color>" +
                    "\n<color=#B8E3FF>Desired:</color> <color=#FFFFFF>" + configuredCapacity + " slots</color>" +
                    "\n<color=#B8E3FF>Inventory grid:</color> <color=#FFFFFF>" + width + "x" + height + "</color>" +
                    "\n<color=#B8E3FF>Container grid:</color> <color=#FFFFFF>" + containerWidth + "x" + containerHeight + "</color>" +
                    "\n<color=#B8E3FF>Stacks:</color> <color=#FFFFFF>" + stacks + "</color>" +
                    "\n<color=#B8E3FF>Occupied bounds:</color> <color=#FFFFFF>" + bounds + "</color>" +
                    "\n<color=#B8E3FF>Outside live grid:</color> <color=#FFFFFF>" + outside + "</color>" +
                    "\n<color=#FF8E8E>Inaccessible in current UI:</color> <color=#FFFFFF>" + inaccessible + "</color>" +
                    "\n<color=#B8E3FF>Authoritative owner:</color> <color=#FFFFFF>" + owner + "</color>" +
                    "\n<color=#B8E3FF>Container open:</color> <color=#FFFFFF>" + (inUseKnown ? (inUse ? "Yes" : "No") : "Unknown") + "</color>" +
                    "\n<color=#B8E3FF>Inventory ID:</color> <color=#FFFFFF>" + inventoryId + "</color>" +
                    "\n<color=#B8E3FF>Last safety action:</color> <color=#FFFFFF>" + lastSafetyAction + "</color>";
            }
        }

        /// <summary>
        /// Does nothing until the plugin instance exists and both container and inventory resolve,
        /// so early frames after spawning are skipped silently.
        /// </summary>
        private void ReconcileCapacity()
        {
            DynamicStorageMeatRackPlugin plugin = DynamicStorageMeatRackPlugin.Current;
            if (plugin == null) return;

            CacheReferences();
            if (container == null || inventory == null) return;
            // Records that the rack has held items, which releases the empty-inventory guard in
            // ApplySafeCapacity for the life of this component.
            if (CountStacks(inventory) > 0) observedNonEmptyInventory = true;
            ApplySafeCapacity(plugin.StorageCapacity);
        }

        /// <summary>
        /// Runs its gates in a fixed order: protection, evidence of contents, capacity limit,
        /// column limit, already-stable check, closed state, snapshot, plan, ownership, persistence
        /// callback, and finally the commit. Every early return leaves items where they are and
        /// records the reason.
        /// </summary>
        private void ApplySafeCapacity(int desiredCapacity)
        {
            int stacks = CountStacks(inventory);
            // A negative count only occurs when the inventory is null, so nothing can be measured
            // or moved.
            if (stacks < 0) return;

            // Without the Awake prefix or the reflected dimension fields, a loading container
            // cannot be kept from trimming its grid. The rack therefore only holds the envelope.
            if (!MeatRackCapacityPatches.ProtectionAvailable ||
                InventoryWidthField == null || InventoryHeightField == null)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Fail-closed: capacity load protection unavailable";
                return;
            }

            // An empty inventory with no confirmation may simply not have loaded its items yet,
            // and shrinking it now could leave those items outside the grid.
            if (!observedNonEmptyInventory && !newPlacementConfirmed && !interactionConfirmed && stacks == 0)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Waiting for positive inventory observation";
                return;
            }

            // Example: with a normalized request of 20 and 25 stacks, the required minimum is 40,
            // so the effective capacity is 40. The grid is then held larger than requested, which
            // the stable message reports.
            int requiredMinimum = SmallestSupportedCapacityForStacks(stacks);
            int normalizedDesired = DynamicStorageMeatRackPlugin.NormalizeStorageCapacity(desiredCapacity);
            int effectiveCapacity = Mathf.Max(normalizedDesired, requiredMinimum);

            // More than 80 stacks yields int.MaxValue from SmallestSupportedCapacityForStacks,
            // which always ends up in this branch.
            if (effectiveCapacity > MaximumRecoveryCapacity)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Deferred: more than 80 stacks require the recovery envelope";
                return;
            }

            int targetWidth;
            int targetHeight;
            DynamicStorageMeatRackPlugin.GetSafeStorageGrid(effectiveCapacity, out targetWidth, out targetHeight);
            // Checks the grid returned by GetSafeStorageGrid before using it, so a target wider
            // than 8 columns is never committed.
            if (targetWidth > UiSafeMaximumWidth)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Refused non-UI-safe target width " + targetWidth;
                Jotunn.Logger.LogError(gameObject.name + ": Capacity safety refused target wider than 8 columns.");
                return;
            }

            int currentWidth = ReadDimension(InventoryWidthField, inventory, container.m_width);
            int currentHeight = ReadDimension(InventoryHeightField, inventory, container.m_height);
            // Counts stacks that would be hidden at the target size, including any sharing a cell,
            // so a grid with the right size but a bad layout still goes through relocation.
            int hiddenAtStable = CountInaccessibleStacks(inventory, targetWidth, targetHeight);

            // Fast path: the inventory, the container and the layout already match the target, so
            // nothing is changed and only the hidden-stack count is refreshed.
            if (currentWidth == targetWidth && currentHeight == targetHeight &&
                container.m_width == targetWidth && container.m_height == targetHeight &&
                hiddenAtStable == 0)
            {
                RefreshHiddenStackObservation();
                lastSafetyAction = effectiveCapacity == normalizedDesired ? "Grid stable" : "Holding larger grid because stack count exceeds requested capacity";
                return;
            }

            bool inUseKnown;
            bool inUse = IsContainerInUse(out inUseKnown);
            // An open state that cannot be determined is treated like an open one. Items are never
            // moved or resized while a player might be viewing the grid.
            if (!inUseKnown)
            {
                lastSafetyAction = "Deferred: could not prove container is closed";
                return;
            }
            if (inUse)
            {
                lastSafetyAction = "Deferred while container is open";
                return;
            }

            // The snapshot is taken only after the gates pass, so its positions are the ones a
            // rollback will restore.
            List<ItemSnapshot> snapshots = CaptureSnapshots();
            if (snapshots == null)
            {
                lastSafetyAction = "Deferred: could not snapshot inventory";
                return;
            }

            Dictionary<ItemDrop.ItemData, Vector2i> relocationPlan;
            // The plan fails when there are more stacks than target cells, or when a pending item
            // finds no free cell.
            if (!TryBuildRelocationPlan(snapshots, targetWidth, targetHeight, out relocationPlan))
            {
                lastSafetyAction = "Deferred: no validated destination for every stack";
                return;
            }

            // Items already in their planned cell do not count. When no move is needed, the
            // ownership and Changed checks are skipped and the code goes straight to resizing.
            int moved = CountPlannedMoves(relocationPlan);
            // Only the owner of the network view may rewrite item positions, so non-owners wait
            // and retry on later ticks.
            if (moved > 0 && !CanMutateInventory())
            {
                lastSafetyAction = "Deferred relocation: waiting for authoritative owner";
                return;
            }
            if (moved > 0 && InventoryChangedMethod == null)
            {
                if (!warnedMissingChanged)
                {
                    warnedMissingChanged = true;
                    Jotunn.Logger.LogError("Meat Rack cannot resolve Inventory.Changed; item-coordinate migration is disabled to preserve items.");
                }
                lastSafetyAction = "Deferred: persistence callback unavailable";
                return;
            }

            // The grid is widened to at least 10x10 before any position changes, so both the
            // relocated and the restored positions stay inside the live grid throughout.
            EnsureAtLeastMigrationEnvelope();
            if (moved > 0)
            {
                ApplyPlan(relocationPlan);
                // The first validation runs before anything is persisted, so a failure only
                // restores the positions and does not call Changed.
                if (!ValidateSnapshots(snapshots, targetWidth, targetHeight))
                {
                    RestoreSnapshots(snapshots);
                    lastSafetyAction = "Rollback: validation failed before persistence";
                    Jotunn.Logger.LogError(gameObject.name + ": Capacity relocation validation failed; original positions restored.");
                    return;
                }
                // After a failed persist, the positions are restored and Changed is attempted
                // again so that the original layout is what gets recorded.
                if (!NotifyInventoryChanged(inventory))
                {
                    RestoreSnapshots(snapshots);
                    NotifyInventoryChanged(inventory);
                    lastSafetyAction = "Rollback: could not persist relocated coordinates";
                    Jotunn.Logger.LogError(gameObject.name + ": Capacity relocation persistence failed; original positions restored.");
                    return;
                }
                // Checks again after Changed has run, so the layout and item data that remain are
                // verified. A mismatch restores the snapshot positions and notifies again.
                if (!ValidateSnapshots(snapshots, targetWidth, targetHeight))
                {
                    RestoreSnapshots(snapshots);
                    NotifyInventoryChanged(inventory);
                    lastSafetyAction = "Rollback: post-persistence validation failed";
                    Jotunn.Logger.LogError(gameObject.name + ": Capacity relocation post-persistence validation failed; original positions restored.");
                    return;
                }
            }

            // The inventory is resized before the container. Reading back with a -1 fallback makes
            // any reflection failure fail the check.
            WriteDimension(InventoryWidthField, inventory, targetWidth);
            WriteDimension(InventoryHeightField, inventory, targetHeight);
            if (ReadDimension(InventoryWidthField, inventory, -1) != targetWidth ||
                ReadDimension(InventoryHeightField, inventory, -1) != targetHeight)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Deferred: inventory dimensions could not be verified";
                Jotunn.Logger.LogError(gameObject.name + ": Capacity grid commit failed verification; recovery envelope retained.");
                return;
            }

            // Container fields change only after the inventory's dimensions are confirmed, so a
            // failed commit leaves the container on the envelope.
            container.m_width = targetWidth;
            container.m_height = targetHeight;

            RefreshHiddenStackObservation();
            lastSafetyAction = moved > 0
                ? "Restored " + moved + " stack(s); committed " + targetWidth + "x" + targetHeight
                : "Committed UI-safe grid " + targetWidth + "x" + targetHeight;
            Jotunn.Logger.LogInfo(gameObject.name +
                ": safe grid committed " + currentWidth + "x" + currentHeight + " -> " + targetWidth + "x" + targetHeight + "; " +
                "stacks=" + stacks + ", moved=" + moved + ", requested=" + normalizedDesired + ", effective=" + effectiveCapacity + ".");
        }

        /// <summary>
        /// Only ever enlarges the grid. Example: 8x3 becomes 10x10, and 12x4 becomes 12x10. With
        /// null reflection fields, reads fall back to the container and the inventory writes do
        /// nothing.
        /// </summary>
        private void EnsureAtLeastMigrationEnvelope()
        {
            if (container == null || inventory == null) return;

            int currentWidth = ReadDimension(InventoryWidthField, inventory, container.m_width);
            int currentHeight = ReadDimension(InventoryHeightField, inventory, container.m_height);
            int width = Mathf.Max(currentWidth, MigrationEnvelopeWidth);
            int height = Mathf.Max(currentHeight, MigrationEnvelopeHeight);
            container.m_width = width;
            container.m_height = height;
            WriteDimension(InventoryWidthField, inventory, width);
            WriteDimension(InventoryHeightField, inventory, height);
        }

        /// <summary>
        /// Requires a valid view with a ZDO and local ownership. A missing or invalid view returns
        /// false, which defers any relocation.
        /// </summary>
        private bool CanMutateInventory()
        {
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null) return false;
            return nview.IsOwner();
        }

        /// <summary>
        /// Returns false with known set to false when the method is missing, throws, or returns a
        /// non-bool result. Callers must check known before trusting the result.
        /// </summary>
        private bool IsContainerInUse(out bool known)
        {
            known = false;
            if (container == null || ContainerIsInUseMethod == null) return false;
            try
            {
                object result = ContainerIsInUseMethod.Invoke(container, null);
                if (result is bool)
                {
                    known = true;
                    return (bool)result;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns null only for a missing inventory. A null item list yields an empty list, and
        /// null entries are skipped, so the count matches CountStacks.
        /// </summary>
        private List<ItemSnapshot> CaptureSnapshots()
        {
            if (inventory == null) return null;
            List<ItemDrop.ItemData> allItems = inventory.GetAllItems();
            if (allItems == null) return new List<ItemSnapshot>();

            List<ItemSnapshot> snapshots = new List<ItemSnapshot>(allItems.Count);
            foreach (ItemDrop.ItemData item in allItems)
            {
                if (item == null) continue;
                snapshots.Add(new ItemSnapshot
                {
                    Item = item,
                    Position = item.m_gridPos,
                    PrefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty,
                    Stack = item.m_stack,
                    Quality = item.m_quality,
                    Durability = item.m_durability,
                    Variant = item.m_variant,
                    CrafterId = item.m_crafterID,
                    CrafterName = item.m_crafterName ?? string.Empty
                });
            }
            return snapshots;
        }

        /// <summary>
        /// Works in two passes. The first keeps each item already inside the target grid, and the
        /// first item found in a cell wins. The second places the remaining items in row-major
        /// order. Example: in a 2x2 target, items at (0,0), (0,0) and (5,1) keep the first at
        /// (0,0), then place the others at (1,0) and (0,1).
        /// </summary>
        private static bool TryBuildRelocationPlan(List<ItemSnapshot> snapshots, int width, int height, out Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            plan = new Dictionary<ItemDrop.ItemData, Vector2i>();
            if (snapshots == null) return false;

            int capacity = width * height;
            // Example: 11 stacks cannot fit a 10-cell target, so the plan fails before any cells
            // are scanned.
            if (snapshots.Count > capacity) return false;

            bool[,] occupied = new bool[width, height];
            List<ItemSnapshot> pending = new List<ItemSnapshot>();

            foreach (ItemSnapshot snapshot in snapshots)
            {
                // A null snapshot or item aborts the whole plan rather than dropping one entry.
                if (snapshot == null || snapshot.Item == null) return false;
                int x = snapshot.Position.x;
                int y = snapshot.Position.y;
                if (x >= 0 && y >= 0 && x < width && y < height && !occupied[x, y])
                {
                    occupied[x, y] = true;
                    plan[snapshot.Item] = snapshot.Position;
                }
                else
                {
                    pending.Add(snapshot);
                }
            }

            // Each pending item takes the first free cell at or after the cursor, so every cell
            // before the cursor is already taken. Later searches can therefore resume from the
            // cursor instead of scanning from the origin.
            int cursorX = 0;
            int cursorY = 0;
            foreach (ItemSnapshot snapshot in pending)
            {
                bool placed = false;
                for (int y = cursorY; y < height && !placed; y++)
                {
                    // Only the cursor's own row starts at cursorX; every later row starts at
                    // column 0.
                    for (int x = y == cursorY ? cursorX : 0; x < width; x++)
                    {
                        if (occupied[x, y]) continue;
                        occupied[x, y] = true;
                        plan[snapshot.Item] = new Vector2i(x, y);
                        cursorX = x + 1;
                        cursorY = y;
                        if (cursorX >= width)
                        {
                            cursorX = 0;
                            cursorY++;
                        }
                        placed = true;
                        break;
                    }
                }
                // No free cell remains for this item, so the whole plan is rejected.
                if (!placed) return false;
            }

            // Dictionary keys merge repeated references to the same ItemData, so a list containing
            // one object twice fails this count.
            return plan.Count == snapshots.Count;
        }

        private static int CountPlannedMoves(Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            if (plan == null) return 0;
            int moved = 0;
            foreach (KeyValuePair<ItemDrop.ItemData, Vector2i> pair in plan)
            {
                ItemDrop.ItemData item = pair.Key;
                if (item == null) continue;
                // A move is counted when the current cell differs from the planned one, on either
                // axis.
                if (item.m_gridPos.x != pair.Value.x || item.m_gridPos.y != pair.Value.y) moved++;
            }
            return moved;
        }

        /// <summary>
        /// Writes positions directly without bounds checks. ApplySafeCapacity runs
        /// ValidateSnapshots right after this call.
        /// </summary>
        private static void ApplyPlan(Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            foreach (KeyValuePair<ItemDrop.ItemData, Vector2i> pair in plan)
            {
                if (pair.Key != null) pair.Key.m_gridPos = pair.Value;
            }
        }

        private static void RestoreSnapshots(List<ItemSnapshot> snapshots)
        {
            if (snapshots == null) return;
            foreach (ItemSnapshot snapshot in snapshots)
            {
                // Puts each item back at its captured cell. Stack and other fields are not written
                // back, only the position.
                if (snapshot != null && snapshot.Item != null) snapshot.Item.m_gridPos = snapshot.Position;
            }
        }

        /// <summary>
        /// Passes only when every live item lies inside the given grid, no two share a cell, the
        /// live count equals the snapshot count, and each snapshot's item is still present with the
        /// same prefab name, stack, quality, variant and crafter, and durability within 0.0001.
        /// Example key: (3,2) on a width-8 grid gives cell 19.
        /// </summary>
        private bool ValidateSnapshots(List<ItemSnapshot> snapshots, int width, int height)
        {
            if (snapshots == null || inventory == null) return false;
            List<ItemDrop.ItemData> candidates = inventory.GetAllItems();
            // A null item list counts as valid only when nothing was snapshotted.
            if (candidates == null) return snapshots.Count == 0;

            int itemCount = 0;
            HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
            HashSet<int> cells = new HashSet<int>();
            foreach (ItemDrop.ItemData item in candidates)
            {
                if (item == null) continue;
                itemCount++;
                seen.Add(item);
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                if (x < 0 || y < 0 || x >= width || y >= height) return false;
                int cell = y * width + x;
                if (!cells.Add(cell)) return false;
            }
            if (itemCount != snapshots.Count) return false;

            foreach (ItemSnapshot snapshot in snapshots)
            {
                ItemDrop.ItemData item = snapshot.Item;
                if (item == null || !seen.Contains(item)) return false;
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
                if (!string.Equals(prefab, snapshot.PrefabName, StringComparison.Ordinal)) return false;
                if (item.m_stack != snapshot.Stack) return false;
                if (item.m_quality != snapshot.Quality) return false;
                if (Math.Abs(item.m_durability - snapshot.Durability) > 0.0001f) return false;
                if (item.m_variant != snapshot.Variant) return false;
                if (item.m_crafterID != snapshot.CrafterId) return false;
                if (!string.Equals(item.m_crafterName ?? string.Empty, snapshot.CrafterName, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Buckets stack counts into capacities: 0–10 becomes 10, 11–20 becomes 20, 21–40 becomes
        /// 40, 41–60 becomes 60, and 61–80 becomes 80. Above 80 it returns int.MaxValue, so
        /// Mathf.Max selects it and ApplySafeCapacity defers.
        /// </summary>
        private static int SmallestSupportedCapacityForStacks(int stacks)
        {
            if (stacks <= 10) return 10;
            if (stacks <= 20) return 20;
            if (stacks <= 40) return 40;
            if (stacks <= 60) return 60;
            if (stacks <= MaximumRecoveryCapacity) return MaximumRecoveryCapacity;
            return int.MaxValue;
        }

        /// <summary>
        /// Only missing components are fetched again. The inventory is replaced whenever the
        /// container returns a non-null one, but a null return keeps the previous reference.
        /// </summary>
        private void CacheReferences()
        {
            if (container == null) container = GetComponent<Container>();
            if (nview == null) nview = GetComponent<ZNetView>();
            if (container == null) return;
            Inventory currentInventory = container.GetInventory();
            if (currentInventory != null) inventory = currentInventory;
        }

        private void RefreshVisualFill()
        {
            // The storage component may be absent; it is passed to the visual as is.
            MeatRackStorage storage = GetComponent<MeatRackStorage>();
            MeatRackVisual visual = GetComponent<MeatRackVisual>();
            if (visual != null) visual.Refresh(storage);
        }

        /// <summary>
        /// Scans at the live dimensions. A positive count is stored and returned immediately, and
        /// zero dimensions make every item count as hidden.
        /// </summary>
        private int RefreshHiddenStackObservation()
        {
            int width = inventory != null ? ReadDimension(InventoryWidthField, inventory, container != null ? container.m_width : 0) : 0;
            int height = inventory != null ? ReadDimension(InventoryHeightField, inventory, container != null ? container.m_height : 0) : 0;
            int hidden = CountInaccessibleStacks(inventory, width, height);
            if (hidden > 0)
            {
                lastKnownInaccessibleStacks = hidden;
                return hidden;
            }

            // Do not erase a previous dangerous layout observation merely because
            // the rack is currently on an UI-safe grid. Only a live 1x1..8x10
            // occupied-cell scan can clear the warning and direct tooltip.
            if (width > 0 && width <= UiSafeMaximumWidth) lastKnownInaccessibleStacks = 0;
            // A clean scan on a grid wider than 8 columns, or with no inventory, still returns the
            // earlier count.
            return lastKnownInaccessibleStacks;
        }

        /// <summary>
        /// An item counts as hidden if it lies outside the live grid, sits at column 8 or beyond,
        /// or shares a cell with an earlier item. Example: on 10x10, an item at (9,0) is hidden,
        /// and a second item at (2,1) is hidden too.
        /// </summary>
        private static int CountInaccessibleStacks(Inventory target, int liveWidth, int liveHeight)
        {
            if (target == null) return 0;
            List<ItemDrop.ItemData> allItems = target.GetAllItems();
            if (allItems == null) return 0;
            int hidden = 0;
            HashSet<long> occupied = new HashSet<long>();
            foreach (ItemDrop.ItemData item in allItems)
            {
                if (item == null) continue;
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                bool outsideLiveGrid = x < 0 || y < 0 || x >= liveWidth || y >= liveHeight;
                bool outsideUiColumns = x >= UiSafeMaximumWidth;
                // Packs y into the high 32 bits and x into the low bits. Only in-grid items are
                // registered, so out-of-grid items never cause duplicates.
                bool duplicateFootprint = !outsideLiveGrid && !occupied.Add(((long)y << 32) | (uint)x);
                if (outsideLiveGrid || outsideUiColumns || duplicateFootprint) hidden++;
            }
            return hidden;
        }

        /// <summary>
        /// Unlike CountInaccessibleStacks, this does not detect shared cells. Its inaccessible
        /// count can therefore be lower than the one behind SafetyWarning.
        /// </summary>
        private static void GetOccupiedDiagnostics(Inventory target, int width, int height,
            out string bounds, out int outsideLiveGrid, out int inaccessibleUi)
        {
            outsideLiveGrid = 0;
            inaccessibleUi = 0;
            // Reports None for a missing inventory and Empty when there are no non-null items,
            // leaving both counters at zero.
            if (target == null) { bounds = "None"; return; }
            List<ItemDrop.ItemData> items = target.GetAllItems();
            if (items == null || items.Count == 0) { bounds = "Empty"; return; }

            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            int count = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null) continue;
                count++;
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
                bool outsideLive = x < 0 || y < 0 || x >= width || y >= height;
                if (outsideLive) outsideLiveGrid++;
                if (outsideLive || x >= UiSafeMaximumWidth) inaccessibleUi++;
            }
            bounds = count == 0 ? "Empty" : "x=" + minX + ".." + maxX + ", y=" + minY + ".." + maxY;
        }

        /// <summary>
        /// Returns -1 for a missing inventory so callers can tell "unknown" apart from "empty"; a
        /// null item list counts as 0.
        /// </summary>
        private static int CountStacks(Inventory target)
        {
            if (target == null) return -1;
            List<ItemDrop.ItemData> allItems = target.GetAllItems();
            if (allItems == null) return 0;
            int stacks = 0;
            foreach (ItemDrop.ItemData item in allItems) if (item != null) stacks++;
            return stacks;
        }

        /// <summary>
        /// Picks the first declared method named Changed whose parameters all have a default or are
        /// bool. Such a method can be invoked with filler values, and a parameterless overload
        /// qualifies.
        /// </summary>
        private static MethodInfo ResolveInventoryChangedMethod()
        {
            foreach (MethodInfo candidate in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (candidate == null || candidate.Name != "Changed") continue;
                ParameterInfo[] parameters = candidate.GetParameters();
                bool usable = true;
                foreach (ParameterInfo parameter in parameters)
                {
                    if (!parameter.HasDefaultValue && parameter.ParameterType != typeof(bool))
                    {
                        usable = false;
                        break;
                    }
                }
                if (usable) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the invocation completes without throwing. Failures are logged as
        /// warnings, and the caller handles the rollback.
        /// </summary>
        private static bool NotifyInventoryChanged(Inventory target)
        {
            if (target == null || InventoryChangedMethod == null) return false;
            try
            {
                ParameterInfo[] parameters = InventoryChangedMethod.GetParameters();
                object[] arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterInfo parameter = parameters[i];
                    // Each parameter gets its declared default, or false for a bool without one,
                    // matching what ResolveInventoryChangedMethod accepted.
                    arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue : false;
                }
                InventoryChangedMethod.Invoke(target, arguments);
                return true;
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning("Meat Rack inventory change notification failed: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the fallback when the field or target is missing, or when reading or casting
        /// throws.
        /// </summary>
        private static int ReadDimension(FieldInfo field, Inventory target, int fallback)
        {
            if (field == null || target == null) return fallback;
            try { return (int)field.GetValue(target); }
            catch { return fallback; }
        }

        /// <summary>
        /// Failures are logged rather than thrown, so callers that need certainty read the value
        /// back.
        /// </summary>
        private static void WriteDimension(FieldInfo field, Inventory target, int value)
        {
            if (field == null || target == null) return;
            try { field.SetValue(target, value); }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning("Meat Rack inventory dimension update failed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Installs the Harmony prefixes the rack relies on. ProtectionAvailable gates every resize in
    /// ApplySafeCapacity.
    /// </summary>
    internal static class MeatRackCapacityPatches
    {
        private static bool installed;

        /// <summary>
        /// True only after the Awake prefix and the Interact scan have both completed without
        /// throwing.
        /// </summary>
        internal static bool ProtectionAvailable { get; private set; }

        internal static bool Install(Harmony harmony)
        {
            // Later calls return the cached result, so a failed install is never retried.
            if (installed) return ProtectionAvailable;
            // A null Harmony instance returns before installed is set, so a later call with a real
            // instance can still install.
            if (harmony == null) return false;

            try
            {
                MethodInfo containerAwake = AccessTools.Method(typeof(Container), "Awake");
                MethodInfo prefix = AccessTools.Method(typeof(MeatRackCapacityPatches), "ContainerAwakePrefix");
                if (containerAwake == null || prefix == null)
                {
                    Jotunn.Logger.LogError("Meat Rack capacity safety could not resolve Container.Awake. Capacity changes will fail closed.");
                    installed = true;
                    ProtectionAvailable = false;
                    return false;
                }

                // The Awake prefix goes in first. If an Interact patch then throws, the catch
                // marks protection unavailable even though Awake is already patched.
                harmony.Patch(containerAwake, new HarmonyMethod(prefix));

                MethodInfo interactPrefix = AccessTools.Method(typeof(MeatRackCapacityPatches), "ContainerInteractPrefix");
                int interactPatches = 0;
                if (interactPrefix != null)
                {
                    // Every instance method named Interact, public or not, gets the same prefix.
                    // Finding none still counts as a successful install.
                    foreach (MethodInfo interact in typeof(Container).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (interact == null || interact.Name != "Interact") continue;
                        harmony.Patch(interact, new HarmonyMethod(interactPrefix));
                        interactPatches++;
                    }
                }

                installed = true;
                ProtectionAvailable = true;
                Jotunn.Logger.LogInfo("Meat Rack capacity safety installed. Container load envelope is 10x10; final player-facing grids are hard-capped at 8 columns. " + interactPatches + " Container.Interact overload(s) observed.");
                return true;
            }
            catch (Exception exception)
            {
                installed = true;
                ProtectionAvailable = false;
                Jotunn.Logger.LogError("Meat Rack capacity safety patch installation failed; capacity changes will fail closed: " + exception.Message);
            }
            return false;
        }

        private static void ContainerAwakePrefix(Container __instance)
        {
            // Runs before Awake on every container but acts only on objects carrying
            // MeatRackCapacity. Only the container fields change here; the rack adjusts the
            // inventory dimensions later.
            if (__instance == null || !__instance.GetComponent<MeatRackCapacity>()) return;
            // Load with the largest v1 envelope first, then reconcile to the user
            // setting on the next timer. This prevents Container.Awake() from
            // cutting a migrated 9x6 or 10x6 rack down to a stale 8x3 UI.
            __instance.m_width = MeatRackCapacity.MigrationEnvelopeWidth;
            __instance.m_height = MeatRackCapacity.MigrationEnvelopeHeight;
        }

        private static void ContainerInteractPrefix(Container __instance)
        {
            // Forwards any Interact overload to the rack. The void prefix always lets the original
            // Interact run.
            if (__instance == null) return;
            MeatRackCapacity rack = __instance.GetComponent<MeatRackCapacity>();
            if (rack != null) rack.NotifyContainerInteraction();
        }
    }
}
