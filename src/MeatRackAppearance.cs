/*
 * Keeps a placed rack's look in its ZDO and mirrors it onto the object: scale, height offset, yaw,
 * whether meat scales with the rack, storage behaviour, looks-full mode and a serialized per-meat
 * visual profile. Update polls every quarter second through TryLoadAndApply. That method fills
 * missing or out-of-range ZDO entries from the plugin template, writing them back only when this
 * client owns the ZDO, then passes the values to ApplyAppearance. ApplyAppearance caches them and
 * refreshes storage or visuals only when something changed. Editor methods claim ownership,
 * validate, write the ZDO and apply at once. Placement code calls SavePlacementDefaults, whose
 * template snapshot is committed once ownership is ready or dropped after 15 seconds.
 */
using System;
using UnityEngine;
using Jotunn;
using Logger = Jotunn.Logger;

namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Persistence depends on a ZNetView on the same object; without one, every load and editor
    /// write returns early and the cached field defaults stay in force.
    /// </summary>
    public sealed class MeatRackAppearance : MonoBehaviour
    {
        /// <summary>
        /// ZDO field names; renaming any of them makes existing racks read the missing-value
        /// sentinel and fall back to the template.
        /// </summary>
        private const string ZdoScaleKey = "DSMR.Appearance.Scale";
        private const string ZdoHeightOffsetKey = "DSMR.Appearance.HeightOffset";
        private const string ZdoScaleMeatKey = "DSMR.Appearance.ScaleMeat";
        /// <summary>
        /// Stored as an int; values outside 0..2 are treated as unset and replaced from the
        /// template.
        /// </summary>
        private const string ZdoBehaviourKey = "DSMR.Storage.Behaviour";
        /// <summary>
        /// Stored as an int; values outside 0..9 are treated as unset, in the same way as
        /// behaviour.
        /// </summary>
        private const string ZdoLooksFullModeKey = "DSMR.Appearance.LooksFullMode";
        private const string ZdoVisualProfileKey = "DSMR.Appearance.MeatProfile";
        /// <summary>
        /// Rotation reads 0 when absent, not a sentinel, so the fill-in path never persists it.
        /// </summary>
        private const string ZdoRackRotationKey = "DSMR.Appearance.RackRotation";

        /// <summary>
        /// Unscaled size that the multiplier scales; if Setup is never called, the multiplier
        /// becomes the absolute local scale.
        /// </summary>
        [SerializeField]
        private Vector3 baseScale = Vector3.one;

        /// <summary>
        /// Lazily re-fetched by every method that needs it, because callers may run before Start.
        /// </summary>
        private ZNetView nview;
        /// <summary>
        /// Unscaled-time deadline for the next Update poll.
        /// </summary>
        private float nextCheck;
        private float startedAt;
        /// <summary>
        /// Set by SavePlacementDefaults and cleared once the snapshot is written or its 15-second
        /// window runs out.
        /// </summary>
        private bool pendingPlacementSnapshot;
        private MeatRackAppearanceTemplate pendingTemplate;
        private float pendingDeadline;
        /// <summary>
        /// Cached applied values, compared against incoming values in ApplyAppearance to decide
        /// whether storage or visuals must refresh.
        /// </summary>
        private float currentScaleMultiplier = 1f;
        private float currentHeightOffset;
        private bool currentScaleMeatWithRack = true;
        private float currentRackRotation;
        private MeatRackBehaviour currentBehaviour;
        private LooksFullAtMode currentLooksFullAt = LooksFullAtMode.OccupiedSlots50Percent;
        /// <summary>
        /// The raw payload is kept so a change can be detected by ordinal string comparison,
        /// without parsing.
        /// </summary>
        private string currentVisualProfilePayload = string.Empty;
        /// <summary>
        /// Parsed form of the payload; it is null when the payload fails to deserialize, and then
        /// profile lookups fall through to the plugin.
        /// </summary>
        private MeatRackVisualProfile currentVisualProfile;
        /// <summary>
        /// For each prefab name, the plugin's live calibration revision at the moment this client
        /// last edited or first saw an editor override; GetMeatVisualTuning uses it to decide
        /// whether live calibration outranks the rack.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> editorTouchedCalibrationRevision =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);

        internal float CurrentScaleMultiplier { get { return currentScaleMultiplier; } }
        internal float CurrentHeightOffset { get { return currentHeightOffset; } }
        internal float CurrentRackRotation { get { return currentRackRotation; } }
        internal bool CurrentScaleMeatWithRack { get { return currentScaleMeatWithRack; } }
        internal MeatRackBehaviour CurrentBehaviour { get { return currentBehaviour; } }
        internal LooksFullAtMode CurrentLooksFullAt { get { return currentLooksFullAt; } }

        internal void FlashSelectionTwice()
        {
            // StartCoroutine cannot run on an inactive object, so the flash is skipped.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            StartCoroutine(FlashSelectionMarker());
        }

        private System.Collections.IEnumerator FlashSelectionMarker()
        {
            // Two flashes: each shows the marker for 0.22 s, then waits 0.16 s, about 0.76 s in
            // all. Realtime waits keep the timing independent of Time.timeScale.
            for (int pass = 0; pass < 2; pass++)
            {
                GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                marker.name = "DSMR_EditorSelectionMarker";
                marker.transform.SetParent(transform, false);
                marker.transform.localPosition = new Vector3(0f, 1.4f, 0f);
                marker.transform.localScale = Vector3.one * 0.18f;
                // The collider is removed so the temporary cube does not take part in physics or
                // raycasts.
                Collider markerCollider = marker.GetComponent<Collider>();
                if (markerCollider)
                {
                    Destroy(markerCollider);
                }

                Renderer renderer = marker.GetComponent<Renderer>();
                Material material = null;
                // Shader.Find can return null; the cube then keeps its default material and there
                // is nothing extra to destroy.
                Shader unlit = Shader.Find("Unlit/Color");
                if (renderer && unlit)
                {
                    material = new Material(unlit);
                    material.color = new Color(1f, 0.65f, 0.12f, 1f);
                    renderer.sharedMaterial = material;
                }

                yield return new WaitForSecondsRealtime(0.22f);
                // The marker is a child of the rack, so it may already be gone if the rack was
                // destroyed during the wait.
                if (marker)
                {
                    Destroy(marker);
                }

                if (material)
                {
                    // A material created with new is not destroyed along with its GameObject, so
                    // it is released explicitly.
                    Destroy(material);
                }

                yield return new WaitForSecondsRealtime(0.16f);
            }
        }

        internal MeatRackEditorState ReadEditorState()
        {
            // Loading first makes the returned snapshot reflect the current ZDO, not a cache that
            // may be up to a quarter second old.
            TryLoadAndApply();
            return new MeatRackEditorState
            {
                RackScale = currentScaleMultiplier,
                HeightOffset = currentHeightOffset,
                RackRotation = currentRackRotation,
                ScaleMeatWithRack = currentScaleMeatWithRack,
                Behaviour = currentBehaviour,
                LooksFullAt = currentLooksFullAt
            };
        }

        /// <summary>
        /// Order matters: ownership first, then range checks, a storage refresh, the behaviour
        /// guards, and only then ZDO writes, so a rejected edit leaves the ZDO untouched.
        /// </summary>
        internal bool TryApplyEditorState(MeatRackEditorState state, out string result)
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!TryClaimEditorOwnership())
            {
                result = "Could not take ownership of this rack for editing.";
                return false;
            }

            // Enum ints must sit in the ranges TryLoadAndApply accepts. An infinite scale or
            // height passes here and is clamped to a bound below: a scale of 3.5 or +infinity is
            // saved as 2.
            if ((int)state.Behaviour < 0 || (int)state.Behaviour > 2 ||
                (int)state.LooksFullAt < 0 || (int)state.LooksFullAt > 9 ||
                float.IsNaN(state.RackScale) ||
                float.IsNaN(state.HeightOffset) ||
                float.IsNaN(state.RackRotation) ||
                float.IsInfinity(state.RackRotation))
            {
                result = "Invalid appearance value.";
                return false;
            }

            MeatRackStorage storage = GetComponent<MeatRackStorage>();
            if (storage)
            {
                // Refreshing first makes DistinctMeatCount and the unrecognized-item check reflect
                // the current contents.
                storage.ForceRefresh();
            }

            if (state.Behaviour == MeatRackBehaviour.SingleMeat &&
                storage && storage.DistinctMeatCount > 1)
            {
                result = "Remove extra item types before switching to Single Meat.";
                return false;
            }

            // Only a behaviour change is blocked; with the same behaviour, other fields can still
            // be edited while unrecognized items are stored.
            if (storage && storage.HasUnrecognizedStoredItems() &&
                state.Behaviour != currentBehaviour)
            {
                result = "Restore the missing prefab ID before changing storage behaviour.";
                return false;
            }

            float scaleMultiplier = Mathf.Clamp(state.RackScale, 0.5f, 2.0f);
            float heightOffset = Mathf.Clamp(state.HeightOffset, -2.0f, 2.0f);
            ZDO zdo = nview.GetZDO();
            zdo.Set(ZdoScaleKey, scaleMultiplier);
            zdo.Set(ZdoHeightOffsetKey, heightOffset);
            // Rotation is clamped, not wrapped, so an input of 270 is saved as 180.
            zdo.Set(ZdoRackRotationKey, Mathf.Clamp(state.RackRotation, -180f, 180f));
            zdo.Set(ZdoScaleMeatKey, state.ScaleMeatWithRack ? 1 : 0);
            zdo.Set(ZdoBehaviourKey, (int)state.Behaviour);
            zdo.Set(ZdoLooksFullModeKey, (int)state.LooksFullAt);
            // The current profile payload is passed through unchanged, because this edit never
            // touches per-meat tuning.
            ApplyAppearance(scaleMultiplier, heightOffset, state.ScaleMeatWithRack,
                state.Behaviour, state.LooksFullAt, currentVisualProfilePayload, state.RackRotation);
            result = "Saved this rack's appearance.";
            return true;
        }

        /// <summary>
        /// Rotation goes back to 0 and the visual profile is kept. The reset passes the same guards
        /// as a manual edit, so it fails if the template selects SingleMeat while several meat
        /// types are stored.
        /// </summary>
        internal bool TryResetEditorState(out string result)
        {
            MeatRackAppearanceTemplate template = CurrentTemplate();
            MeatRackEditorState state = new MeatRackEditorState
            {
                RackScale = template.RackScale,
                HeightOffset = template.HeightOffset,
                RackRotation = 0f,
                ScaleMeatWithRack = template.ScaleMeatWithRack,
                Behaviour = template.Behaviour,
                LooksFullAt = template.LooksFullAt
            };
            return TryApplyEditorState(state, out result);
        }

        /// <summary>
        /// A meat counts as locked only when the rack is SingleMeat, holds exactly one recognized
        /// type, that type equals the assigned prefab, and the catalogue supports it.
        /// </summary>
        internal bool TryGetLockedMeat(out string prefabName)
        {
            prefabName = null;
            if (currentBehaviour != MeatRackBehaviour.SingleMeat)
            {
                return false;
            }

            MeatRackStorage storage = GetComponent<MeatRackStorage>();
            if (!storage)
            {
                return false;
            }

            storage.ForceRefresh();
            if (storage.HasUnrecognizedStoredItems() ||
                storage.DistinctMeatCount != 1 ||
                storage.MeatCounts.Count != 1)
            {
                return false;
            }

            string actual = storage.MeatCounts[0].PrefabName;
            if (!string.Equals(storage.AssignedPrefabName, actual, StringComparison.Ordinal) ||
                !MeatCatalog.IsSupported(actual))
            {
                return false;
            }

            prefabName = actual;
            return true;
        }

        internal bool TryApplyEditorMeatTuning(string prefabName, int field, float value, out string result)
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!TryClaimEditorOwnership())
            {
                result = "Could not take ownership of this rack for editing.";
                return false;
            }

            if (!MeatCatalog.IsSupported(prefabName))
            {
                result = "This prefab is not available in the current server catalogue.";
                return false;
            }

            // field indexes MeatTuningEditorFields.Labels, so its range follows that array's
            // length.
            if (field < 0 || field >= MeatTuningEditorFields.Labels.Length ||
                float.IsNaN(value) || float.IsInfinity(value))
            {
                result = "Invalid meat appearance value.";
                return false;
            }

            MeatRackVisualProfile profile;
            if (!MeatRackVisualProfile.TryDeserialize(currentVisualProfilePayload, out profile))
            {
                // If the rack's payload does not parse, editing starts from a capture of the
                // plugin's current settings.
                profile = MeatRackVisualProfile.Capture(DynamicStorageMeatRackPlugin.Current);
            }

            // The base is the tuning this rack currently shows, so only the chosen field differs
            // from what the user sees.
            MeatVisualTuning tuning = MeatTuningEditorFields.With(
                GetMeatVisualTuning(prefabName), field, value);
            profile.SetEditorTuning(prefabName, tuning);

            string payload = profile.Serialize();
            nview.GetZDO().Set(ZdoVisualProfileKey, payload);

            var plugin = DynamicStorageMeatRackPlugin.Current;
            // Recording the current live revision lets a later live calibration with a higher
            // revision outrank this edit in GetMeatVisualTuning; the value is 0 when no plugin is
            // loaded.
            editorTouchedCalibrationRevision[prefabName] = plugin != null ?
                plugin.GetLiveCalibrationRevision(prefabName) : 0;
            ApplyAppearance(currentScaleMultiplier, currentHeightOffset,
                currentScaleMeatWithRack, currentBehaviour, currentLooksFullAt,
                payload, currentRackRotation);
            result = "Saved this meat's appearance on the selected rack.";
            return true;
        }

        /// <summary>
        /// Must run before the first apply, because every apply multiplies baseScale.
        /// </summary>
        internal void Setup(Vector3 sourceBaseScale)
        {
            baseScale = sourceBaseScale;
        }

        private void Start()
        {
            nview = GetComponent<ZNetView>();
            startedAt = Time.time;
            // A zero deadline makes the first Update poll immediately; startedAt uses scaled time
            // for the one-second grace period in TryLoadAndApply.
            nextCheck = 0f;
        }

        private void Update()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }

            // Loads are throttled to at most four per second of unscaled time.
            nextCheck = Time.unscaledTime + 0.25f;
            TryLoadAndApply();

            // A server-wide visual override belongs to every placed rack. It
            // must not disappear because this individual rack has its own ZDO
            // calibration copy.
            var plugin = DynamicStorageMeatRackPlugin.Current;
            if (plugin != null && plugin.GlobalMeatVisualOverride)
            {
                // This refresh runs on every poll, not only when ApplyAppearance detected a
                // change.
                MeatRackVisual visual = GetComponent<MeatRackVisual>();
                if (visual)
                {
                    visual.Refresh(GetComponent<MeatRackStorage>());
                }
            }
        }

        private MeatRackAppearanceTemplate CurrentTemplate()
        {
            var plugin = DynamicStorageMeatRackPlugin.Current;
            if (plugin == null)
            {
                // Fallback used when no plugin instance exists: scale 1, no height offset, meat
                // scales with the rack, Auto behaviour, 50 percent occupied-slot mode and an empty
                // profile payload.
                return new MeatRackAppearanceTemplate(
                    1f,
                    0f,
                    true,
                    MeatRackBehaviour.Auto,
                    LooksFullAtMode.OccupiedSlots50Percent,
                    string.Empty);
            }

            return plugin.GetAppearanceTemplate();
        }

        /// <summary>
        /// Called from Update and ReadEditorState; each value left unset in the ZDO becomes the
        /// template value before ApplyAppearance runs.
        /// </summary>
        private void TryLoadAndApply()
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return;
            }

            // This is the authoritative lifecycle point for preview placement:
            // a General Build ghost may run Start and place-time code before its
            // temporary ZDO can be owned. Once the persistent object has been
            // claimed for placement, write its template once and never re-read
            // a newer server setting over an existing rack.
            if (pendingPlacementSnapshot)
            {
                TryCommitPendingPlacementSnapshot();
            }

            MeatRackAppearanceTemplate template = CurrentTemplate();
            ZDO zdo = nview.GetZDO();

            // Sentinels mark unset values: -1 for the scale and int fields, NaN for height. A
            // stored scale of 0 or less also counts as unset.
            float scaleMultiplier = zdo.GetFloat(ZdoScaleKey, -1f);
            float heightOffset = zdo.GetFloat(ZdoHeightOffsetKey, float.NaN);
            int scaleMeatWithRack = zdo.GetInt(ZdoScaleMeatKey, -1);
            int behaviour = zdo.GetInt(ZdoBehaviourKey, -1);
            int looksFullMode = zdo.GetInt(ZdoLooksFullModeKey, -1);
            float rackRotation = zdo.GetFloat(ZdoRackRotationKey, 0f);
            string visualProfile = zdo.GetString(ZdoVisualProfileKey, string.Empty);
            bool hasProfile = HasProfilePayload(visualProfile);

            // Any unset or out-of-range field, or a profile payload that does not deserialize,
            // triggers the owner-side fill-in.
            bool needsPersist = scaleMultiplier <= 0f ||
                                float.IsNaN(heightOffset) ||
                                scaleMeatWithRack < 0 ||
                                behaviour < 0 ||
                                behaviour > 2 ||
                                looksFullMode < 0 ||
                                looksFullMode > 9 ||
                                !hasProfile;

            if (needsPersist && nview.IsOwner())
            {
                // During the first second after Start, an owner with nothing pending returns
                // without applying anything that tick. A snapshot requested within that second is
                // therefore written in place of the generic defaults; for example, 0.4 s after
                // Start the poll exits here.
                if (Time.time - startedAt < 1f && !pendingPlacementSnapshot)
                {
                    return;
                }

                // Only the invalid fields are overwritten, so values already stored on the rack
                // survive the fill-in.
                if (scaleMultiplier <= 0f)
                {
                    scaleMultiplier = template.RackScale;
                    zdo.Set(ZdoScaleKey, scaleMultiplier);
                }

                if (float.IsNaN(heightOffset))
                {
                    heightOffset = template.HeightOffset;
                    zdo.Set(ZdoHeightOffsetKey, heightOffset);
                }

                if (scaleMeatWithRack < 0)
                {
                    scaleMeatWithRack = template.ScaleMeatWithRack ? 1 : 0;
                    zdo.Set(ZdoScaleMeatKey, scaleMeatWithRack);
                }

                if (behaviour < 0 || behaviour > 2)
                {
                    behaviour = (int)template.Behaviour;
                    zdo.Set(ZdoBehaviourKey, behaviour);
                }

                if (looksFullMode < 0 || looksFullMode > 9)
                {
                    looksFullMode = (int)template.LooksFullAt;
                    zdo.Set(ZdoLooksFullModeKey, looksFullMode);
                }

                if (!hasProfile)
                {
                    visualProfile = template.VisualProfilePayload;
                    zdo.Set(ZdoVisualProfileKey, visualProfile ?? string.Empty);
                    // Rechecked because the template payload itself may fail to deserialize, in
                    // which case the fallback below applies it again.
                    hasProfile = HasProfilePayload(visualProfile);
                }
            }

            // Non-owners, and owners whose writes just ran, resolve the same defaults locally; a
            // non-owner never writes them.
            if (scaleMultiplier <= 0f)
            {
                scaleMultiplier = template.RackScale;
            }

            if (float.IsNaN(heightOffset))
            {
                heightOffset = template.HeightOffset;
            }

            if (scaleMeatWithRack < 0)
            {
                scaleMeatWithRack = template.ScaleMeatWithRack ? 1 : 0;
            }

            if (behaviour < 0 || behaviour > 2)
            {
                behaviour = (int)template.Behaviour;
            }

            if (looksFullMode < 0 || looksFullMode > 9)
            {
                looksFullMode = (int)template.LooksFullAt;
            }

            if (!hasProfile)
            {
                visualProfile = template.VisualProfilePayload;
            }

            // Any nonzero stored int counts as true for scaling meat with the rack.
            ApplyAppearance(scaleMultiplier, heightOffset, scaleMeatWithRack != 0,
                (MeatRackBehaviour)behaviour, (LooksFullAtMode)looksFullMode,
                visualProfile, rackRotation);
        }

        internal void SavePlacementDefaults()
        {
            // The template is captured now, so later server-setting changes do not affect this
            // placement. The first attempt happens immediately, and later ones on each poll
            // through TryLoadAndApply.
            pendingTemplate = CurrentTemplate();
            pendingPlacementSnapshot = true;
            pendingDeadline = Time.time + 15f;
            TryCommitPendingPlacementSnapshot();
        }

        private bool TryCommitPendingPlacementSnapshot()
        {
            if (!pendingPlacementSnapshot)
            {
                return false;
            }

            // After the deadline the snapshot is dropped with a warning; the rack then gets
            // whatever template is current when the fill-in path first runs as owner.
            if (Time.time > pendingDeadline)
            {
                Jotunn.Logger.LogWarning(name +
                    ": Meat Rack placement appearance snapshot timed out before ZDO ownership became ready.");
                pendingPlacementSnapshot = false;
                return false;
            }

            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return false;
            }

            if (!nview.IsOwner())
            {
                return false;
            }

            // All fields are overwritten, rotation reset to 0, regardless of what the ZDO already
            // held.
            WriteTemplate(nview.GetZDO(), pendingTemplate);
            pendingPlacementSnapshot = false;
            Jotunn.Logger.LogInfo(name +
                ": saved Meat Rack placement template (behaviour=" +
                pendingTemplate.Behaviour + ").");
            return true;
        }

        /// <summary>
        /// Preview only: it clamps and moves the transform and height roots but writes no ZDO,
        /// leaves rotation alone and refreshes nothing.
        /// </summary>
        internal void ApplyPlacementPreview(float scaleMultiplier, float heightOffset)
        {
            currentScaleMultiplier = Mathf.Clamp(scaleMultiplier, 0.5f, 2.0f);
            currentHeightOffset = Mathf.Clamp(heightOffset, -2.0f, 2.0f);

            transform.localScale = Multiply(baseScale, currentScaleMultiplier);
            ApplyRackVisualHeight(currentHeightOffset);
        }

        /// <summary>
        /// Overwrites this rack with the current template and resets rotation. Unlike the editor
        /// methods it does not claim ownership, so it fails on a client that is not already the
        /// owner.
        /// </summary>
        internal bool ApplyCurrentTemplateFromConfig(out string result)
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                result = "Placed Meat Rack has no writable ZDO.";
                return false;
            }

            if (!nview.IsOwner())
            {
                result = "Cannot apply: this client is not the ZDO owner.";
                return false;
            }

            MeatRackAppearanceTemplate template = CurrentTemplate();
            WriteTemplate(nview.GetZDO(), template);
            ApplyAppearance(template.RackScale, template.HeightOffset, template.ScaleMeatWithRack,
                template.Behaviour, template.LooksFullAt, template.VisualProfilePayload, 0f);
            result = "Applied current Meat Rack template and visual calibration snapshot.";
            Jotunn.Logger.LogInfo(name + ": " + result);
            return true;
        }

        /// <summary>
        /// Priority runs: global override, then a newer live calibration, then the rack's editor
        /// override, then live calibration while enabled, then the rack's profile tuning, then the
        /// plugin. Example: with advanced calibration on, live revision 3 and a touched revision of
        /// 2, the plugin wins; with a touched revision of 3, the rack's override wins.
        /// </summary>
        internal MeatVisualTuning GetMeatVisualTuning(string prefabName)
        {
            var plugin = DynamicStorageMeatRackPlugin.Current;
            if (plugin != null && plugin.GlobalMeatVisualOverrideApplies(prefabName))
            {
                // A current shared look owns every placed rack. This makes a
                // server change instantly visible even for a rack that was
                // manually tuned earlier, then cleared back to the default.
                return plugin.GetMeatVisualTuning(prefabName);
            }

            int liveCalibrationRevision = plugin != null ?
                plugin.GetLiveCalibrationRevision(prefabName) : 0;

            int touchedRevision;
            // The touched map is this client's memory: an editor override saved on another
            // client, or before a reload, counts as touched when this client first reads it.
            if (currentVisualProfile != null && currentVisualProfile.HasEditorOverride(prefabName) &&
                !editorTouchedCalibrationRevision.ContainsKey(prefabName))
            {
                editorTouchedCalibrationRevision[prefabName] = liveCalibrationRevision;
            }

            if (plugin != null && plugin.AdvancedCalibrationEnabled &&
                liveCalibrationRevision > 0)
            {
                // A rack's personal template is calibration memory, not a
                // permanent copy. If an admin saves one item and later tunes
                // another item with the same y/z offset still in the editor,
                // the first item's ZDO profile must not mask the authoritative
                // live calibration. A post-editor live revision therefore
                // outranks its stale per-rack profile.
                if (!editorTouchedCalibrationRevision.TryGetValue(prefabName, out touchedRevision) ||
                    liveCalibrationRevision > touchedRevision)
                {
                    return plugin.GetMeatVisualTuning(prefabName);
                }
            }

            // Once a rack has been tuned on site, its own profile takes
            // priority.
            if (currentVisualProfile != null && currentVisualProfile.HasEditorOverride(prefabName))
            {
                return currentVisualProfile.GetMeatTuning(prefabName);
            }

            if (plugin != null && plugin.AdvancedCalibrationEnabled)
            {
                return plugin.GetMeatVisualTuning(prefabName);
            }

            if (currentVisualProfile != null && currentVisualProfile.HasMeatTuning(prefabName))
            {
                return currentVisualProfile.GetMeatTuning(prefabName);
            }

            if (plugin == null)
            {
                // Fallback tuning when no plugin exists: ones for the first four values and zeros
                // for the rest.
                return new MeatVisualTuning(1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
            }

            return plugin.GetMeatVisualTuning(prefabName);
        }

        /// <summary>
        /// With advanced calibration on, the plugin decides; otherwise the rack's parsed profile
        /// does. Without a profile the plugin is used, and with neither the offset is zero.
        /// </summary>
        internal Vector3 GetHookAnchorOffset(int hookIndex)
        {
            var plugin = DynamicStorageMeatRackPlugin.Current;
            if (plugin != null && plugin.AdvancedCalibrationEnabled)
            {
                return plugin.GetHookAnchorOffset(hookIndex);
            }

            if (currentVisualProfile != null)
            {
                return currentVisualProfile.GetHookOffset(hookIndex);
            }

            if (plugin == null)
            {
                return Vector3.zero;
            }

            return plugin.GetHookAnchorOffset(hookIndex);
        }

        private static void WriteTemplate(ZDO zdo, MeatRackAppearanceTemplate template)
        {
            // Scale and height are clamped to the same ranges the editor uses, and a null payload
            // is stored as empty.
            zdo.Set(ZdoScaleKey, Mathf.Clamp(template.RackScale, 0.5f, 2.0f));
            zdo.Set(ZdoHeightOffsetKey, Mathf.Clamp(template.HeightOffset, -2.0f, 2.0f));
            zdo.Set(ZdoRackRotationKey, 0f);
            zdo.Set(ZdoScaleMeatKey, template.ScaleMeatWithRack ? 1 : 0);
            zdo.Set(ZdoBehaviourKey, (int)template.Behaviour);
            zdo.Set(ZdoLooksFullModeKey, (int)template.LooksFullAt);
            zdo.Set(ZdoVisualProfileKey, template.VisualProfilePayload ?? string.Empty);
        }

        private void ApplyAppearance(
            float scaleMultiplier,
            float heightOffset,
            bool scaleMeatWithRack,
            MeatRackBehaviour behaviour,
            LooksFullAtMode looksFullAt,
            string visualProfilePayload,
            float rackRotation)
        {
            bool visualProfileChanged = !string.Equals(
                currentVisualProfilePayload,
                visualProfilePayload ?? string.Empty,
                StringComparison.Ordinal);

            // Each float counts as changed only beyond 0.0001, so tiny float differences between
            // polls do not cause refreshes.
            bool changed =
                currentBehaviour != behaviour ||
                currentScaleMeatWithRack != scaleMeatWithRack ||
                currentLooksFullAt != looksFullAt ||
                Mathf.Abs(currentScaleMultiplier - scaleMultiplier) > 0.0001f ||
                Mathf.Abs(currentHeightOffset - heightOffset) > 0.0001f ||
                Mathf.Abs(currentRackRotation - rackRotation) > 0.0001f ||
                visualProfileChanged;

            currentScaleMultiplier = Mathf.Clamp(scaleMultiplier, 0.5f, 2.0f);
            currentHeightOffset = Mathf.Clamp(heightOffset, -2.0f, 2.0f);
            currentRackRotation = Mathf.Clamp(rackRotation, -180f, 180f);
            currentScaleMeatWithRack = scaleMeatWithRack;
            currentBehaviour = behaviour;
            currentLooksFullAt = looksFullAt;
            currentVisualProfilePayload = visualProfilePayload ?? string.Empty;
            // The payload is reparsed only when it changed or the last parse failed, so a payload
            // that fails to parse is retried on every call.
            if (visualProfileChanged || currentVisualProfile == null)
            {
                MeatRackVisualProfile profile;
                currentVisualProfile = MeatRackVisualProfile.TryDeserialize(
                    currentVisualProfilePayload, out profile) ? profile : null;
            }

            // Transform values are reapplied on every call, even when nothing changed, so outside
            // changes to the transform are undone at the next poll.
            transform.localScale = Multiply(baseScale, currentScaleMultiplier);
            ApplyRackVisualHeight(currentHeightOffset);
            ApplyRackVisualRotation(currentRackRotation);

            if (changed)
            {
                // A storage refresh is preferred; the visual is refreshed directly with null
                // storage only when the rack has no storage component.
                MeatRackStorage storage = GetComponent<MeatRackStorage>();
                if (storage)
                {
                    storage.ForceRefresh();
                }
                else
                {
                    MeatRackVisual visual = GetComponent<MeatRackVisual>();
                    if (visual)
                    {
                        visual.Refresh(null);
                    }
                }
            }
        }

        /// <summary>
        /// The visual and collision roots move together so collision keeps matching the visible
        /// rack. The offset is in the rack's scaled local space, so an offset of 1 at scale 2 moves
        /// them 2 units up.
        /// </summary>
        private void ApplyRackVisualHeight(float heightOffset)
        {
            Vector3 offset = Vector3.up * heightOffset;

            Transform visual = FindDescendant(transform, MeatRackVisual.RackVisualName);
            if (visual)
            {
                visual.localPosition = offset;
            }

            Transform collision = FindDescendant(transform, RackColliderReconstructor.CollisionRootName);
            if (collision)
            {
                collision.localPosition = offset;
            }
        }

        private void ApplyRackVisualRotation(float degrees)
        {
            // Rotation is yaw only, around the local Y axis, applied to the same two roots as the
            // height offset.
            Quaternion rotation = Quaternion.Euler(0f, degrees, 0f);

            Transform visual = FindDescendant(transform, MeatRackVisual.RackVisualName);
            if (visual)
            {
                visual.localRotation = rotation;
            }

            Transform collision = FindDescendant(transform, RackColliderReconstructor.CollisionRootName);
            if (collision)
            {
                collision.localRotation = rotation;
            }
        }

        private bool TryClaimEditorOwnership()
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return false;
            }

            if (!nview.IsOwner())
            {
                // ClaimOwnership's outcome is not assumed; ownership is checked again below.
                nview.ClaimOwnership();
            }

            return nview.IsOwner();
        }

        private static bool HasProfilePayload(string payload)
        {
            MeatRackVisualProfile ignored;
            return MeatRackVisualProfile.TryDeserialize(payload, out ignored);
        }

        private static Transform FindDescendant(Transform root, string name)
        {
            if (!root)
            {
                return null;
            }

            // The search includes inactive children and the root itself, and returns the first
            // name match in GetComponentsInChildren order.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in transforms)
            {
                if (candidate && candidate.name == name)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static Vector3 Multiply(Vector3 value, float multiplier)
        {
            // Scales each axis separately, for example (1, 2, 1) times 1.5 gives (1.5, 3, 1.5).
            return new Vector3(value.x * multiplier, value.y * multiplier, value.z * multiplier);
        }
    }
}
