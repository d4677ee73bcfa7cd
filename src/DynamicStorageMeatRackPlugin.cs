/*
 * Registers a placeable meat-storage piece and holds the configuration that the other rack
 * components read through the static Current instance. The piece is made by cloning a barrel
 * container prefab, hiding its renderers, and attaching a rebuilt iron cooking station visual and
 * collision. Awake binds config and installs the Harmony hook groups, but the piece is created
 * only after Jotunn reports that prefabs are registered, which is also when the meat catalogue is
 * first initialized. Server settings are written directly on the host, while clients send them
 * through a routed RPC that the server applies only for admin peers. Per-meat and per-hook
 * calibration entries are serialized into a cached visual profile that goes into the placement
 * template for new racks. A P-key appearance editor opens on the hovered rack once the custom GUI
 * exists.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class DynamicStorageMeatRackPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.gardetec.DynamicStorageMeatRack";
        public const string PluginName = "DynamicStorage Meat Rack";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Set first thing in Awake and cleared in OnDestroy only if it still points at this
        /// instance, so the patches and components can reach config through it.
        /// </summary>
        internal static DynamicStorageMeatRackPlugin Current { get; private set; }

        private const string FunctionalBaseName = "piece_chest_barrel";
        private const string RackVisualSourceName = "piece_cookingstation_iron";
        private const string MeatRackPrefabName = "DSMR_MeatRack";

        private ConfigEntry<int> storageSlots;
        private ConfigEntry<string> additionalRawPrefabs;
        private ConfigEntry<string> additionalCookedPrefabs;
        /// <summary>
        /// Falls back to 20 slots before binding, and snaps any stored value to one of 10, 20, 40
        /// or 60 through NormalizeStorageCapacity.
        /// </summary>
        internal int StorageCapacity => NormalizeStorageCapacity(storageSlots != null ? storageSlots.Value : 20);
        /// <summary>
        /// True when no network session exists, such as at the main menu, or when the local player
        /// is admin or host.
        /// </summary>
        internal bool CanEditServerSettings => ZNet.instance == null || ZNet.instance.LocalPlayerIsAdminOrHost();
        internal string AdditionalRawPrefabs => additionalRawPrefabs == null ? string.Empty : additionalRawPrefabs.Value;
        internal string AdditionalCookedPrefabs => additionalCookedPrefabs == null ? string.Empty : additionalCookedPrefabs.Value;

        /// <summary>
        /// Accepts only the four slot counts the config list allows. Example: 30 returns false
        /// without touching config or the network. On the host, or with no session, the synced
        /// entry is written directly. A client instead sends the value as text to the server, and
        /// the result is false if the admin RPC is not registered with the current router.
        /// </summary>
        internal bool TrySetServerCapacity(int slots)
        {
            if (!CanEditServerSettings || storageSlots == null || (slots != 10 && slots != 20 && slots != 40 && slots != 60))
            {
                return false;
            }

            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                storageSlots.Value = slots;
            }
            else if (!SendAdminSetting("capacity", slots.ToString()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The cooked flag picks which list entry is targeted. Input longer than 4096 characters is
        /// rejected before trimming; the server handler applies the same limit to the trimmed text
        /// it receives.
        /// </summary>
        internal bool TrySetAdditionalPrefabs(bool cooked, string csv)
        {
            if (!CanEditServerSettings)
            {
                return false;
            }

            ConfigEntry<string> target = cooked ? additionalCookedPrefabs : additionalRawPrefabs;
            if (target == null || csv == null || csv.Length > 4096)
            {
                return false;
            }

            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                target.Value = csv.Trim();
            }
            else if (!SendAdminSetting(cooked ? "cooked" : "raw", csv.Trim()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refuses to send unless Update has already registered the handler on the current
        /// ZRoutedRpc instance. This prevents sending through a router from an earlier session. A
        /// true result means only that the request was sent, not that the server applied it.
        /// </summary>
        private bool SendAdminSetting(string setting, string value)
        {
            if (registeredAdminRpc == null || registeredAdminRpc != ZRoutedRpc.instance)
            {
                return false;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "DSMR_AdminSetting", setting, value);
            return true;
        }

        /// <summary>
        /// Handler registered on every peer but ignored unless this peer is the server. The
        /// sender's peer and socket must resolve, and its host name must be on the server admin
        /// list, before anything is written. Example: "capacity" with the value "30" fails the
        /// first branch, matches neither "raw" nor "cooked", and is dropped without a log entry.
        /// </summary>
        private void OnAdminSettingRpc(long sender, string setting, string value)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                Logger.LogWarning("Rejected unauthorised Butcher's Hall admin setting request.");
                return;
            }

            if (setting == "capacity" && int.TryParse(value, out int slots) && (slots == 10 || slots == 20 || slots == 40 || slots == 60))
            {
                storageSlots.Value = slots;
            }
            else if (value != null && value.Length <= 4096 && setting == "raw")
            {
                additionalRawPrefabs.Value = value.Trim();
            }
            else if (value != null && value.Length <= 4096 && setting == "cooked")
            {
                additionalCookedPrefabs.Value = value.Trim();
            }
        }
        /// <summary>
        /// Placement-template entries. They are not marked synced, so each player's own values
        /// shape the racks that player places.
        /// </summary>
        private ConfigEntry<MeatRackBehaviour> storageBehaviour;
        private ConfigEntry<float> rackScale;
        private ConfigEntry<bool> scaleMeatWithRack;
        private ConfigEntry<float> rackHeightOffset;
        private ConfigEntry<string> looksFullAt;

        private Harmony harmony;
        private GameObject registeredPrefab;
        /// <summary>
        /// Becomes true once prefabs are registered. Until then, changes to the extra prefab lists
        /// do not rebuild the catalogue, because OnPrefabsRegistered reads their current values
        /// itself.
        /// </summary>
        private bool catalogReady;
        private MeatRackEditorWindow editorWindow;
        /// <summary>
        /// The rack the editor acts on. The window reads it through a delegate, so it always sees
        /// the current value, and it is cleared whenever the editor closes.
        /// </summary>
        private MeatRackAppearance editorTarget;
        /// <summary>
        /// The router instance the admin RPC was last registered on. Comparing it with
        /// ZRoutedRpc.instance each frame detects a new session that needs a fresh registration.
        /// </summary>
        private ZRoutedRpc registeredAdminRpc;
        private bool editorOpen;
        /// <summary>
        /// Cursor visibility and lock state saved when the editor opens and restored when it
        /// closes.
        /// </summary>
        private bool previousCursorVisible;
        private CursorLockMode previousCursorLock;
        private ConfigEntry<bool> advancedHookDebug;
        private ConfigEntry<bool> globalMeatVisualOverride;
        private ConfigEntry<bool> showStorageDebugTooltip;
        private ConfigEntry<bool> showHookAnchorOrb;
        private ConfigEntry<int> selectedHookAnchor;
        /// <summary>
        /// The cloned prefab's scale before any Rack Scale is applied. Template scaling always
        /// multiplies this stored value, so repeated changes never compound.
        /// </summary>
        private Vector3 registeredBaseScale = Vector3.one;
        /// <summary>
        /// Serialized output of MeatRackVisualProfile.Capture. It is rebuilt after each calibration
        /// change and embedded in every appearance template.
        /// </summary>
        private string cachedVisualProfilePayload = string.Empty;
        private readonly HookAnchorConfigEntries[] hookAnchorConfig = new HookAnchorConfigEntries[5];
        private readonly Dictionary<string, MeatVisualConfigEntries> meatVisualConfig = new Dictionary<string, MeatVisualConfigEntries>(StringComparer.Ordinal);
        /// <summary>
        /// Per-calibration-name counters that rise by one on each live tuning edit. A name that has
        /// never been edited reads as 0.
        /// </summary>
        private readonly Dictionary<string, int> liveCalibrationRevisions = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Default offsets for hooks 1 to 5 in array order. They are used as the config defaults,
        /// and also directly when a hook's entries are not yet bound.
        /// </summary>
        private static readonly Vector3[] DefaultHookAnchorOffsets = new Vector3[]
        {
            new Vector3(0.5f, -0.7f, 0.01f), new Vector3(0.37f, -0.65f, -0.01f), new Vector3(0.03f, -0.7f, 0f),
            new Vector3(-0.2f, -0.65f, 0f), new Vector3(-0.4f, -0.7f, 0.01f)
        };

        private void Awake()
        {
            Current = this;

            // Config must be bound before the hooks are installed and before prefab registration,
            // because the patches and the registration code read these entries.
            BindConfig();
            harmony = new Harmony(PluginGuid);

            // Prefabs are not registered immediately here. Long prefab lists are
            // evaluated once Jotunn reports that plugin prefabs are ready.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            // Each hook group is installed in its own try block, so a failure in one group is
            // logged and the remaining groups still install.
            TryInstallHook("inventory restrictions", () => { MeatRackInventoryPatches.Install(harmony); });
            TryInstallHook("capacity protection", () => { MeatRackCapacityPatches.Install(harmony); });
            TryInstallHook("placement", () => { MeatRackPlacementPatches.Install(harmony); });
            TryInstallHook("editor hover", () => { MeatRackAppearanceEditorPatches.Install(harmony); });
            TryInstallHook("build menu", () => { MeatRackUnlocks.Install(harmony); });
            // Headless builds have no GUI, so the editor window is never created there and Update
            // returns early.
            try { if (!GUIManager.IsHeadless()) GUIManager.OnCustomGUIAvailable += OnEditorGuiAvailable; }
            catch (Exception ex) { Logger.LogWarning("Optional Meat Rack editor UI could not initialize: " + ex.Message); }

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Runs one installer and logs any exception as an error naming that group, instead of
        /// letting it abort Awake.
        /// </summary>
        private static void TryInstallHook(string name, Action install)
        {
            try { install(); }
            catch (Exception ex) { Jotunn.Logger.LogError("Meat Rack " + name + " hook failed: " + ex); }
        }

        private void OnDestroy()
        {
            // The cleanup order matters: the editor is closed first so that input blocking and the
            // saved cursor state are restored before the instance goes away.
            try { if (!GUIManager.IsHeadless()) GUIManager.OnCustomGUIAvailable -= OnEditorGuiAvailable; }
            catch (Exception ex) { Logger.LogWarning("Optional Meat Rack editor UI cleanup failed: " + ex.Message); }
            if (editorOpen) SetEditorOpen(false);
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;

            if (harmony != null)
            {
                try
                {
                    // Removes only the patches registered under this plugin's GUID.
                    harmony.UnpatchSelf();
                }
                catch
                {
                    // Shutdown should not fail if another mod already unpatched.
                }
            }

            // Another instance may already have replaced Current, so it is cleared only when it
            // still refers to this one.
            if (Current == this)
            {
                Current = null;
            }
        }

        private void Update()
        {
            // Checked every frame because the router is recreated for each session. Registering
            // again once per new instance keeps the server handler live and lets SendAdminSetting
            // pass its check.
            if (ZRoutedRpc.instance != null && registeredAdminRpc != ZRoutedRpc.instance)
            {
                ZRoutedRpc.instance.Register<string, string>("DSMR_AdminSetting", OnAdminSettingRpc);
                registeredAdminRpc = ZRoutedRpc.instance;
            }

            if (GUIManager.IsHeadless() || editorWindow == null)
            {
                return;
            }

            // The editor opens only with P while not already open, with a local player present,
            // the game not paused, and no inventory, menu, text input or console showing.
            if (!editorOpen && Input.GetKeyDown(KeyCode.P) && Player.m_localPlayer && Time.timeScale > 0f
                && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !TextInput.IsVisible() && !Console.IsVisible())
            {
                MeatRackAppearance rack = FindHoveredRack();
                // The target must have a valid ZNetView with a ZDO. Otherwise the key press falls
                // through and nothing opens.
                ZNetView view = rack ? rack.GetComponent<ZNetView>() : null;
                if (rack && view && view.IsValid() && view.GetZDO() != null)
                {
                    editorTarget = rack;
                    SetEditorOpen(true);
                    return;
                }
            }

            if (editorOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                SetEditorOpen(false);
                return;
            }

            // A Unity object that has been destroyed compares as false here. While the editor
            // stays open with no live target, the window is asked to refresh every frame.
            if (editorOpen && !editorTarget)
            {
                editorWindow.RefreshRack();
            }
        }

        /// <summary>
        /// Uses GetComponentInParent, so hovering any child collider of a rack still finds the
        /// appearance component on its root.
        /// </summary>
        private MeatRackAppearance FindHoveredRack()
        {
            Player player = Player.m_localPlayer;
            GameObject hovered = player ? player.GetHoverObject() : null;
            return hovered ? hovered.GetComponentInParent<MeatRackAppearance>() : null;
        }

        /// <summary>
        /// Runs each time Jotunn rebuilds the custom GUI. Any open editor is closed first so cursor
        /// and input state are restored before the old window is replaced. If Build throws,
        /// editorWindow stays null and Update does nothing beyond RPC registration.
        /// </summary>
        private void OnEditorGuiAvailable()
        {
            if (editorOpen) SetEditorOpen(false);
            try
            {
                MeatRackEditorWindow editor = new MeatRackEditorWindow(SetEditorOpen, () => editorTarget, this);
                editor.Build(GUIManager.CustomGUIFront.transform);
                editorWindow = editor;
            }
            catch (Exception ex)
            {
                editorWindow = null;
                Logger.LogWarning("Meat Rack Appearance Editor could not open: " + ex.Message);
            }
        }

        /// <summary>
        /// The early return for an unchanged state matters. Opening twice would overwrite the saved
        /// cursor state with the editor's own unlocked cursor, and the original state could then
        /// never be restored.
        /// </summary>
        private void SetEditorOpen(bool open)
        {
            if (editorWindow == null || open == editorOpen) return;
            editorOpen = open;
            if (open)
            {
                previousCursorVisible = Cursor.visible;
                previousCursorLock = Cursor.lockState;
                GUIManager.BlockInput(true);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                editorWindow.SetVisible(true);
                // The selection flash runs only when a target is set. Opening through the window
                // callback without a target just shows the window.
                if (editorTarget) editorTarget.FlashSelectionTwice();
            }
            else
            {
                GUIManager.BlockInput(false);
                Cursor.lockState = previousCursorLock;
                Cursor.visible = previousCursorVisible;
                editorWindow.SetVisible(false);
                editorTarget = null;
            }
        }

        private void BindConfig()
        {
            // Jotunn's BindConfig with synced set distributes the server's value to clients. The
            // acceptable-value list limits edits to 10, 20, 40 or 60.
            storageSlots = Config.BindConfig(
                "Server Settings",
                "Meat Rack Slots",
                20,
                "Server-controlled Meat Rack inventory capacity. Existing racks always preserve stored items first; unsafe reductions are deferred or compacted safely. Options: 10, 20, 40, or 60 slots.",
                synced: true,
                order: 100,
                acceptableValues: new AcceptableValueList<int>(new[] { 10, 20, 40, 60 }));

            additionalRawPrefabs = Config.BindConfig(
                "Server Settings",
                "Additional Raw Meat Prefabs",
                string.Empty,
                "Advanced: comma-separated ItemDrop prefab IDs treated as raw meat. Invalid IDs are ignored. Keep IDs listed while their items remain stored.",
                synced: true,
                order: 90);
            additionalCookedPrefabs = Config.BindConfig(
                "Server Settings",
                "Additional Cooked Meat Prefabs",
                string.Empty,
                "Advanced: comma-separated ItemDrop prefab IDs treated as cooked meat. Invalid IDs are ignored. Keep IDs listed while their items remain stored.",
                synced: true,
                order: 89);
            // Either list changing rebuilds the catalogue. RefreshConfiguredCatalog returns early
            // until prefabs are registered.
            additionalRawPrefabs.SettingChanged += delegate { RefreshConfiguredCatalog(); };
            additionalCookedPrefabs.SettingChanged += delegate { RefreshConfiguredCatalog(); };

            // Read when racks are placed through GetAppearanceTemplate rather than applied to
            // existing racks. This file attaches no change handler to it.
            storageBehaviour = Config.Bind(
                "Rack Settings",
                "Storage Behaviour",
                MeatRackBehaviour.Auto,
                new ConfigDescription(
                    "Placement template saved per Meat Rack. Raw and cooked meat are always separate storage classes: the first class inserted locks an empty rack until it is emptied. Auto: one meat type grows across the rack; two or more types switch to a top-five mixed display. Single Meat: the first meat prefab locks the rack until empty. Mixed Meat: accepts all supported meats within the rack's current raw/cooked class and shows up to the five most abundant types.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100 }));

            rackScale = Config.Bind(
                "Rack Settings",
                "Rack Scale",
                1f,
                new ConfigDescription(
                    "Placement-template scale for newly placed Meat Racks. Existing racks keep their saved scale.",
                    new AcceptableValueRange<float>(0.5f, 2.0f),
                    new ConfigurationManagerAttributes { Order = 95 }));

            scaleMeatWithRack = Config.Bind(
                "Rack Settings",
                "Scale Meat With Rack",
                true,
                new ConfigDescription(
                    "When enabled, hanging meat scales proportionally with Rack Scale. When disabled, meat keeps its calibrated world size. Saved per placed rack.",
                    null,
                    new ConfigurationManagerAttributes { Order = 94 }));

            rackHeightOffset = Config.Bind(
                "Rack Settings",
                "Rack Visual Height Offset",
                0f,
                new ConfigDescription(
                    "Vertical offset applied to the reconstructed Iron Cooking Station visual and its transplanted blocking colliders. The placed gameplay/container root remains fixed.",
                    new AcceptableValueRange<float>(-2f, 2f),
                    new ConfigurationManagerAttributes { Order = 90 }));

            // The accepted strings must match the cases in ParseLooksFullAt exactly. Any other
            // text would parse to LooksFullAtMode.Default.
            looksFullAt = Config.Bind(
                "Rack Settings",
                "Looks Full At (Single-Meat Display)",
                "50% Occupied Slots",
                new ConfigDescription(
                    "Controls when all five hooks are visually occupied in Single Meat mode, and in Auto mode while only one meat type is stored. Occupied-slot percentages scale with the rack's current effective capacity. Mixed display is unaffected.",
                    new AcceptableValueList<string>(
                        "25% Occupied Slots",
                        "50% Occupied Slots",
                        "75% Occupied Slots",
                        "100% Occupied Slots",
                        "10 Meat",
                        "20 Meat",
                        "40 Meat",
                        "60 Meat",
                        "100 Meat",
                        "Always Full"),
                    new ConfigurationManagerAttributes { Order = 85 }));

            // Bound before the meat entries, so the debug and hook sections exist before the meat
            // sections are numbered.
            BindHookAnchorCalibrationConfig();

            int meatIndex = 0;
            // The index advances even for FishAnglerRaw, which is skipped. Section numbers
            // therefore follow each definition's position in CalibrationDefinitions. FishAnglerRaw
            // gets no entry in meatVisualConfig, so the global override never applies to it.
            foreach (MeatDefinition definition in MeatCatalog.CalibrationDefinitions)
            {
                if (definition.PrefabName != "FishAnglerRaw")
                {
                    BindMeatVisualConfig(definition, meatIndex);
                }

                meatIndex++;
            }

            // A slot change refreshes capacity on every rack first, then visuals, since display
            // fill is measured against effective capacity.
            storageSlots.SettingChanged += delegate
            {
                MeatRackCapacity.RefreshAll();
                MeatRackStorage.RefreshAllVisuals();
            };

            rackScale.SettingChanged += delegate { RefreshPlacementTemplateScale(); };
            rackHeightOffset.SettingChanged += delegate
            {
                MeatRackStorage.RefreshAllVisuals();
            };
            // Runs last, after all hook and meat entries exist, so the first cached profile
            // includes every calibration value.
            RebuildCachedVisualProfile();
        }


        /// <summary>
        /// Maps a prefab through its calibration name to built-in defaults. The arguments follow
        /// the MeatVisualTuning order: scale, length, width, thickness, rotation X/Y/Z, height
        /// offset, anchor X/Y/Z, Y-rotation variance, height-anchor variance, scale variance.
        /// Unknown names get neutral tuning: unit scales and zero for everything else.
        /// </summary>
        internal MeatVisualTuning GetDefaultMeatVisualTuning(string prefabName)
        {
            switch (MeatCatalog.CalibrationPrefabName(prefabName))
            {
                case "RawMeat": return new MeatVisualTuning(1.12f, 1f, 1.00f, 1.00f, 18f, -156f, 6f, 0.33f, 0.03f, 0.03f, 0.02f, 180f, 0.05f, 0.35f);
                case "DeerMeat": return new MeatVisualTuning(1.20f, 1f, 1.00f, 1.00f, 0f, -62f, 0f, 0.10f, 0f, -0.03f, 0.00f, 180f, 0.16f, 0.40f);
                case "NeckTail": return new MeatVisualTuning(1.00f, 1f, 1.00f, 1.00f, 174f, 48f, 0f, 0.13f, 0.04f, 0.02f, 0.02f, 75f, 0.07f, 0.38f);
                case "BjornMeat": return new MeatVisualTuning(1.20f, 1f, 1.00f, 0.65f, -9f, 180f, 0f, 0.14f, -0.02f, 0f, -0.05f, 39f, 0.10f, 0.50f);
                case "SerpentMeat": return new MeatVisualTuning(0.75f, 1f, 1.00f, 0.70f, 0f, 60f, 36f, 0.23f, 0f, 0f, 0f, 24f, 0f, 0.20f);
                case "WolfMeat": return new MeatVisualTuning(1.00f, 1f, 1.00f, 1.00f, 0f, 54f, -6f, 0.33f, 0.03f, -0.05f, 0.02f, 180f, 0.06f, 0.40f);
                case "LoxMeat": return new MeatVisualTuning(1.00f, 1f, 1.00f, 1.00f, -162f, -72f, -9f, 0.33f, 0.03f, -0.02f, 0.05f, 180f, 0.09f, 0.35f);
                case "ChickenMeat": return new MeatVisualTuning(1.25f, 1f, 1.00f, 1.00f, 3f, -3f, 0f, 0.03f, 0f, 0.12f, -0.02f, 180f, 0.05f, 0.15f);
                case "HareMeat": return new MeatVisualTuning(0.80f, 1f, 1.00f, 1.00f, 6f, 12f, 0f, 0.40f, 0f, 0.05f, 0.03f, 64.5f, 0f, 0.30f);
                case "BugMeat": return new MeatVisualTuning(1.00f, 1f, 1.00f, 1.00f, 3f, 0f, 3f, 0f, -0.03f, 0.13f, 0f, 49.5f, 0.05f, 0.35f);
                case "AsksvinMeat": return new MeatVisualTuning(1.00f, 1f, 1.00f, 1.00f, 174f, 48f, 0f, 0.13f, 0.04f, 0.02f, 0.02f, 75f, 0.07f, 0.38f);
                case "VoltureMeat": return new MeatVisualTuning(0.75f, 1f, 1.00f, 1.00f, 0f, 33f, 0f, 0.10f, -0.03f, 0f, 0f, 180f, 0.05f, 0.30f);
                case "BoneMawSerpentMeat": return new MeatVisualTuning(0.75f, 1f, 1.00f, 0.70f, 0f, 60f, 36f, 0.23f, 0f, 0f, 0f, 24f, 0f, 0.20f);
                case "MooseMeat": return new MeatVisualTuning(0.57f, 0.9f, 1.00f, 1.00f, 1f, 126f, 0f, 0.20f, 0.03f, 0f, 0.12f, 39f, 0.05f, 0.50f);
                case "SealBlubber": return new MeatVisualTuning(1.50f, 1f, 1.00f, 1.00f, 0f, -126f, 15f, 0.13f, 0f, 0.03f, 0.08f, 141f, 0.05f, 0.33f);
                case "FishRaw": case "FishCooked": case "SmokedFish": return FishPreset(1.10f, 0f, 0.13f, 0f, 0f, 0f, 80f, 0f, 0.50f);
                case "FishAnglerRaw": return FishPreset(0.72f, -18f, 0.16f, 0.01f, 0.04f, -0.02f, 15f, 0.02f, 0.06f);
                case "Fish1": return FishPreset(1.20f, 15f, 0.13f, 0.02f, 0.03f, 0.02f, 100f, 0.02f, 0.40f);
                case "Fish2": return FishPreset(0.79f, 100f, 0.14f, 0f, 0f, 0f, 100f, 0.10f, 0.35f);
                case "Fish3": return FishPreset(0.70f, 81f, 0.13f, 0f, 0f, 0f, 60.5f, 0.06f, 0.40f);
                case "Fish4_cave": return FishPreset(1.20f, 19f, 0.09f, 0f, 0.01f, 0f, 114f, 0.08f, 0.50f);
                case "Fish5": return FishPreset(0.80f, 39f, 0.13f, 0f, 0f, 0f, 120f, 0.03f, 0.50f);
                case "Fish6": return FishPreset(1.20f, 60f, 0.13f, 0f, 0f, 0f, 120f, 0.04f, 0.30f);
                case "Fish7": return FishPreset(1.00f, 45f, 0.13f, 0f, 0f, 0f, 135.5f, 0.03f, 0.35f);
                case "Fish8": return FishPreset(0.90f, 50f, 0.13f, 0f, 0f, 0f, 75f, 0f, 0.40f);
                case "Fish9": return FishPreset(0.70f, 18f, 0.10f, 0f, 0.04f, -0.02f, 100f, 0f, 0.25f);
                case "Fish10": return FishPreset(0.60f, 97f, 0.17f, 0f, 0.03f, 0.02f, 84.5f, 0.07f, 0.50f);
                case "Fish11": return FishPreset(1.00f, 45f, 0.20f, 0f, 0f, 0f, 60.5f, 0.03f, 0.50f);
                case "Fish12": return FishPreset(1.10f, -105f, 0.13f, 0f, 0.08f, 0f, 180f, 0.08f, 0.50f);
                default: return new MeatVisualTuning(1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Shorthand for fish, with length, width and thickness fixed at 1 and the X and Z
        /// rotations at 0. Only the nine given values vary.
        /// </summary>
        private static MeatVisualTuning FishPreset(float scale, float rotationY, float height, float anchorX, float anchorY, float anchorZ, float rotationVarianceY, float heightAnchorVariance, float scaleVariance)
        {
            return new MeatVisualTuning(scale, 1f, 1f, 1f, 0f, rotationY, 0f, height, anchorX, anchorY, anchorZ, rotationVarianceY, heightAnchorVariance, scaleVariance);
        }

        /// <summary>
        /// Creates fourteen entries for one meat, each defaulting to GetDefaultMeatVisualTuning.
        /// Example: index 0 with display name "Raw Meat" gives the section "Advanced Meat Visual -
        /// 01 Raw Meat", because the "00" format pads to two digits.
        /// </summary>
        private void BindMeatVisualConfig(MeatDefinition definition, int index)
        {
            string section = "Advanced Meat Visual - " + (index + 1).ToString("00") + " " + definition.DisplayName;
            MeatVisualConfigEntries entries = new MeatVisualConfigEntries();
            MeatVisualTuning defaults = GetDefaultMeatVisualTuning(definition.PrefabName);

            entries.Scale = Config.Bind(
                section,
                "Scale",
                defaults.Scale,
                new ConfigDescription(
                    "Base scale for this meat model when hanging on the rack.",
                    new AcceptableValueRange<float>(0.05f, 5f),
                    new ConfigurationManagerAttributes { Order = 100, IsAdvanced = true }));

            entries.LengthScale = Config.Bind(
                section,
                "Length Scale (Long Axis)",
                defaults.LengthScale,
                new ConfigDescription(
                    "Shape multiplier along this meat model's longest source-model axis. Use this to make a cut longer/shorter without making it uniformly chunkier.",
                    new AcceptableValueRange<float>(0.25f, 3f),
                    new ConfigurationManagerAttributes { Order = 98, IsAdvanced = true }));

            entries.WidthScale = Config.Bind(
                section,
                "Width Scale",
                defaults.WidthScale,
                new ConfigDescription(
                    "Shape multiplier along this meat model's second-largest source-model axis. This changes width independently from overall Scale.",
                    new AcceptableValueRange<float>(0.25f, 3f),
                    new ConfigurationManagerAttributes { Order = 97, IsAdvanced = true }));

            entries.ThicknessScale = Config.Bind(
                section,
                "Thickness / Height Scale",
                defaults.ThicknessScale,
                new ConfigDescription(
                    "Shape multiplier along this meat model's smallest source-model axis. Use this to flatten or thicken the cut independently from length/width.",
                    new AcceptableValueRange<float>(0.25f, 3f),
                    new ConfigurationManagerAttributes { Order = 96, IsAdvanced = true }));

            entries.RotationX = Config.Bind(
                section,
                "Rotation X",
                defaults.RotationX,
                new ConfigDescription(
                    "Base X-axis rotation applied after the automatic long-axis hanging orientation.",
                    new AcceptableValueRange<float>(-180f, 180f),
                    new ConfigurationManagerAttributes { Order = 95, IsAdvanced = true }));

            entries.RotationY = Config.Bind(
                section,
                "Rotation Y (Twist)",
                defaults.RotationY,
                new ConfigDescription(
                    "Base Y-axis twist around the vertical hanging axis after automatic long-axis orientation.",
                    new AcceptableValueRange<float>(-180f, 180f),
                    new ConfigurationManagerAttributes { Order = 92, IsAdvanced = true }));

            entries.RotationZ = Config.Bind(
                section,
                "Rotation Z",
                defaults.RotationZ,
                new ConfigDescription(
                    "Base Z-axis rotation applied after the automatic long-axis hanging orientation.",
                    new AcceptableValueRange<float>(-180f, 180f),
                    new ConfigurationManagerAttributes { Order = 90, IsAdvanced = true }));

            entries.HeightOffset = Config.Bind(
                section,
                "Height Offset",
                defaults.HeightOffset,
                new ConfigDescription(
                    "Base vertical offset for this meat model after it is aligned to the rack hook.",
                    new AcceptableValueRange<float>(-2f, 2f),
                    new ConfigurationManagerAttributes { Order = 85, IsAdvanced = true }));

            entries.AnchorOffsetX = Config.Bind(
                section,
                "Anchor Offset X",
                defaults.AnchorOffsetX,
                new ConfigDescription(
                    "Additional per-meat local offset from the selected rack hook anchor on the X axis. Use this to fine-tune where the meat actually attaches without changing the shared hook calibration.",
                    new AcceptableValueRange<float>(-1f, 1f),
                    new ConfigurationManagerAttributes { Order = 84, IsAdvanced = true }));

            entries.AnchorOffsetY = Config.Bind(
                section,
                "Anchor Offset Y",
                defaults.AnchorOffsetY,
                new ConfigDescription(
                    "Additional per-meat local offset from the selected rack hook anchor on the Y axis. Useful for getting awkward cuts to sit directly on the hook.",
                    new AcceptableValueRange<float>(-1f, 1f),
                    new ConfigurationManagerAttributes { Order = 83, IsAdvanced = true }));

            entries.AnchorOffsetZ = Config.Bind(
                section,
                "Anchor Offset Z",
                defaults.AnchorOffsetZ,
                new ConfigDescription(
                    "Additional per-meat local offset from the selected rack hook anchor on the Z axis.",
                    new AcceptableValueRange<float>(-1f, 1f),
                    new ConfigurationManagerAttributes { Order = 82, IsAdvanced = true }));

            entries.RotationVarianceY = Config.Bind(
                section,
                "Rotation Y Variance",
                defaults.RotationVarianceY,
                new ConfigDescription(
                    "Deterministic rack-specific +/- twist variance around the meat's Y axis. Useful for meats that can hang naturally at multiple twists.",
                    new AcceptableValueRange<float>(0f, 180f),
                    new ConfigurationManagerAttributes { Order = 81, IsAdvanced = true }));

            entries.HeightAnchorVariance = Config.Bind(
                section,
                "Height Anchor Variance",
                defaults.HeightAnchorVariance,
                new ConfigDescription(
                    "Deterministic vertical variation applied inward into the hook while keeping the calibrated attachment point fixed.",
                    new AcceptableValueRange<float>(0f, 0.3f),
                    new ConfigurationManagerAttributes { Order = 80, IsAdvanced = true }));

            entries.ScaleVariance = Config.Bind(
                section,
                "Scale Variance",
                defaults.ScaleVariance,
                new ConfigDescription(
                    "Deterministic rack-specific +/- proportional scale variation for this meat. 0.10 means up to +/-10%.",
                    new AcceptableValueRange<float>(0f, 0.5f),
                    new ConfigurationManagerAttributes { Order = 78, IsAdvanced = true }));

            // Every entry reports its change under the definition's prefab name.
            // PreviewMeatCalibrationChange maps that to its calibration name before counting the
            // revision.
            entries.Scale.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.LengthScale.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.WidthScale.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.ThicknessScale.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.RotationX.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.RotationY.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.RotationZ.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.HeightOffset.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.AnchorOffsetX.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.AnchorOffsetY.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.AnchorOffsetZ.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.RotationVarianceY.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.HeightAnchorVariance.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };
            entries.ScaleVariance.SettingChanged += delegate { PreviewMeatCalibrationChange(definition.PrefabName); };

            // Keyed by the definition's prefab name as given. Lookups pass their argument through
            // CalibrationPrefabName before checking this dictionary.
            meatVisualConfig[definition.PrefabName] = entries;
        }

        /// <summary>
        /// A missing counter reads as 0 through TryGetValue, so the first edit stores 1. The
        /// profile is rebuilt before racks refresh, so new placement templates carry the edit too.
        /// </summary>
        private void PreviewMeatCalibrationChange(string prefabName)
        {
            prefabName = MeatCatalog.CalibrationPrefabName(prefabName);
            if (!string.IsNullOrEmpty(prefabName))
            {
                int revision;
                liveCalibrationRevisions.TryGetValue(prefabName, out revision);
                liveCalibrationRevisions[prefabName] = revision + 1;
            }

            RebuildCachedVisualProfile();
            MeatRackStorage.RefreshAllAppearanceVisuals();
        }

        /// <summary>
        /// Returns 0 for empty names and for names that have never had a live edit.
        /// </summary>
        internal int GetLiveCalibrationRevision(string prefabName)
        {
            prefabName = MeatCatalog.CalibrationPrefabName(prefabName);
            int revision;
            return !string.IsNullOrEmpty(prefabName) && liveCalibrationRevisions.TryGetValue(prefabName, out revision) ? revision : 0;
        }

        /// <summary>
        /// Clamps to the same ranges the config entries declare, and wraps angles into the range
        /// -180 to 180. Names without bound entries get the same neutral tuning as the default case
        /// in GetDefaultMeatVisualTuning.
        /// </summary>
        internal MeatVisualTuning GetMeatVisualTuning(string prefabName)
        {
            prefabName = MeatCatalog.CalibrationPrefabName(prefabName);
            MeatVisualConfigEntries entries;

            if (!string.IsNullOrEmpty(prefabName) && meatVisualConfig.TryGetValue(prefabName, out entries))
            {
                return new MeatVisualTuning(
                    Mathf.Clamp(entries.Scale.Value, 0.05f, 5f),
                    Mathf.Clamp(entries.LengthScale.Value, 0.25f, 3f),
                    Mathf.Clamp(entries.WidthScale.Value, 0.25f, 3f),
                    Mathf.Clamp(entries.ThicknessScale.Value, 0.25f, 3f),
                    NormalizeAngle(entries.RotationX.Value),
                    NormalizeAngle(entries.RotationY.Value),
                    NormalizeAngle(entries.RotationZ.Value),
                    Mathf.Clamp(entries.HeightOffset.Value, -2f, 2f),
                    Mathf.Clamp(entries.AnchorOffsetX.Value, -1f, 1f),
                    Mathf.Clamp(entries.AnchorOffsetY.Value, -1f, 1f),
                    Mathf.Clamp(entries.AnchorOffsetZ.Value, -1f, 1f),
                    Mathf.Clamp(entries.RotationVarianceY.Value, 0f, 180f),
                    Mathf.Clamp(entries.HeightAnchorVariance.Value, 0f, 0.3f),
                    Mathf.Clamp(entries.ScaleVariance.Value, 0f, 0.5f));
            }

            return new MeatVisualTuning(1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Binds the debug switches and five per-hook offset sections. Changing a switch only
        /// redraws markers or visuals, while hook offsets also rebuild the cached profile.
        /// </summary>
        private void BindHookAnchorCalibrationConfig()
        {
            showStorageDebugTooltip = Config.Bind(
                "Advanced Debug",
                "Show Storage Debug Tooltip",
                false,
                new ConfigDescription(
                    "Advanced/debug only. Shows live Meat Rack capacity, grid and item-safety diagnostics in the hover text. Real storage-safety warnings remain visible even when this is disabled.",
                    null,
                    new ConfigurationManagerAttributes { Order = 110, IsAdvanced = true }));

            advancedHookDebug = Config.Bind(
                "Advanced Debug",
                "Enable Calibration Tools",
                false,
                new ConfigDescription(
                    "Advanced/debug only. Enables the Meat Rack calibration hover, apply hotkey, hook-anchor orb controls and live advanced meat/hook tuning. Leave disabled for normal play.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100, IsAdvanced = true }));
            // Only visuals refresh on change. Nothing is written to placed racks, so turning it
            // off shows their saved appearance again.
            globalMeatVisualOverride = Config.Bind("Advanced Debug", "Use Global Meat Visual Tuning On All Racks", false,
                new ConfigDescription("Advanced/debug only. While enabled, every rack displays current Configuration Manager meat and fish size, rotation, anchor and variation values ahead of saved per-rack tuning for items with global controls. Custom prefab IDs without global controls keep their per-rack tuning. This visual override does not save to placed racks; turn it off to restore their saved appearances.", null,
                    new ConfigurationManagerAttributes { Order = 99, IsAdvanced = true }));
            showHookAnchorOrb = Config.Bind(
                "Advanced Debug - Hook Anchor Calibration",
                "Show Anchor Orb",
                false,
                new ConfigDescription(
                    "Advanced/debug only: show a small emissive/lighted orb at the selected meat-hook anchor on the focused Meat Rack.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100, IsAdvanced = true }));

            // Stored 1-based to match the hook numbering shown to users. SelectedHookAnchorIndex
            // converts it to 0-based.
            selectedHookAnchor = Config.Bind(
                "Advanced Debug - Hook Anchor Calibration",
                "Selected Hook",
                3,
                new ConfigDescription(
                    "Advanced/debug only. Hook anchor selected for the debug orb. Hooks are numbered left-to-right 1 through 5.",
                    new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = 95, IsAdvanced = true }));

            advancedHookDebug.SettingChanged += delegate { MeatRackVisual.RefreshAllDebugMarkers(); };
            globalMeatVisualOverride.SettingChanged += delegate { MeatRackStorage.RefreshAllAppearanceVisuals(); };
            showHookAnchorOrb.SettingChanged += delegate { MeatRackVisual.RefreshAllDebugMarkers(); };
            selectedHookAnchor.SettingChanged += delegate { MeatRackVisual.RefreshAllDebugMarkers(); };

            // Each hook gets its own section, "Advanced Debug - Hook Anchor 1" through 5, with
            // defaults taken from DefaultHookAnchorOffsets at the same index.
            for (int index = 0; index < 5; index++)
            {
                int hookNumber = index + 1;
                string section = "Advanced Debug - Hook Anchor " + hookNumber;
                HookAnchorConfigEntries entries = new HookAnchorConfigEntries();
                Vector3 defaultOffset = DefaultHookAnchorOffsets[index];

                entries.OffsetX = Config.Bind(
                    section,
                    "Offset X",
                    defaultOffset.x,
                    new ConfigDescription(
                        "Advanced/debug calibration offset from the automatically estimated Hook " + hookNumber + " X position. Defaults retain the refined hook-inside calibration values for the vanilla Iron Cooking Station.",
                        new AcceptableValueRange<float>(-1.5f, 1.5f),
                        new ConfigurationManagerAttributes { Order = 100, IsAdvanced = true }));

                entries.OffsetY = Config.Bind(
                    section,
                    "Offset Y",
                    defaultOffset.y,
                    new ConfigDescription(
                        "Advanced/debug calibration offset from the automatically estimated Hook " + hookNumber + " Y position.",
                        new AcceptableValueRange<float>(-1.5f, 1.5f),
                        new ConfigurationManagerAttributes { Order = 95, IsAdvanced = true }));

                entries.OffsetZ = Config.Bind(
                    section,
                    "Offset Z",
                    defaultOffset.z,
                    new ConfigDescription(
                        "Advanced/debug calibration offset from the automatically estimated Hook " + hookNumber + " Z position.",
                        new AcceptableValueRange<float>(-1.5f, 1.5f),
                        new ConfigurationManagerAttributes { Order = 90, IsAdvanced = true }));

                // The profile is rebuilt before the refresh, so anything reading the cached
                // payload during the refresh already sees the new offset.
                entries.OffsetX.SettingChanged += delegate { RebuildCachedVisualProfile(); MeatRackStorage.RefreshAllVisuals(); MeatRackVisual.RefreshAllDebugMarkers(); };
                entries.OffsetY.SettingChanged += delegate { RebuildCachedVisualProfile(); MeatRackStorage.RefreshAllVisuals(); MeatRackVisual.RefreshAllDebugMarkers(); };
                entries.OffsetZ.SettingChanged += delegate { RebuildCachedVisualProfile(); MeatRackStorage.RefreshAllVisuals(); MeatRackVisual.RefreshAllDebugMarkers(); };

                hookAnchorConfig[index] = entries;
            }
        }

        /// <summary>
        /// Both this and AppearanceEditorEnabled are aliases for the single Enable Calibration
        /// Tools switch.
        /// </summary>
        internal bool AdvancedHookDebugEnabled => AdvancedCalibrationEnabled;

        internal bool AdvancedCalibrationEnabled => advancedHookDebug != null && advancedHookDebug.Value;
        internal bool GlobalMeatVisualOverride => globalMeatVisualOverride != null && globalMeatVisualOverride.Value;
        /// <summary>
        /// True only while the global override is on and the item's calibration name has bound
        /// entries. Custom prefabs without entries keep their per-rack tuning.
        /// </summary>
        internal bool GlobalMeatVisualOverrideApplies(string prefabName) { if (!GlobalMeatVisualOverride) return false; prefabName = MeatCatalog.CalibrationPrefabName(prefabName); return !string.IsNullOrEmpty(prefabName) && meatVisualConfig.ContainsKey(prefabName); }
        internal bool ShowStorageDebugTooltip => showStorageDebugTooltip != null && showStorageDebugTooltip.Value;
        internal bool AppearanceEditorEnabled => AdvancedCalibrationEnabled;
        /// <summary>
        /// The orb needs both the calibration tools switch and its own toggle.
        /// </summary>
        internal bool HookAnchorDebugOrbEnabled => AdvancedHookDebugEnabled && showHookAnchorOrb != null && showHookAnchorOrb.Value;
        /// <summary>
        /// Converts the 1-based setting to an index from 0 to 4. Before binding it uses hook 3,
        /// which is index 2.
        /// </summary>
        internal int SelectedHookAnchorIndex => Mathf.Clamp((selectedHookAnchor != null ? selectedHookAnchor.Value : 3) - 1, 0, 4);

        /// <summary>
        /// Out-of-range indices are clamped, so 7 reads hook 5. Before binding, the hard-coded
        /// default for that hook is returned. Otherwise each axis is clamped to ±1.5.
        /// </summary>
        internal Vector3 GetHookAnchorOffset(int hookIndex)
        {
            hookIndex = Mathf.Clamp(hookIndex, 0, 4);
            HookAnchorConfigEntries entries = hookAnchorConfig[hookIndex];
            if (entries == null)
            {
                return DefaultHookAnchorOffsets[hookIndex];
            }

            return new Vector3(
                Mathf.Clamp(entries.OffsetX.Value, -1.5f, 1.5f),
                Mathf.Clamp(entries.OffsetY.Value, -1.5f, 1.5f),
                Mathf.Clamp(entries.OffsetZ.Value, -1.5f, 1.5f));
        }

        /// <summary>
        /// Wraps in both directions. Example: current 4 with direction 1 gives (4+1+5)%5 = 0;
        /// current 0 with direction -1 gives (0-1+5)%5 = 4. Zero counts as forward. With tools
        /// disabled, the current index is returned unchanged.
        /// </summary>
        internal int CycleSelectedHookAnchor(int direction)
        {
            int current = SelectedHookAnchorIndex;
            if (!AdvancedHookDebugEnabled)
            {
                return current;
            }

            // Adding 5 before the modulo keeps the result non-negative when stepping back from
            // index 0.
            int next = (current + (direction >= 0 ? 1 : -1) + 5) % 5;
            if (selectedHookAnchor != null)
            {
                selectedHookAnchor.Value = next + 1;
            }

            return next;
        }

        /// <summary>
        /// Returns the new orb state, or false without changing anything when calibration tools are
        /// off.
        /// </summary>
        internal bool ToggleHookAnchorDebugOrb()
        {
            if (!AdvancedHookDebugEnabled || showHookAnchorOrb == null)
            {
                return false;
            }

            showHookAnchorOrb.Value = !showHookAnchorOrb.Value;
            return showHookAnchorOrb.Value;
        }

        /// <summary>
        /// Snapshots the current placement settings. Missing entries fall back to scale 1, offset
        /// 0, meat scaling on, Auto behaviour and 50% occupied slots. Scale and offset are clamped
        /// again to their config ranges.
        /// </summary>
        internal MeatRackAppearanceTemplate GetAppearanceTemplate()
        {
            // An empty cache is rebuilt on demand, so a template always carries a captured
            // profile.
            if (string.IsNullOrEmpty(cachedVisualProfilePayload))
            {
                RebuildCachedVisualProfile();
            }

            return new MeatRackAppearanceTemplate(
                Mathf.Clamp(rackScale != null ? rackScale.Value : 1f, 0.5f, 2f),
                Mathf.Clamp(rackHeightOffset != null ? rackHeightOffset.Value : 0f, -2f, 2f),
                scaleMeatWithRack == null || scaleMeatWithRack.Value,
                storageBehaviour != null ? storageBehaviour.Value : MeatRackBehaviour.Auto,
                ParseLooksFullAt(looksFullAt != null ? looksFullAt.Value : "50% Occupied Slots"),
                cachedVisualProfilePayload);
        }

        private void RebuildCachedVisualProfile()
        {
            cachedVisualProfilePayload = MeatRackVisualProfile.Capture(this).Serialize();
        }

        /// <summary>
        /// Exact, case-sensitive match against the config list strings. Anything else maps to
        /// Default.
        /// </summary>
        private static LooksFullAtMode ParseLooksFullAt(string value)
        {
            switch (value)
            {
                case "25% Occupied Slots":
                    return LooksFullAtMode.OccupiedSlots25Percent;
                case "50% Occupied Slots":
                    return LooksFullAtMode.OccupiedSlots50Percent;
                case "75% Occupied Slots":
                    return LooksFullAtMode.OccupiedSlots75Percent;
                case "100% Occupied Slots":
                    return LooksFullAtMode.OccupiedSlots100Percent;
                case "10 Meat":
                    return LooksFullAtMode.MeatCount10;
                case "20 Meat":
                    return LooksFullAtMode.MeatCount20;
                case "40 Meat":
                    return LooksFullAtMode.MeatCount40;
                case "60 Meat":
                    return LooksFullAtMode.MeatCount60;
                case "100 Meat":
                    return LooksFullAtMode.MeatCount100;
                case "Always Full":
                    return LooksFullAtMode.AlwaysFull;
                default:
                    return LooksFullAtMode.Default;
            }
        }

        /// <summary>
        /// Lower-case labels for display. Modes without a case, such as Default, fall back to the
        /// enum name.
        /// </summary>
        internal static string LooksFullAtDisplayName(LooksFullAtMode mode)
        {
            switch (mode)
            {
                case LooksFullAtMode.OccupiedSlots25Percent: return "25% occupied slots";
                case LooksFullAtMode.OccupiedSlots50Percent: return "50% occupied slots";
                case LooksFullAtMode.OccupiedSlots75Percent: return "75% occupied slots";
                case LooksFullAtMode.OccupiedSlots100Percent: return "100% occupied slots";
                case LooksFullAtMode.MeatCount10: return "10 meat";
                case LooksFullAtMode.MeatCount20: return "20 meat";
                case LooksFullAtMode.MeatCount40: return "40 meat";
                case LooksFullAtMode.MeatCount60: return "60 meat";
                case LooksFullAtMode.MeatCount100: return "100 meat";
                case LooksFullAtMode.AlwaysFull: return "Always full";
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// Unsubscribes first so it runs at most once. catalogReady is set before initializing, so
        /// later list edits can refresh the catalogue. Registration sits in finally, so the rack is
        /// still created when catalogue setup throws.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            catalogReady = true;
            try
            {
                MeatCatalog.Initialize(AdditionalRawPrefabs, AdditionalCookedPrefabs);
            }
            catch (Exception ex)
            {
                Logger.LogError("Meat/fish catalogue initialization failed; registering Meat Rack anyway: " + ex);
            }
            finally
            {
                RegisterMeatRack();
            }
        }

        /// <summary>
        /// Before prefabs are ready this does nothing, since OnPrefabsRegistered will read the
        /// latest list values. Failures are logged as warnings and do not stop the game.
        /// </summary>
        private void RefreshConfiguredCatalog()
        {
            if (!catalogReady)
            {
                return;
            }

            try
            {
                MeatCatalog.Initialize(AdditionalRawPrefabs, AdditionalCookedPrefabs);
                MeatRackStorage.RefreshAllVisuals();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Custom meat/fish list refresh failed: " + ex);
            }
        }

        /// <summary>
        /// Each missing source or component aborts with an error log and no piece. The barrel
        /// supplies the networking, durability, container and collider behaviour, and the cooking
        /// station supplies the piece icon, renderers and colliders to rebuild.
        /// </summary>
        private void RegisterMeatRack()
        {
            GameObject functionalSource = FindPrefab(FunctionalBaseName);
            GameObject rackVisualSource = FindPrefab(RackVisualSourceName);

            if (!functionalSource)
            {
                Logger.LogError("Could not create Meat Rack: functional source '" + FunctionalBaseName + "' was not found.");
                return;
            }

            if (!rackVisualSource)
            {
                Logger.LogError("Could not create Meat Rack: visual source '" + RackVisualSourceName + "' was not found.");
                return;
            }

            Piece functionalPiece = functionalSource.GetComponent<Piece>();
            ZNetView functionalView = functionalSource.GetComponent<ZNetView>();
            WearNTear functionalWear = functionalSource.GetComponent<WearNTear>();
            Container functionalContainer = functionalSource.GetComponent<Container>();
            Collider[] functionalColliders = functionalSource.GetComponentsInChildren<Collider>(true);

            Piece rackPiece = rackVisualSource.GetComponent<Piece>();
            Renderer[] rackRenderers = rackVisualSource.GetComponentsInChildren<Renderer>(true);
            Collider[] rackColliders = rackVisualSource.GetComponentsInChildren<Collider>(true);

            // The clone would lack working storage without all four components and at least one
            // collider, so registration stops here.
            if (!functionalPiece || !functionalView || !functionalWear || !functionalContainer || functionalColliders.Length == 0)
            {
                Logger.LogError("Could not create Meat Rack: '" + FunctionalBaseName + "' was not the expected complete container " +
                    "(Piece=" + YesNo(functionalPiece) + ", ZNetView=" + YesNo(functionalView) + ", WearNTear=" + YesNo(functionalWear) +
                    ", Container=" + YesNo(functionalContainer) + ", Colliders=" + functionalColliders.Length + ").");
                return;
            }

            if (!rackPiece || rackRenderers.Length == 0)
            {
                Logger.LogError("Could not create Meat Rack: '" + RackVisualSourceName + "' did not expose the expected visual piece " +
                    "(Piece=" + YesNo(rackPiece) + ", Renderers=" + rackRenderers.Length + ").");
                return;
            }

            // Clone the existing Barrel root below first. Its gameplay capsule, ZNetView
            // lifecycle hooks, interaction/log transforms and container shapes remain inside
            // the known-good functional root.
            GameObject meatRackPrefab = PrefabManager.Instance.CreateClonedPrefab(MeatRackPrefabName, functionalSource);
            if (!meatRackPrefab)
            {
                Logger.LogError("Could not clone the known-good DynamicStorage container root for the Meat Rack.");
                return;
            }

            // Every inherited barrel renderer is turned off, not removed. Only the rebuilt rack
            // visual shows, while the barrel's colliders and transforms stay in place.
            Renderer[] inheritedRenderers = meatRackPrefab.GetComponentsInChildren<Renderer>(true);
            int hiddenContainerRenderers = 0;
            foreach (Renderer renderer in inheritedRenderers)
            {
                if (renderer)
                {
                    renderer.enabled = false;
                    hiddenContainerRenderers++;
                }
            }

            int rackMeshRendererCount;
            int rackSkinnedRendererCount;
            Vector3 visualAlignmentOffset;
            GameObject rackVisualRoot = CreateRackVisual(meatRackPrefab, rackVisualSource, out rackMeshRendererCount, out rackSkinnedRendererCount, out visualAlignmentOffset);
            // Without any rack visual the clone would be invisible, so the clone is destroyed and
            // nothing is registered.
            if (!rackVisualRoot)
            {
                UnityEngine.Object.DestroyImmediate(meatRackPrefab);
                return;
            }

            // Filled even when no collider is built, because CreateRackCollision returns Build's
            // counts before destroying the empty root. The final log therefore reports zero
            // instead of failing.
            RackColliderReconstructor.Result collisionResult;
            GameObject rackCollisionRoot = CreateRackCollision(meatRackPrefab, rackVisualSource, visualAlignmentOffset, out collisionResult);
            // A missing collision root is not fatal. The barrel colliders stay enabled and keep
            // the rack solid and interactable.
            if (!rackCollisionRoot)
            {
                Logger.LogWarning("Iron Cooking Station blocking collision could not be reconstructed. The inherited barrel collider remains active as a fallback.");
            }

            Piece placementPiece = meatRackPrefab.GetComponent<Piece>();
            placementPiece.m_name = "Dynamic Meat Rack";
            placementPiece.m_description = "Dynamic raw or cooked meat storage. The first meat class inserted locks the rack to raw or cooked until it is emptied; raw and cooked meat can never be mixed.";
            if (rackPiece.m_icon)
            {
                placementPiece.m_icon = rackPiece.m_icon;
            }

            Container container = meatRackPrefab.GetComponent<Container>();
            container.m_name = "Dynamic Meat Rack";

            // With capacity protection patched in, the grid matches the configured capacity.
            // Otherwise the prefab uses the migration envelope dimensions, presumably so existing
            // contents keep a place without protection, though this file does not show why.
            int width;
            int height;
            if (MeatRackCapacityPatches.ProtectionAvailable)
            {
                GetStorageGrid(StorageCapacity, out width, out height);
            }
            else
            {
                width = MeatRackCapacity.MigrationEnvelopeWidth;
                height = MeatRackCapacity.MigrationEnvelopeHeight;
            }

            container.m_width = width;
            container.m_height = height;

            // Each rack component is added only when absent, so a source that already carries one
            // keeps it without a duplicate.
            if (!meatRackPrefab.GetComponent<MeatRackCapacity>())
            {
                meatRackPrefab.AddComponent<MeatRackCapacity>();
            }

            if (!meatRackPrefab.GetComponent<MeatRackStorage>())
            {
                meatRackPrefab.AddComponent<MeatRackStorage>();
            }

            if (!meatRackPrefab.GetComponent<MeatRackVisual>())
            {
                meatRackPrefab.AddComponent<MeatRackVisual>();
            }

            // The base scale is recorded before the template scale is applied. Example: base 1 and
            // Rack Scale 1.5 give 1.5; a later change to 2 gives 2, not 3.
            registeredBaseScale = meatRackPrefab.transform.localScale;
            MeatRackAppearance appearance = meatRackPrefab.GetComponent<MeatRackAppearance>();
            if (!appearance)
            {
                appearance = meatRackPrefab.AddComponent<MeatRackAppearance>();
            }
            appearance.Setup(registeredBaseScale);
            MeatRackAppearanceTemplate template = GetAppearanceTemplate();
            meatRackPrefab.transform.localScale = Multiply(registeredBaseScale, template.RackScale);
            // The height offset moves only the visual and collision children. The root, with its
            // container and colliders, stays where the piece is placed.
            rackVisualRoot.transform.localPosition = Vector3.up * template.HeightOffset;
            if (rackCollisionRoot)
            {
                rackCollisionRoot.transform.localPosition = Vector3.up * template.HeightOffset;
            }

            WearNTear wearNTear = meatRackPrefab.GetComponent<WearNTear>();
            if (wearNTear)
            {
                wearNTear.m_autoCreateFragments = false;
            }

            // Built with the hammer, needs a workbench nearby, and costs 10 Wood, 2 LeatherScraps
            // and 2 Flint.
            PieceConfig placementConfig = new PieceConfig();
            placementConfig.PieceTable = PieceTables.Hammer;
            placementConfig.Category = "Dynamic Storage";
            placementConfig.CraftingStation = "piece_workbench";
            placementConfig.AddRequirement(new RequirementConfig("Wood", 10));
            placementConfig.AddRequirement(new RequirementConfig("LeatherScraps", 2));
            placementConfig.AddRequirement(new RequirementConfig("Flint", 2));

            CustomPiece customPiece = new CustomPiece(meatRackPrefab, true, placementConfig);
            // On rejection registeredPrefab stays unset, so later Rack Scale changes do nothing in
            // RefreshPlacementTemplateScale.
            if (!PieceManager.Instance.AddPiece(customPiece))
            {
                Logger.LogError("Jotunn PieceManager rejected 'Meat Rack'.");
                return;
            }

            registeredPrefab = meatRackPrefab;
            MeatRackUnlocks.RegisterPiece(placementPiece);
            Logger.LogInfo("Registered Meat Rack " + PluginVersion + ": functionalRoot='" + FunctionalBaseName + "', visualSource='" + RackVisualSourceName + "', " +
                "preservedContainerColliders=" + functionalColliders.Length + ", sourceRackColliders=" + rackColliders.Length + ", " +
                "reconstructedRackBlockingColliders=" + collisionResult.ReconstructedColliderCount + ", skippedRackTriggers=" + collisionResult.TriggerColliderCount + ", " +
                "hiddenContainerRenderers=" + hiddenContainerRenderers + ", rackMeshRenderers=" + rackMeshRendererCount + ", rackSkinnedRenderers=" + rackSkinnedRendererCount + ", " +
                "capacity=" + StorageCapacity + " (" + width + "x" + height + "), enabledMeats=" + MeatCatalog.SupportedCount + ", " +
                "targetMeatsFound=" + MeatCatalog.FoundCount + "/" + MeatCatalog.CandidateCount + ".");
        }

        /// <summary>
        /// Builds the visual under a new child at identity transform on the prefab's layer. The
        /// alignment offset is handed back so collision can match the rebuilt visual. If no
        /// renderer at all is produced, the child is destroyed and null is returned.
        /// </summary>
        private GameObject CreateRackVisual(GameObject prefab, GameObject rackSource, out int meshRendererCount, out int skinnedRendererCount, out Vector3 alignmentOffset)
        {
            meshRendererCount = 0;
            skinnedRendererCount = 0;
            alignmentOffset = Vector3.zero;

            GameObject rackVisual = new GameObject(MeatRackVisual.RackVisualName);
            rackVisual.transform.SetParent(prefab.transform, false);
            rackVisual.transform.localPosition = Vector3.zero;
            rackVisual.transform.localRotation = Quaternion.identity;
            rackVisual.transform.localScale = Vector3.one;
            rackVisual.layer = prefab.layer;

            RackVisualReconstructor.Result visualResult = RackVisualReconstructor.Build(rackSource, rackVisual.transform, rackVisual.layer);
            meshRendererCount = visualResult.MeshRendererCount;
            skinnedRendererCount = visualResult.SkinnedRendererCount;
            alignmentOffset = visualResult.AlignmentOffset;

            if (visualResult.TotalRendererCount <= 0)
            {
                Logger.LogError("Could not reconstruct any renderable mesh from the Iron Cooking Station visual source.");
                UnityEngine.Object.DestroyImmediate(rackVisual);
                return null;
            }

            Logger.LogInfo("Iron Cooking Station reconstruction created " + visualResult.TotalRendererCount + " visual part(s); sanitized " + visualResult.SanitizedTransformCount + " obviously scene-space transform(s). Hook-anchor calibration is available through Advanced Calibration Tools.");
            return rackVisual;
        }

        /// <summary>
        /// The result is assigned zeros first so the out parameter is always set, then replaced by
        /// Build's counts. A root with no reconstructed colliders is destroyed and null is
        /// returned, though its counts are still reported.
        /// </summary>
        private GameObject CreateRackCollision(GameObject prefab, GameObject rackSource, Vector3 visualAlignmentOffset, out RackColliderReconstructor.Result result)
        {
            result = new RackColliderReconstructor.Result(0, 0, 0, 0, 0);

            GameObject rackCollision = new GameObject(RackColliderReconstructor.CollisionRootName);
            rackCollision.transform.SetParent(prefab.transform, false);
            rackCollision.transform.localPosition = Vector3.zero;
            rackCollision.transform.localRotation = Quaternion.identity;
            rackCollision.transform.localScale = Vector3.one;
            rackCollision.layer = prefab.layer;

            // Uses the offset from the visual reconstruction so the blocking colliders line up
            // with the rendered rack.
            result = RackColliderReconstructor.Build(rackSource, rackCollision.transform, visualAlignmentOffset);
            if (result.ReconstructedColliderCount <= 0)
            {
                UnityEngine.Object.DestroyImmediate(rackCollision);
                return null;
            }

            Logger.LogInfo("Iron Cooking Station collision reconstruction created " + result.ReconstructedColliderCount + " blocking collider(s) aligned to the rebuilt rack visual. The inherited barrel collider remains enabled as an interaction fallback.");
            return rackCollision;
        }

        /// <summary>
        /// Looks in the live ZNetScene first, then falls back to Jotunn's PrefabManager. Returns
        /// null when neither has the name.
        /// </summary>
        private static GameObject FindPrefab(string prefabName)
        {
            GameObject prefab = null;

            if (ZNetScene.instance)
            {
                prefab = ZNetScene.instance.GetPrefab(prefabName);
            }

            if (!prefab)
            {
                prefab = PrefabManager.Instance.GetPrefab(prefabName);
            }

            return prefab;
        }

        /// <summary>
        /// Reapplies Rack Scale to the registered placement prefab, always from the stored base
        /// scale. Does nothing before registration succeeds.
        /// </summary>
        private void RefreshPlacementTemplateScale()
        {
            if (!registeredPrefab)
            {
                return;
            }

            registeredPrefab.transform.localScale = Multiply(registeredBaseScale, GetAppearanceTemplate().RackScale);
        }
        /// <summary>
        /// Snaps any value outside the four options to either 60 or 20. Example: 100 becomes 60,
        /// while 30 and -5 both become 20.
        /// </summary>
        internal static int NormalizeStorageCapacity(int value)
        {
            if (value == 10) return 10;
            if (value == 20) return 20;
            if (value == 40) return 40;
            if (value == 60) return 60;
            return value >= 60 ? 60 : 20;
        }

        /// <summary>
        /// Differs from NormalizeStorageCapacity in that unknown values map to
        /// MeatRackCapacity.MaximumRecoveryCapacity instead of 20 or 60.
        /// </summary>
        private static int NormalizeSafeCapacity(int value)
        {
            if (value == 10) return 10;
            if (value == 20) return 20;
            if (value == 40) return 40;
            if (value == 60) return 60;
            return MeatRackCapacity.MaximumRecoveryCapacity;
        }

        /// <summary>
        /// Exact grids for the four options: 10 is 5x2, 20 is 5x4, 40 is 8x5, 60 is 6x10. Any other
        /// normalized value, including a recovery capacity outside those four, gets the 8x10 grid.
        /// </summary>
        internal static void GetSafeStorageGrid(int capacity, out int width, out int height)
        {
            switch (NormalizeSafeCapacity(capacity))
            {
                case 10: width = 5; height = 2; break;
                case 20: width = 5; height = 4; break;
                case 40: width = 8; height = 5; break;
                case 60: width = 6; height = 10; break;
                default: width = 8; height = 10; break;
            }
        }

        internal static void GetStorageGrid(int capacity, out int width, out int height)
        {
            GetSafeStorageGrid(capacity, out width, out height);
        }

        /// <summary>
        /// Wraps into the range -180 up to but not including 180. Example: 270 gives Repeat(450,
        /// 360) = 90, then -90; 180 maps to -180.
        /// </summary>
        private static float NormalizeAngle(float value)
        {
            return Mathf.Repeat(value + 180f, 360f) - 180f;
        }

        private static Vector3 Multiply(Vector3 value, float multiplier)
        {
            return new Vector3(value.x * multiplier, value.y * multiplier, value.z * multiplier);
        }

        /// <summary>
        /// Uses Unity's object truth test, so destroyed objects also report "no".
        /// </summary>
        private static string YesNo(UnityEngine.Object value)
        {
            return value ? "yes" : "no";
        }


        /// <summary>
        /// One instance per bound meat, holding its fourteen entries in the same order as the
        /// MeatVisualTuning arguments.
        /// </summary>
        private sealed class MeatVisualConfigEntries
        {
            internal ConfigEntry<float> Scale;
            internal ConfigEntry<float> LengthScale;
            internal ConfigEntry<float> WidthScale;
            internal ConfigEntry<float> ThicknessScale;
            internal ConfigEntry<float> RotationX;
            internal ConfigEntry<float> RotationY;
            internal ConfigEntry<float> RotationZ;
            internal ConfigEntry<float> HeightOffset;
            internal ConfigEntry<float> AnchorOffsetX;
            internal ConfigEntry<float> AnchorOffsetY;
            internal ConfigEntry<float> AnchorOffsetZ;
            internal ConfigEntry<float> RotationVarianceY;
            internal ConfigEntry<float> HeightAnchorVariance;
            internal ConfigEntry<float> ScaleVariance;
        }

        /// <summary>
        /// One instance per hook, holding the three axis offsets added to that hook's estimated
        /// position.
        /// </summary>
        private sealed class HookAnchorConfigEntries
        {
            internal ConfigEntry<float> OffsetX;
            internal ConfigEntry<float> OffsetY;
            internal ConfigEntry<float> OffsetZ;
        }
    }
}
