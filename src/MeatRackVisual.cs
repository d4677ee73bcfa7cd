/*
 * Hangs up to five meat models under a rack's visual object and rebuilds them only when a text
 * signature of the wanted layout and tuning changes. Refresh turns storage contents, or an editor
 * preview, into hook slots. BuildSignature compares them with the last build. RebuildVisuals
 * measures the rack's mesh bounds, derives five hook anchors and assembles each meat from cloned
 * renderers inside a chain of pivot objects. Nothing is built until Start has run; earlier Refresh
 * calls only remember the storage. Debug helpers show one rack part at a time and put a glowing
 * orb on the selected hook, and a static field lets only one rack show that orb.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Reads MeatRackStorage and MeatRackAppearance from its own game object, and uses the plugin's
    /// Current configuration for capacity and for hook offsets when no appearance component exists.
    /// </summary>
    public sealed class MeatRackVisual : MonoBehaviour
    {
        /// <summary>
        /// Searched for anywhere under this object, inactive children included; the first match
        /// becomes the parent of every hanging visual and the space all bounds and anchors are
        /// measured in.
        /// </summary>
        internal const string RackVisualName = "DSMR_IronRackVisual";
        /// <summary>
        /// Child of the rack visual; an existing child with this name is reused rather than
        /// duplicated.
        /// </summary>
        private const string VisualRootName = "DSMR_HangingMeatVisuals";
        /// <summary>
        /// Number of hooks. Every per-hook array and loop is sized by it, and slot hook indices are
        /// clamped to 0..4.
        /// </summary>
        internal const int MaxVisibleMeat = 5;

        /// <summary>
        /// Anchor objects from the last rebuild; ClearVisuals destroys them before the next one.
        /// </summary>
        private readonly List<GameObject> visualInstances = new List<GameObject>();
        /// <summary>
        /// Filled once by CacheRackParts and sorted by RackVisualPart.Index; stays empty until
        /// parts can be found.
        /// </summary>
        private readonly List<RackVisualPart> rackParts = new List<RackVisualPart>();
        /// <summary>
        /// -1 shows every part's renderer; any other value shows only the part at that position in
        /// rackParts.
        /// </summary>
        private int rackPartDebugIndex = -1;
        private Transform rackVisual;
        private Transform visualRoot;
        /// <summary>
        /// Signature of the last rebuild; Refresh skips rebuilding while a new signature is
        /// ordinal-equal to it.
        /// </summary>
        private string builtSignature;
        /// <summary>
        /// A supported prefab name or null; while set, all five hooks show this prefab whatever the
        /// storage holds.
        /// </summary>
        private string editorPreviewPrefab;
        /// <summary>
        /// Last storage passed to Refresh, kept so Start and SetEditorPreview can redraw without
        /// the caller supplying it.
        /// </summary>
        private MeatRackStorage pendingStorage;
        /// <summary>
        /// Set by Start after the rack visual and root are resolved; Refresh returns early until
        /// then.
        /// </summary>
        private bool started;
        private GameObject hookDebugMarker;
        /// <summary>
        /// Five unadjusted hook positions derived from the first bounds BuildHookAnchors receives;
        /// calibration offsets are added on every call.
        /// </summary>
        private Vector3[] cachedEstimatedHookAnchors;
        /// <summary>
        /// Shared by all racks: the only instance whose hook orb may be visible.
        /// </summary>
        private static MeatRackVisual activeHookDebugVisual;
        private const string HookDebugMarkerName = "DSMR_HookAnchorDebugOrb";

        /// <summary>
        /// Order matters: started must be true before Refresh, otherwise Refresh would only store
        /// the storage and return. When no Refresh arrived before Start, this object's own
        /// MeatRackStorage is drawn.
        /// </summary>
        private void Start()
        {
            rackVisual = FindDescendant(transform, RackVisualName);
            CacheRackParts();
            EnsureVisualRoot();
            started = true;
            Refresh(pendingStorage != null ? pendingStorage : GetComponent<MeatRackStorage>());
            UpdateHookDebugMarker(true);
        }

        /// <summary>
        /// Steps the single-part view. From the "all" state, a non-negative direction selects the
        /// first part and a negative one the last. Otherwise it wraps, e.g. four parts, index 0,
        /// direction -1 gives (0 - 1 + 4) % 4 = 3. The short message is returned; the full
        /// diagnostic line goes to the log.
        /// </summary>
        internal string CycleRackPartDebug(int direction)
        {
            CacheRackParts();
            if (rackParts.Count == 0)
            {
                return "No reconstructed Iron Cooking Station rack parts were found.";
            }

            if (rackPartDebugIndex < 0)
            {
                rackPartDebugIndex = direction >= 0 ? 0 : rackParts.Count - 1;
            }
            else
            {
                rackPartDebugIndex = (rackPartDebugIndex + (direction >= 0 ? 1 : -1) + rackParts.Count) % rackParts.Count;
            }

            ApplyRackPartDebugVisibility();
            RackVisualPart part = rackParts[rackPartDebugIndex];
            string message = "Rack part " + (rackPartDebugIndex + 1) + "/" + rackParts.Count + ": " + part.MeshName;
            Jotunn.Logger.LogInfo(part.BuildDiagnosticLine("Selected rack part"));
            return message;
        }

        /// <summary>
        /// Sets the index back to -1 so every cached part renders again.
        /// </summary>
        internal string ResetRackPartDebug()
        {
            CacheRackParts();
            rackPartDebugIndex = -1;
            ApplyRackPartDebugVisibility();
            return "Rack part debug reset: showing all " + rackParts.Count + " intact visual part(s).";
        }

        /// <summary>
        /// Debug UI label: "All (n)" when no single part is selected or the stored index is out of
        /// range, otherwise the one-based position and mesh name.
        /// </summary>
        internal string RackPartDebugLabel
        {
            get
            {
                CacheRackParts();
                if (rackParts.Count == 0)
                {
                    return "No parts";
                }

                if (rackPartDebugIndex < 0 || rackPartDebugIndex >= rackParts.Count)
                {
                    return "All (" + rackParts.Count + ")";
                }

                return (rackPartDebugIndex + 1) + "/" + rackParts.Count + " " + rackParts[rackPartDebugIndex].MeshName;
            }
        }

        /// <summary>
        /// Collects parts only while the list is empty, so once filled it is never rescanned; if
        /// nothing is found, the next call tries again.
        /// </summary>
        private void CacheRackParts()
        {
            if (rackParts.Count > 0)
            {
                return;
            }

            if (!rackVisual)
            {
                rackVisual = FindDescendant(transform, RackVisualName);
            }

            if (!rackVisual)
            {
                return;
            }

            RackVisualPart[] found = rackVisual.GetComponentsInChildren<RackVisualPart>(true);
            // Sorting by Index makes the cycle order independent of hierarchy order.
            System.Array.Sort(found, (a, b) => a.Index.CompareTo(b.Index));
            rackParts.AddRange(found);
        }

        /// <summary>
        /// Only toggles Renderer.enabled, so game objects stay active; destroyed entries and parts
        /// without a renderer are skipped.
        /// </summary>
        private void ApplyRackPartDebugVisibility()
        {
            for (int i = 0; i < rackParts.Count; i++)
            {
                RackVisualPart part = rackParts[i];
                if (!part)
                {
                    continue;
                }

                Renderer renderer = part.GetComponent<Renderer>();
                if (renderer)
                {
                    renderer.enabled = rackPartDebugIndex < 0 || i == rackPartDebugIndex;
                }
            }
        }

        /// <summary>
        /// The storage is remembered even before Start, so Start can draw it later.
        /// </summary>
        internal void Refresh(MeatRackStorage storage)
        {
            pendingStorage = storage;
            if (!started)
            {
                return;
            }

            if (!rackVisual)
            {
                rackVisual = FindDescendant(transform, RackVisualName);
            }

            EnsureVisualRoot();
            // Without a root there is nothing to hang meat under, so any tracked instances are
            // destroyed instead.
            if (!visualRoot)
            {
                ClearVisuals();
                return;
            }

            // The signature covers slots, appearance settings, per-prefab tuning and hook offsets.
            // A change to any of them forces a rebuild, while repeated calls with the same state
            // only cost building the string.
            List<MeatDisplaySlot> desired = BuildDesiredSlots(storage);
            string signature = BuildSignature(desired);
            if (string.Equals(signature, builtSignature, System.StringComparison.Ordinal))
            {
                return;
            }

            builtSignature = signature;
            RebuildVisuals(desired);
        }

        /// <summary>
        /// Unsupported or null names become null, which ends the preview; storing the same value
        /// again returns without a refresh.
        /// </summary>
        internal void SetEditorPreview(string prefabName)
        {
            string supportedPrefab = MeatCatalog.IsSupported(prefabName) ? prefabName : null;
            if (string.Equals(editorPreviewPrefab, supportedPrefab, System.StringComparison.Ordinal))
            {
                return;
            }

            editorPreviewPrefab = supportedPrefab;
            Refresh(pendingStorage != null ? pendingStorage : GetComponent<MeatRackStorage>());
        }


        /// <summary>
        /// Priority: a valid editor preview, then an empty result for missing or empty storage,
        /// then the single-meat or mixed layout.
        /// </summary>
        private List<MeatDisplaySlot> BuildDesiredSlots(MeatRackStorage storage)
        {
            List<MeatDisplaySlot> slots = new List<MeatDisplaySlot>();
            // Drops a stored preview that MeatCatalog no longer reports as supported, so the
            // storage layout is used instead.
            if (!string.IsNullOrEmpty(editorPreviewPrefab) && !MeatCatalog.IsSupported(editorPreviewPrefab))
            {
                editorPreviewPrefab = null;
            }

            if (!string.IsNullOrEmpty(editorPreviewPrefab))
            {
                for (int i = 0; i < MaxVisibleMeat; i++)
                {
                    slots.Add(new MeatDisplaySlot(i, editorPreviewPrefab));
                }
                return slots;
            }

            // An empty list makes RebuildVisuals only clear existing meat.
            if (!storage || storage.MeatCounts == null || storage.MeatCounts.Count == 0)
            {
                return slots;
            }

            MeatRackBehaviour behaviour = storage.Behaviour;
            // Single layout is used for SingleMeat, or for Auto with at most one distinct meat:
            // one prefab fills hooks from 0 upward, as many as CalculateVisibleCount allows.
            if (behaviour == MeatRackBehaviour.SingleMeat || (behaviour == MeatRackBehaviour.Auto && storage.DistinctMeatCount <= 1))
            {
                // AssignedPrefabName wins; the first MeatCounts entry is the fallback.
                string prefab = storage.AssignedPrefabName;
                if (string.IsNullOrEmpty(prefab))
                {
                    prefab = storage.MeatCounts[0].PrefabName;
                }

                int visibleCount = CalculateVisibleCount(storage);
                for (int i = 0; i < visibleCount; i++)
                {
                    slots.Add(new MeatDisplaySlot(i, prefab));
                }
            }
            else
            {
                // Mixed layout: each hook shows its assigned prefab only while storage still holds
                // some of it. Hooks can stay empty and slot indices can have gaps, e.g. only hooks
                // 0, 2 and 4.
                for (int i = 0; i < MaxVisibleMeat; i++)
                {
                    string prefab = storage.GetMixedHookAssignment(i);
                    if (!string.IsNullOrEmpty(prefab) && storage.CountForPrefab(prefab) > 0)
                    {
                        slots.Add(new MeatDisplaySlot(i, prefab));
                    }
                }
            }

            return slots;
        }

        /// <summary>
        /// Maps fill level to 0..5 hooks. Default mode with a 5x4 container: capacity 20 and full =
        /// ceil(20 * 0.5) = 10. Three occupied slots give ceil(3 * 5 / 10) = ceil(1.5) = 2 hooks,
        /// and nine give ceil(4.5) = 5, clamped to 4. All five appear only once current reaches
        /// full.
        /// </summary>
        private int CalculateVisibleCount(MeatRackStorage storage)
        {
            if (!storage || storage.StoredCount <= 0)
            {
                return 0;
            }

            MeatRackAppearance appearance = GetComponent<MeatRackAppearance>();
            LooksFullAtMode mode = appearance ? appearance.CurrentLooksFullAt : LooksFullAtMode.Default;
            if (mode == LooksFullAtMode.AlwaysFull)
            {
                return MaxVisibleMeat;
            }

            int current;
            int full;
            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            Container container = storage.Container;
            // Capacity comes from the container grid (at least 1), else the config's
            // StorageCapacity, else 20; only the slot-percentage modes read it.
            int capacity = container ? Mathf.Max(1, container.m_width * container.m_height) :
                config != null ? config.StorageCapacity : 20;

            switch (mode)
            {
                // Slot modes count occupied slots against a share of capacity, rounded up and at
                // least 1; e.g. capacity 10 at 25% gives ceil(2.5) = 3.
                case LooksFullAtMode.OccupiedSlots25Percent:
                    current = storage.OccupiedSlotCount;
                    full = Mathf.Max(1, Mathf.CeilToInt(capacity * 0.25f));
                    break;
                case LooksFullAtMode.OccupiedSlots50Percent:
                    current = storage.OccupiedSlotCount;
                    full = Mathf.Max(1, Mathf.CeilToInt(capacity * 0.50f));
                    break;
                case LooksFullAtMode.OccupiedSlots75Percent:
                    current = storage.OccupiedSlotCount;
                    full = Mathf.Max(1, Mathf.CeilToInt(capacity * 0.75f));
                    break;
                case LooksFullAtMode.OccupiedSlots100Percent:
                    current = storage.OccupiedSlotCount;
                    full = Mathf.Max(1, capacity);
                    break;
                // Count modes compare the stored total with a fixed threshold; e.g. MeatCount20
                // with one piece gives ceil(5 / 20) = 1 hook.
                case LooksFullAtMode.MeatCount10:
                    current = storage.StoredCount;
                    full = 10;
                    break;
                case LooksFullAtMode.MeatCount20:
                    current = storage.StoredCount;
                    full = 20;
                    break;
                case LooksFullAtMode.MeatCount40:
                    current = storage.StoredCount;
                    full = 40;
                    break;
                case LooksFullAtMode.MeatCount60:
                    current = storage.StoredCount;
                    full = 60;
                    break;
                case LooksFullAtMode.MeatCount100:
                    current = storage.StoredCount;
                    full = 100;
                    break;
                // Any other mode value is treated like the 50% occupied-slot mode.
                default:
                    current = storage.OccupiedSlotCount;
                    full = Mathf.Max(1, Mathf.CeilToInt(capacity * 0.50f));
                    break;
            }

            // Slot modes read OccupiedSlotCount, which is separate from the StoredCount check at
            // the top, so this can still return 0.
            if (current <= 0)
            {
                return 0;
            }

            if (current >= full)
            {
                return MaxVisibleMeat;
            }

            // The clamp to 1..4 makes any nonzero fill show at least one hook and keeps partial
            // fill from showing all five.
            return Mathf.Clamp(Mathf.CeilToInt((current * MaxVisibleMeat) / (float)full), 1, MaxVisibleMeat - 1);
        }

        /// <summary>
        /// Concatenates every input that shapes the built visuals. "R" formatting round-trips
        /// floats, so even a tiny tuning change alters the string and triggers a rebuild.
        /// </summary>
        private string BuildSignature(IList<MeatDisplaySlot> desired)
        {
            MeatRackAppearance appearance = GetComponent<MeatRackAppearance>();
            // "none" stands for a rack without an appearance component.
            string signature = appearance != null
                ? appearance.CurrentBehaviour + "|" + appearance.CurrentLooksFullAt + "|" + appearance.CurrentHeightOffset.ToString("R") + "|" + appearance.CurrentScaleMultiplier.ToString("R") + "|" + appearance.CurrentScaleMeatWithRack
                : "none";

            for (int i = 0; i < desired.Count; i++)
            {
                MeatDisplaySlot slot = desired[i];
                string prefabName = slot.PrefabName;
                // Uses the same literal default tuning as BuildMeatVisual, so the signature
                // describes what actually gets built.
                MeatVisualTuning tuning = appearance != null
                    ? appearance.GetMeatVisualTuning(prefabName)
                    : new MeatVisualTuning(1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
                signature += "|S" + slot.HookIndex + "=" + prefabName +
                    ":" + tuning.Scale.ToString("R") +
                    ":" + tuning.LengthScale.ToString("R") +
                    ":" + tuning.WidthScale.ToString("R") +
                    ":" + tuning.ThicknessScale.ToString("R") +
                    ":" + tuning.RotationX.ToString("R") +
                    ":" + tuning.RotationY.ToString("R") +
                    ":" + tuning.RotationZ.ToString("R") +
                    ":" + tuning.HeightOffset.ToString("R") +
                    ":" + tuning.AnchorOffsetX.ToString("R") +
                    ":" + tuning.AnchorOffsetY.ToString("R") +
                    ":" + tuning.AnchorOffsetZ.ToString("R") +
                    ":" + tuning.RotationVarianceY.ToString("R") +
                    ":" + tuning.HeightAnchorVariance.ToString("R") +
                    ":" + tuning.ScaleVariance.ToString("R");
            }

            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            if (appearance != null || config != null)
            {
                // Hook offsets are appended even when there are no slots, so calibration edits
                // also rebuild. Without both appearance and config there are no H entries, and
                // BuildHookAnchors then adds zero offsets.
                for (int i = 0; i < MaxVisibleMeat; i++)
                {
                    // The same offsets BuildHookAnchors hangs the meat at.
                    Vector3 offset = appearance != null ? appearance.GetHookAnchorOffset(i) : config.GetHookAnchorOffset(i);
                    signature += "|H" + i + ":" + offset.x.ToString("R") + ":" + offset.y.ToString("R") + ":" + offset.z.ToString("R");
                }
            }

            return signature;
        }

        /// <summary>
        /// Finds or creates the root. Lookup by name means an already existing child is adopted
        /// rather than duplicated.
        /// </summary>
        private void EnsureVisualRoot()
        {
            if (visualRoot)
            {
                return;
            }

            if (!rackVisual)
            {
                rackVisual = FindDescendant(transform, RackVisualName);
            }

            if (!rackVisual)
            {
                return;
            }

            Transform existing = rackVisual.Find(VisualRootName);
            if (existing)
            {
                visualRoot = existing;
                return;
            }

            // The identity local transform makes positions in rack-visual space, such as bounds
            // and hook anchors, usable directly as local positions under the root. The rack's
            // layer is copied.
            GameObject rootObject = new GameObject(VisualRootName);
            rootObject.transform.SetParent(rackVisual, false);
            rootObject.transform.localPosition = Vector3.zero;
            rootObject.transform.localRotation = Quaternion.identity;
            rootObject.transform.localScale = Vector3.one;
            rootObject.layer = rackVisual.gameObject.layer;
            visualRoot = rootObject.transform;
        }

        private void RebuildVisuals(IList<MeatDisplaySlot> desired)
        {
            // Clearing first means an empty layout removes all hanging meat.
            ClearVisuals();
            if (desired == null || desired.Count == 0)
            {
                return;
            }

            if (!rackVisual)
            {
                rackVisual = FindDescendant(transform, RackVisualName);
            }

            EnsureVisualRoot();
            if (!rackVisual || !visualRoot)
            {
                Jotunn.Logger.LogWarning(gameObject.name + ": Iron Cooking Station visual anchor was not available for hanging meat rendering.");
                return;
            }

            // Bounds are measured in the rack visual's local space. The root subtree is excluded,
            // so meat and the orb never widen the rack. The fallback box, centred at (0, 1, 0)
            // with size (3, 2, 1), spans y 0..2.
            Bounds rackBounds;
            if (!TryCalculateCombinedBounds(rackVisual, visualRoot, out rackBounds))
            {
                rackBounds = new Bounds(new Vector3(0f, 1.0f, 0f), new Vector3(3.0f, 2.0f, 1.0f));
                Jotunn.Logger.LogWarning(gameObject.name + ": rack visual bounds could not be measured; using fallback hanging layout.");
            }

            Vector3[] hookAnchors = BuildHookAnchors(rackBounds);

            for (int visibleIndex = 0; visibleIndex < desired.Count; visibleIndex++)
            {
                MeatDisplaySlot slot = desired[visibleIndex];
                // The clamp keeps the anchor index valid; visibleIndex is used only to name the
                // object.
                int hookIndex = Mathf.Clamp(slot.HookIndex, 0, MaxVisibleMeat - 1);
                GameObject instance = BuildMeatVisual(slot.PrefabName, visibleIndex, hookIndex, hookAnchors[hookIndex]);
                if (instance)
                {
                    visualInstances.Add(instance);
                }
            }
            // The orb is repositioned after every rebuild.
            UpdateHookDebugMarker(true);
        }

        /// <summary>
        /// Builds the chain Anchor -&gt; VariationPivot -&gt; CalibratedBasePose -&gt; ShapeScale
        /// -&gt; Geometry. Anchor sits at the hook. VariationPivot adds seeded yaw, scale and lift.
        /// The pose rotates, scales uniformly and shifts so the model's top hangs at the hook.
        /// ShapeScale stretches per axis, and Geometry centres the cloned meshes. Returns null and
        /// destroys everything when nothing renderable or measurable results.
        /// </summary>
        private GameObject BuildMeatVisual(string prefabName, int index, int hookIndex, Vector3 hookAnchor)
        {
            GameObject prefab = MeatCatalog.GetPrefab(prefabName);
            if (!prefab)
            {
                Jotunn.Logger.LogWarning("Could not build Meat Rack visual because meat prefab was not found: " + prefabName);
                return null;
            }

            MeatRackAppearance appearance = GetComponent<MeatRackAppearance>();
            MeatVisualTuning tuning = appearance != null
                ? appearance.GetMeatVisualTuning(prefabName)
                : new MeatVisualTuning(1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);

            // Two-digit visible index, e.g. index 3 gives "HangingMeat_03_" followed by the prefab
            // name.
            GameObject anchorObject = new GameObject("HangingMeat_" + index.ToString("00") + "_" + prefabName);
            anchorObject.transform.SetParent(visualRoot, false);
            anchorObject.layer = rackVisual.gameObject.layer;

            GameObject variationPivot = new GameObject("VariationPivot");
            variationPivot.transform.SetParent(anchorObject.transform, false);
            variationPivot.layer = anchorObject.layer;

            GameObject poseObject = new GameObject("CalibratedBasePose");
            poseObject.transform.SetParent(variationPivot.transform, false);
            poseObject.layer = anchorObject.layer;

            GameObject shapeObject = new GameObject("ShapeScale");
            shapeObject.transform.SetParent(poseObject.transform, false);
            shapeObject.layer = anchorObject.layer;

            GameObject geometry = new GameObject("Geometry");
            geometry.transform.SetParent(shapeObject.transform, false);
            geometry.layer = anchorObject.layer;
            int meshCount = 0;
            int rigCount = 0;
            // Only renderers are cloned. The prefab root is reset to identity, so the prefab's own
            // placement does not affect the pose.
            CloneVisualHierarchy(prefab.transform, geometry.transform, anchorObject.layer, true, ref meshCount, ref rigCount);
            // With no renderer copied, the whole chain is destroyed and null returned;
            // RebuildVisuals then skips the hook.
            if (meshCount + rigCount <= 0)
            {
                Object.Destroy(anchorObject);
                Jotunn.Logger.LogWarning("Could not find a renderable meat hierarchy for: " + prefabName);
                return null;
            }

            Bounds modelBounds;
            // Bounds are taken in Geometry's own space, so they do not depend on the pivots above
            // it.
            if (!TryCalculateCombinedBounds(geometry.transform, null, out modelBounds))
            {
                Object.Destroy(anchorObject);
                Jotunn.Logger.LogWarning("Could not calculate complete meat visual bounds for: " + prefabName);
                return null;
            }

            int lengthAxis;
            int widthAxis;
            int thicknessAxis;
            // Length is the longest bounds axis, width the middle and thickness the shortest. With
            // size (0.2, 0.6, 0.3), LengthScale goes on y, WidthScale on z and ThicknessScale on
            // x.
            GetShapeAxes(modelBounds.size, out lengthAxis, out widthAxis, out thicknessAxis);
            Vector3 lengthAxisVector = AxisVector(lengthAxis);
            Vector3 shapeScale = Vector3.one;
            SetAxisValue(ref shapeScale, lengthAxis, tuning.LengthScale);
            SetAxisValue(ref shapeScale, widthAxis, tuning.WidthScale);
            SetAxisValue(ref shapeScale, thicknessAxis, tuning.ThicknessScale);
            shapeObject.transform.localScale = shapeScale;

            // The 0.01 floor keeps the scale positive. When meat should not follow the rack, the
            // multiplier is divided out, e.g. Scale 1 with multiplier 2 gives 0.5.
            float uniformScale = Mathf.Max(0.01f, tuning.Scale);
            if (appearance != null && !appearance.CurrentScaleMeatWithRack)
            {
                uniformScale /= Mathf.Max(0.01f, appearance.CurrentScaleMultiplier);
            }
            // First turns the longest axis to point up, then applies the tuning Euler angles on
            // top of that.
            Quaternion shapeRotation = Quaternion.FromToRotation(lengthAxisVector, Vector3.up);
            Quaternion rotation = Quaternion.Euler(tuning.RotationX, tuning.RotationY, tuning.RotationZ) * shapeRotation;
            // Puts the model's centre at the ShapeScale origin, which
            // CalculateTransformedTopAnchor relies on when it uses plus and minus extents.
            geometry.transform.localPosition = -modelBounds.center;

            Vector3 authoritativeAnchorOffset = new Vector3(tuning.AnchorOffsetX, tuning.AnchorOffsetY, tuning.AnchorOffsetZ);
            // Hook anchor plus the tuning's anchor offset plus its vertical height offset, all in
            // root space.
            Vector3 effectiveHookAnchor = hookAnchor + authoritativeAnchorOffset + Vector3.up * tuning.HeightOffset;
            anchorObject.transform.localPosition = effectiveHookAnchor;
            anchorObject.transform.localRotation = Quaternion.identity;
            anchorObject.transform.localScale = Vector3.one;

            // Moving the pose by minus the top-centre of the scaled, rotated box places that point
            // at the pivot origin, so the piece hangs below its hook.
            Vector3 transformedTopAnchorOffset = CalculateTransformedTopAnchor(modelBounds, shapeScale, uniformScale, rotation);
            poseObject.transform.localPosition = -transformedTopAnchorOffset;
            poseObject.transform.localRotation = rotation;
            poseObject.transform.localScale = Vector3.one * uniformScale;

            // Separate salts (11, 17, 23) make scale, yaw and height vary independently, yet they
            // repeat for the same prefab, hook and rack position. Example: ScaleVariance 0.1 and a
            // signed value of -0.5 give scale 0.95.
            float randomScale = Mathf.Max(0.01f, 1f + DeterministicSigned(prefabName, hookIndex, 11) * tuning.ScaleVariance);
            float randomYaw = DeterministicSigned(prefabName, hookIndex, 17) * tuning.RotationVarianceY;
            variationPivot.transform.localRotation = Quaternion.Euler(0f, randomYaw, 0f);
            variationPivot.transform.localScale = Vector3.one * randomScale;

            // Abs keeps height variation upward only, between 0 and HeightAnchorVariance.
            float randomHeight = Mathf.Abs(DeterministicSigned(prefabName, hookIndex, 23)) * tuning.HeightAnchorVariance;
            variationPivot.transform.localPosition = Vector3.up * randomHeight;
            return anchorObject;
        }

        /// <summary>
        /// Scales and rotates the eight corners of a box centred on the origin, then returns the
        /// x/z centre and top y of the resulting axis-aligned box. Extents (0.1, 0.3, 0.05) with
        /// unit scales and identity rotation give (0, 0.3, 0).
        /// </summary>
        private static Vector3 CalculateTransformedTopAnchor(Bounds modelBounds, Vector3 shapeScale, float uniformScale, Quaternion rotation)
        {
            Vector3 extents = modelBounds.extents;
            Vector3 min = -extents;
            Vector3 max = extents;
            Vector3 transformedMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 transformedMax = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

            for (int x = 0; x < 2; x++)
            {
                for (int y = 0; y < 2; y++)
                {
                    for (int z = 0; z < 2; z++)
                    {
                        Vector3 local = new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
                        Vector3 scaled = Vector3.Scale(local, shapeScale) * uniformScale;
                        Vector3 rotated = rotation * scaled;
                        transformedMin = Vector3.Min(transformedMin, rotated);
                        transformedMax = Vector3.Max(transformedMax, rotated);
                    }
                }
            }

            return new Vector3((transformedMin.x + transformedMax.x) * 0.5f, transformedMax.y, (transformedMin.z + transformedMax.z) * 0.5f);
        }

        /// <summary>
        /// Sorts axis indices by size, largest first, with ties going to the lower index. Size
        /// (0.5, 0.5, 0.1) gives length x, width y and thickness z.
        /// </summary>
        private static void GetShapeAxes(Vector3 value, out int lengthAxis, out int widthAxis, out int thicknessAxis)
        {
            int[] axes = new int[] { 0, 1, 2 };
            System.Array.Sort(axes, (a, b) =>
            {
                float av = AxisValue(value, a);
                float bv = AxisValue(value, b);
                int compare = bv.CompareTo(av);
                return compare == 0 ? a.CompareTo(b) : compare;
            });
            lengthAxis = axes[0];
            widthAxis = axes[1];
            thicknessAxis = axes[2];
        }

        /// <summary>
        /// Maps 1 to up, 0 to right and anything else to forward, matching AxisValue and
        /// SetAxisValue.
        /// </summary>
        private static Vector3 AxisVector(int axis)
        {
            if (axis == 1)
            {
                return Vector3.up;
            }
            if (axis == 0)
            {
                return Vector3.right;
            }
            return Vector3.forward;
        }

        private static float AxisValue(Vector3 value, int axis)
        {
            if (axis == 1)
            {
                return value.y;
            }
            if (axis == 0)
            {
                return value.x;
            }
            return value.z;
        }

        private static void SetAxisValue(ref Vector3 value, int axis, float axisValue)
        {
            if (axis == 0)
            {
                value.x = axisValue;
            }
            else if (axis == 1)
            {
                value.y = axisValue;
            }
            else
            {
                value.z = axisValue;
            }
        }

        /// <summary>
        /// Spreads five hooks evenly over the middle 74% of the rack width, 16% of the height below
        /// the top. With the fallback bounds: width 3, so the edges are -1.11 and 1.11; yHook = 2 -
        /// 0.32 = 1.68; z = 0.
        /// </summary>
        private Vector3[] BuildHookAnchors(Bounds rackBounds)
        {
            // Estimates are computed only when the cache is empty, so later bounds passed in do
            // not move them; per-hook offsets are re-read on every call.
            if (cachedEstimatedHookAnchors == null || cachedEstimatedHookAnchors.Length != MaxVisibleMeat)
            {
                float estimatedWidth = Mathf.Max(0.5f, rackBounds.size.x);
                float estimatedHeight = Mathf.Max(0.5f, rackBounds.size.y);
                float leftEdge = rackBounds.center.x - estimatedWidth * 0.37f;
                float rightEdge = rackBounds.center.x + estimatedWidth * 0.37f;
                float yHook = rackBounds.max.y - estimatedHeight * 0.16f;
                float zHook = rackBounds.center.z;
                cachedEstimatedHookAnchors = new Vector3[MaxVisibleMeat];
                for (int i = 0; i < MaxVisibleMeat; i++)
                {
                    // t runs 0, 0.25, 0.5, 0.75, 1, which with the fallback bounds gives x =
                    // -1.11, -0.555, 0, 0.555, 1.11.
                    float t = MaxVisibleMeat <= 1 ? 0.5f : i / (float)(MaxVisibleMeat - 1);
                    cachedEstimatedHookAnchors[i] = new Vector3(Mathf.Lerp(leftEdge, rightEdge, t), yHook, zHook);
                }
            }

            MeatRackAppearance appearance = GetComponent<MeatRackAppearance>();
            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            Vector3[] anchors = new Vector3[MaxVisibleMeat];
            for (int i = 0; i < MaxVisibleMeat; i++)
            {
                Vector3 offset = appearance != null
                    ? appearance.GetHookAnchorOffset(i)
                    : config != null
                        ? config.GetHookAnchorOffset(i)
                        : Vector3.zero;
                anchors[i] = cachedEstimatedHookAnchors[i] + offset;
            }
            return anchors;
        }


        /// <summary>
        /// Static entry point that refreshes only the rack holding orb focus.
        /// </summary>
        internal static void RefreshAllDebugMarkers()
        {
            if (activeHookDebugVisual)
            {
                activeHookDebugVisual.UpdateHookDebugMarker(true);
            }
        }

        /// <summary>
        /// Moves orb focus to this rack and hides the previous rack's orb, so at most one orb
        /// shows.
        /// </summary>
        internal void SetHookDebugFocus()
        {
            if (activeHookDebugVisual == this)
            {
                UpdateHookDebugMarker(true);
                return;
            }

            if (activeHookDebugVisual)
            {
                activeHookDebugVisual.HideHookDebugMarker();
            }

            activeHookDebugVisual = this;
            UpdateHookDebugMarker(true);
        }

        private void HideHookDebugMarker()
        {
            if (hookDebugMarker)
            {
                hookDebugMarker.SetActive(false);
            }
        }

        /// <summary>
        /// The selected hook index is stored in the config and shared by all racks. The rack's orb
        /// is updated before the anchor lookup, so it follows the new selection even when no anchor
        /// can be reported.
        /// </summary>
        internal string CycleHookAnchorDebug(int direction)
        {
            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            if (config == null)
            {
                return "Meat Rack hook calibration is unavailable.";
            }

            if (!config.AdvancedHookDebugEnabled)
            {
                return "Enable Advanced Debug -> Hook Anchor Calibration Tools first.";
            }

            int selected = config.CycleSelectedHookAnchor(direction);
            UpdateHookDebugMarker(true);

            Vector3 anchor;
            if (!TryGetHookAnchor(selected, out anchor))
            {
                return "Hook " + (selected + 1) + " selected; anchor position is not available yet.";
            }

            string message = BuildHookAnchorMessage(selected, anchor);
            Jotunn.Logger.LogInfo(message);
            return message;
        }

        /// <summary>
        /// The orb's on/off state lives in the config; only this rack's marker is refreshed here.
        /// </summary>
        internal string ToggleHookAnchorDebug()
        {
            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            if (config == null)
            {
                return "Meat Rack hook calibration is unavailable.";
            }

            if (!config.AdvancedHookDebugEnabled)
            {
                return "Enable Advanced Debug -> Hook Anchor Calibration Tools first.";
            }

            bool enabled = config.ToggleHookAnchorDebugOrb();
            UpdateHookDebugMarker(true);

            if (!enabled)
            {
                return "Hook anchor orb: OFF";
            }

            Vector3 anchor;
            int selected = config.SelectedHookAnchorIndex;
            if (!TryGetHookAnchor(selected, out anchor))
            {
                return "Hook anchor orb: ON";
            }

            string message = "Hook anchor orb: ON. " + BuildHookAnchorMessage(selected, anchor);
            Jotunn.Logger.LogInfo(message);
            return message;
        }

        /// <summary>
        /// Shows the orb state and the one-based hook, plus its local position when one can be
        /// computed.
        /// </summary>
        internal string HookAnchorDebugLabel
        {
            get
            {
                DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
                if (config == null)
                {
                    return "Unavailable";
                }

                int selected = config.SelectedHookAnchorIndex;
                Vector3 anchor;
                string orbState = config.HookAnchorDebugOrbEnabled ? "ON" : "OFF";
                if (!TryGetHookAnchor(selected, out anchor))
                {
                    return "Orb " + orbState + ", Hook " + (selected + 1);
                }

                return "Orb " + orbState + ", Hook " + (selected + 1) + " @ " + FormatVector(anchor);
            }
        }

        /// <summary>
        /// Recomputes the bounds and anchors on each call, falling back to the default box without
        /// logging. It returns false only when the rack visual or root is missing. The index is
        /// clamped, e.g. 7 becomes 4 and -1 becomes 0.
        /// </summary>
        private bool TryGetHookAnchor(int hookIndex, out Vector3 anchor)
        {
            anchor = Vector3.zero;
            if (!rackVisual)
            {
                rackVisual = FindDescendant(transform, RackVisualName);
            }

            EnsureVisualRoot();
            if (!rackVisual || !visualRoot)
            {
                return false;
            }

            Bounds rackBounds;
            if (!TryCalculateCombinedBounds(rackVisual, visualRoot, out rackBounds))
            {
                rackBounds = new Bounds(new Vector3(0f, 1.0f, 0f), new Vector3(3.0f, 2.0f, 1.0f));
            }

            Vector3[] anchors = BuildHookAnchors(rackBounds);
            hookIndex = Mathf.Clamp(hookIndex, 0, anchors.Length - 1);
            anchor = anchors[hookIndex];
            return true;
        }

        /// <summary>
        /// The orb shows only when the config exists, the orb is enabled and this rack holds focus;
        /// otherwise an existing orb is deactivated, not destroyed.
        /// </summary>
        private void UpdateHookDebugMarker(bool force)
        {
            if (!started && !force)
            {
                return;
            }

            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            bool shouldShow = config != null && config.HookAnchorDebugOrbEnabled && activeHookDebugVisual == this;
            if (!shouldShow)
            {
                if (hookDebugMarker)
                {
                    hookDebugMarker.SetActive(false);
                }
                return;
            }

            EnsureVisualRoot();
            if (!visualRoot)
            {
                return;
            }

            // Created once and kept under the root, which is why ClearVisuals spares it by name.
            if (!hookDebugMarker)
            {
                hookDebugMarker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                hookDebugMarker.name = HookDebugMarkerName;
                hookDebugMarker.transform.SetParent(visualRoot, false);
                hookDebugMarker.transform.localScale = Vector3.one * 0.09f;
                hookDebugMarker.layer = rackVisual ? rackVisual.gameObject.layer : gameObject.layer;

                // The primitive's collider is removed, so the orb takes no part in physics.
                Collider collider = hookDebugMarker.GetComponent<Collider>();
                if (collider)
                {
                    Object.Destroy(collider);
                }

                Renderer renderer = hookDebugMarker.GetComponent<Renderer>();
                if (renderer)
                {
                    // If the Standard shader is not found, the sphere keeps its default material.
                    Shader standard = Shader.Find("Standard");
                    if (standard)
                    {
                        Material material = new Material(standard);
                        Color orange = new Color(1.0f, 0.55f, 0.05f, 1.0f);
                        material.color = orange;
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", orange * 3f);
                        renderer.sharedMaterial = material;
                    }
                }

                Light light = hookDebugMarker.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1.0f, 0.60f, 0.12f, 1.0f);
                light.range = 2.5f;
                light.intensity = 3.0f;
                light.shadows = LightShadows.None;
            }

            // Repositioned on every call; hidden when the anchor cannot be computed.
            int selected = config.SelectedHookAnchorIndex;
            Vector3 anchor;
            if (!TryGetHookAnchor(selected, out anchor))
            {
                hookDebugMarker.SetActive(false);
                return;
            }

            hookDebugMarker.transform.localPosition = anchor;
            hookDebugMarker.transform.localRotation = Quaternion.identity;
            hookDebugMarker.SetActive(true);
        }

        /// <summary>
        /// The anchor already includes the calibration offset; the offset is listed separately.
        /// </summary>
        private string BuildHookAnchorMessage(int hookIndex, Vector3 anchor)
        {
            MeatRackAppearance appearance = GetComponent<MeatRackAppearance>();
            DynamicStorageMeatRackPlugin config = DynamicStorageMeatRackPlugin.Current;
            Vector3 offset = appearance != null
                ? appearance.GetHookAnchorOffset(hookIndex)
                : config != null
                    ? config.GetHookAnchorOffset(hookIndex)
                    : Vector3.zero;

            return "Meat Rack Hook " + (hookIndex + 1) +
                " anchor local=" + FormatVector(anchor) +
                " calibrationOffset=" + FormatVector(offset);
        }

        /// <summary>
        /// Three decimals per component, e.g. (-1.110, 1.680, 0.000).
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return "(" + value.x.ToString("0.000") + ", " + value.y.ToString("0.000") + ", " + value.z.ToString("0.000") + ")";
        }

        /// <summary>
        /// Turns the seed into a value of about -1..1. The masked 24 bits run from 0 to 0xFFFFFF: 0
        /// maps to -1, 0x7FFFFF to 0 and 0xFFFFFF to about 1.0000001.
        /// </summary>
        private float DeterministicSigned(string prefabName, int hookIndex, int salt)
        {
            uint seed = StableSeed(prefabName, hookIndex, salt);
            uint mixed = unchecked(seed * 1664525u + 1013904223u);
            return ((mixed & 0x00FFFFFF) / (float)0x007FFFFF) - 1f;
        }

        /// <summary>
        /// Mixes the prefab name's characters, the hook index, the salt and the rack's world
        /// position rounded to hundredths (x 12.34 contributes 1234). Moving the rack changes the
        /// variation; rebuilding in place repeats it. A null name hashes like an empty one.
        /// </summary>
        private uint StableSeed(string prefabName, int hookIndex, int salt)
        {
            unchecked
            {
                uint hash = 2166136261u;
                string value = prefabName ?? string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }
                hash ^= (uint)((hookIndex + 1) * 0x9E3779B1);
                hash ^= (uint)(salt * 0x85EBCA77);
                hash ^= (uint)Mathf.RoundToInt(transform.position.x * 100f);
                hash = (hash * 16777619u) ^ (uint)Mathf.RoundToInt(transform.position.y * 100f);
                hash = (hash * 16777619u) ^ (uint)Mathf.RoundToInt(transform.position.z * 100f);
                return hash;
            }
        }

        /// <summary>
        /// Releases orb focus, so the static field does not keep pointing at this component.
        /// </summary>
        private void OnDestroy()
        {
            if (activeHookDebugVisual == this)
            {
                activeHookDebugVisual = null;
            }
        }

        /// <summary>
        /// Recursively recreates the transform tree and adds only mesh and skinned mesh renderers.
        /// The prefab root is reset to identity and forced active; children copy their local
        /// transform and activeSelf. The counters tell the caller whether anything renderable was
        /// made.
        /// </summary>
        internal static void CloneVisualHierarchy(Transform source, Transform destinationParent, int layer, bool isPrefabRoot, ref int meshRendererCount, ref int skinnedRendererCount)
        {
            if (!source || !destinationParent)
            {
                return;
            }

            GameObject copy = new GameObject(source.name);
            Transform copyTransform = copy.transform;
            copyTransform.SetParent(destinationParent, false);
            if (isPrefabRoot)
            {
                copyTransform.localPosition = Vector3.zero;
                copyTransform.localRotation = Quaternion.identity;
                copyTransform.localScale = Vector3.one;
            }
            else
            {
                copyTransform.localPosition = source.localPosition;
                copyTransform.localRotation = source.localRotation;
                copyTransform.localScale = source.localScale;
            }
            copy.layer = layer;
            copy.SetActive(isPrefabRoot || source.gameObject.activeSelf);

            MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
            MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
            // A mesh renderer is recreated only when the source has both a filter with a mesh and
            // a MeshRenderer.
            if (sourceFilter && sourceFilter.sharedMesh && sourceRenderer)
            {
                MeshFilter copiedFilter = copy.AddComponent<MeshFilter>();
                copiedFilter.sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer copiedRenderer = copy.AddComponent<MeshRenderer>();
                CopyRendererSettings(sourceRenderer, copiedRenderer);
                meshRendererCount++;
            }

            SkinnedMeshRenderer sourceSkinned = source.GetComponent<SkinnedMeshRenderer>();
            // Copies the skinned mesh's mesh, local bounds, materials and render settings;
            // TryCalculateCombinedBounds later reads localBounds for these.
            if (sourceSkinned && sourceSkinned.sharedMesh)
            {
                SkinnedMeshRenderer copiedSkinned = copy.AddComponent<SkinnedMeshRenderer>();
                copiedSkinned.sharedMesh = sourceSkinned.sharedMesh;
                copiedSkinned.localBounds = sourceSkinned.localBounds;
                copiedSkinned.sharedMaterials = sourceSkinned.sharedMaterials;
                copiedSkinned.enabled = sourceSkinned.enabled;
                copiedSkinned.shadowCastingMode = sourceSkinned.shadowCastingMode;
                copiedSkinned.receiveShadows = sourceSkinned.receiveShadows;
                copiedSkinned.lightProbeUsage = sourceSkinned.lightProbeUsage;
                copiedSkinned.reflectionProbeUsage = sourceSkinned.reflectionProbeUsage;
                copiedSkinned.renderingLayerMask = sourceSkinned.renderingLayerMask;
                skinnedRendererCount++;
            }

            for (int i = 0; i < source.childCount; i++)
            {
                CloneVisualHierarchy(source.GetChild(i), copyTransform, layer, false, ref meshRendererCount, ref skinnedRendererCount);
            }
        }

        /// <summary>
        /// Carries over materials, the enabled state and the shadow, probe and rendering-layer
        /// settings.
        /// </summary>
        private static void CopyRendererSettings(MeshRenderer source, MeshRenderer destination)
        {
            destination.sharedMaterials = source.sharedMaterials;
            destination.enabled = source.enabled;
            destination.shadowCastingMode = source.shadowCastingMode;
            destination.receiveShadows = source.receiveShadows;
            destination.lightProbeUsage = source.lightProbeUsage;
            destination.reflectionProbeUsage = source.reflectionProbeUsage;
            destination.renderingLayerMask = source.renderingLayerMask;
        }

        /// <summary>
        /// Merges the bounds of every enabled renderer with a mesh whose activeSelf chain up to
        /// root holds. The excluded subtree is skipped. The result is in root's local space.
        /// Returns false, with zero bounds, when nothing qualifies.
        /// </summary>
        private static bool TryCalculateCombinedBounds(Transform root, Transform excludedSubtree, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (!root)
            {
                return false;
            }

            bool initialized = false;
            Matrix4x4 worldToRoot = root.worldToLocalMatrix;

            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (!filter || !filter.sharedMesh)
                {
                    continue;
                }
                if (excludedSubtree && (filter.transform == excludedSubtree || filter.transform.IsChildOf(excludedSubtree)))
                {
                    continue;
                }

                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!renderer || !renderer.enabled || !IsActiveSelfChain(filter.transform, root))
                {
                    continue;
                }

                // The matrix takes mesh-local corners through world space into root space.
                EncapsulateTransformedBounds(filter.sharedMesh.bounds, worldToRoot * filter.transform.localToWorldMatrix, ref bounds, ref initialized);
            }

            SkinnedMeshRenderer[] skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                SkinnedMeshRenderer renderer = skinned[i];
                if (!renderer || !renderer.sharedMesh || !renderer.enabled)
                {
                    continue;
                }
                if (excludedSubtree && (renderer.transform == excludedSubtree || renderer.transform.IsChildOf(excludedSubtree)))
                {
                    continue;
                }
                if (!IsActiveSelfChain(renderer.transform, root))
                {
                    continue;
                }
                EncapsulateTransformedBounds(renderer.localBounds, worldToRoot * renderer.transform.localToWorldMatrix, ref bounds, ref initialized);
            }

            return initialized;
        }

        /// <summary>
        /// Checks only activeSelf from the transform up to root, so ancestors above root do not
        /// matter. Returns false if root is not an ancestor.
        /// </summary>
        private static bool IsActiveSelfChain(Transform transform, Transform root)
        {
            if (!transform || !root)
            {
                return false;
            }

            for (Transform current = transform; current; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                {
                    return false;
                }
                if (current == root)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Transforms all eight corners and grows an axis-aligned box around them; the first corner
        /// seeds a zero-size box.
        /// </summary>
        private static void EncapsulateTransformedBounds(Bounds sourceBounds, Matrix4x4 matrix, ref Bounds combined, ref bool initialized)
        {
            Vector3 min = sourceBounds.min;
            Vector3 max = sourceBounds.max;
            for (int x = 0; x < 2; x++)
            {
                for (int y = 0; y < 2; y++)
                {
                    for (int z = 0; z < 2; z++)
                    {
                        Vector3 local = new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
                        Vector3 world = matrix.MultiplyPoint3x4(local);
                        if (!initialized)
                        {
                            combined = new Bounds(world, Vector3.zero);
                            initialized = true;
                        }
                        else
                        {
                            combined.Encapsulate(world);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Destroys tracked instances, then every other child of the root except the orb, which
        /// also removes children that were never tracked, such as those under an adopted root.
        /// Iterating backwards keeps indices valid; Unity destroys the objects at frame end.
        /// </summary>
        private void ClearVisuals()
        {
            for (int i = 0; i < visualInstances.Count; i++)
            {
                GameObject instance = visualInstances[i];
                if (instance)
                {
                    Object.Destroy(instance);
                }
            }
            visualInstances.Clear();

            if (!visualRoot)
            {
                return;
            }

            for (int i = visualRoot.childCount - 1; i >= 0; i--)
            {
                Transform child = visualRoot.GetChild(i);
                if (child && !string.Equals(child.name, HookDebugMarkerName, System.StringComparison.Ordinal))
                {
                    Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Returns the first name match in GetComponentsInChildren order, which includes root
        /// itself and inactive objects.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (!root)
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate && string.Equals(candidate.name, name, System.StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
