/*
 * Hooks the game's container hover-text method with a Harmony postfix, so hovering a meat rack
 * appends capacity warnings, an editor prompt and a calibration readout, and reads editor hotkeys
 * while the rack is hovered. Install must run with a Harmony instance before any of this takes
 * effect. Each hover call takes the plugin singleton and the rack's components from the hovered
 * container, handles key presses, then has BuildEditorHoverText render the readout. Two static
 * frame counters shared by all racks keep a key press from acting twice in one frame.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    internal static class MeatRackAppearanceEditorPatches
    {
        /// <summary>
        /// Returns whether the postfix is active, so a false result means the editor is
        /// unavailable. It returns false instead of throwing when harmony is null, when either
        /// method cannot be resolved, or when patching fails.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return false;
            }
            // Type.EmptyTypes selects the parameterless overload of GetHoverText.
            MethodInfo target = AccessTools.Method(typeof(Container), "GetHoverText", Type.EmptyTypes);
            MethodInfo patch = AccessTools.Method(typeof(MeatRackAppearanceEditorPatches), "GetHoverTextPostfix");
            if (target == null || patch == null)
            {
                Jotunn.Logger.LogWarning("Container.GetHoverText() not found; Meat Rack appearance editor is unavailable.");
                return false;
            }
            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(patch));
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not install Meat Rack appearance editor hover: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Frame numbers of the last R apply and the last hook-debug action, where -1 means none
        /// yet. Both are static, so every rack shares them.
        /// </summary>
        private static int lastApplyFrame = -1;
        private static int lastHookDebugFrame = -1;

        /// <summary>
        /// Harmony binds __instance to the hovered container and __result to the hover string by
        /// parameter name, and this method only ever appends to __result. Any exception is logged
        /// and swallowed, so the text the game built is still shown.
        /// </summary>
        private static void GetHoverTextPostfix(Container __instance, ref string __result)
        {
            try
            {
                DynamicStorageMeatRackPlugin plugin = DynamicStorageMeatRackPlugin.Current;
                if (plugin == null || !__instance)
                {
                    return;
                }

                // Capacity lines are added even to containers that lack the appearance or storage
                // components.
                MeatRackCapacity capacity = __instance.GetComponent<MeatRackCapacity>();
                if (capacity)
                {
                    __result += capacity.SafetyWarning;
                    if (plugin.ShowStorageDebugTooltip)
                    {
                        __result += capacity.DebugStatus;
                    }
                }

                MeatRackAppearance appearance = __instance.GetComponent<MeatRackAppearance>();
                MeatRackStorage storage = __instance.GetComponent<MeatRackStorage>();
                // A container missing either component gets only the capacity lines, with no
                // editor prompt.
                if (!appearance || !storage)
                {
                    return;
                }

                __result += "\n<color=white>[</color><color=yellow>P</color><color=white>]</color> Open Appearance Editor";

                if (storage.HasUnrecognizedStoredItems())
                {
                    __result += "\n<color=red>Stored item ID unavailable; restore its configured prefab or withdraw it. New deposits are paused.</color>";
                }
                // The prompt and the unrecognized-item warning above still show when the editor is
                // disabled; the hotkeys and readout below do not.
                if (!plugin.AppearanceEditorEnabled)
                {
                    return;
                }

                // Keys are polled here, so they act only while this container's hover text is
                // being built. The frame check stops a second hover call in the same frame from
                // applying twice: if hover text is requested twice in frame 500, the first call
                // sets lastApplyFrame to 500 and the second call skips.
                if (Input.GetKeyDown(KeyCode.R) && Time.frameCount != lastApplyFrame)
                {
                    lastApplyFrame = Time.frameCount;
                    // The outcome text is shown to the local player whether or not the apply
                    // succeeded; only rejections are logged.
                    bool applied = appearance.ApplyCurrentTemplateFromConfig(out string outcome);
                    Player localPlayer = Player.m_localPlayer;
                    if (localPlayer)
                    {
                        localPlayer.Message(MessageHud.MessageType.Center, outcome);
                    }
                    if (!applied)
                    {
                        Jotunn.Logger.LogWarning(__instance.gameObject.name + ": Meat Rack appearance editor apply rejected: " + outcome);
                    }
                }

                MeatRackVisual visual = __instance.GetComponent<MeatRackVisual>();
                if (visual && plugin.AdvancedHookDebugEnabled)
                {
                    // Focus is set on every hovered frame, independent of the frame guard below.
                    visual.SetHookDebugFocus();
                }
                if (visual && plugin.AdvancedHookDebugEnabled && Time.frameCount != lastHookDebugFrame)
                {
                    string hookMessage = null;
                    // Because of the else-if order, at most one of the three keys acts per frame,
                    // and ] takes precedence.
                    if (Input.GetKeyDown(KeyCode.RightBracket))
                    {
                        hookMessage = visual.CycleHookAnchorDebug(1);
                    }
                    else if (Input.GetKeyDown(KeyCode.LeftBracket))
                    {
                        hookMessage = visual.CycleHookAnchorDebug(-1);
                    }
                    else if (Input.GetKeyDown(KeyCode.RightControl))
                    {
                        hookMessage = visual.ToggleHookAnchorDebug();
                    }
                    // The frame is recorded only when an action returned text, so a call in which
                    // no key produced a message does not block a later call in the same frame.
                    if (!string.IsNullOrEmpty(hookMessage))
                    {
                        lastHookDebugFrame = Time.frameCount;
                        Player localPlayer = Player.m_localPlayer;
                        if (localPlayer)
                        {
                            localPlayer.Message(MessageHud.MessageType.Center, hookMessage);
                        }
                    }
                }
                // The readout is appended after hotkey handling, so it reflects any template
                // applied this frame.
                __result += BuildEditorHoverText(appearance, storage, visual);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Meat Rack appearance editor hover failed: " + ex.Message);
            }
        }

        private static string BuildEditorHoverText(MeatRackAppearance appearance, MeatRackStorage storage, MeatRackVisual visual)
        {
            // A null or empty assignment displays as "None".
            string assigned = string.IsNullOrEmpty(storage.AssignedPrefabName) ? "None" : MeatCatalog.DisplayName(storage.AssignedPrefabName);
            DynamicStorageMeatRackPlugin plugin = DynamicStorageMeatRackPlugin.Current;
            Container container = storage.Container;
            // The slot count is the container's width times height, with a floor of 1; for
            // example, 4 by 5 gives 20, and 0 by 5 gives 1. Without a container, it falls back to
            // the plugin's configured capacity, or to 20 when there is no plugin.
            int slots = container ? Mathf.Max(1, container.m_width * container.m_height) : (plugin != null ? plugin.StorageCapacity : 20);
            return "\n<color=#D66B5D><b>MEAT RACK CALIBRATION</b></color>\n" +
                "<color=#F0C8BE>Behaviour:</color> <color=#FFFFFF>" + appearance.CurrentBehaviour + "</color>\n" +
                "<color=#F0C8BE>Storage class:</color> <color=#FFFFFF>" + MeatCatalog.StorageClassDisplayName(storage.StorageClass) + "</color>\n" +
                "<color=#F0C8BE>Assigned (Single only):</color> <color=#FFFFFF>" + assigned + "</color>\n" +
                "<color=#F0C8BE>Stored meat:</color> <color=#FFFFFF>" + storage.StoredCount + " across " + storage.DistinctMeatCount + " type(s)</color>\n" +
                "<color=#F0C8BE>Rack scale:</color> <color=#FFFFFF>" + appearance.CurrentScaleMultiplier.ToString("0.###") + "</color>\n" +
                "<color=#F0C8BE>Rack visual height:</color> <color=#FFFFFF>" + appearance.CurrentHeightOffset.ToString("0.###") + "</color>\n" +
                "<color=#F0C8BE>Scale meat with rack:</color> <color=#FFFFFF>" + (appearance.CurrentScaleMeatWithRack ? "On" : "Off") + "</color>\n" +
                "<color=#F0C8BE>Looks full at (single):</color> <color=#FFFFFF>" + DynamicStorageMeatRackPlugin.LooksFullAtDisplayName(appearance.CurrentLooksFullAt) + "</color>\n" +
                "<color=#F0C8BE>Effective capacity:</color> <color=#FFFFFF>" + slots + " slots</color>\n" +
                "<color=#AAB4BC>Advanced meat/hook calibration is live while Calibration Tools are enabled; [R] snapshots it onto this rack.</color>" +
                (plugin != null && plugin.AdvancedHookDebugEnabled
                    ? "\n<color=#F0C8BE>Hook calibration:</color> <color=#FFFFFF>" + (visual ? visual.HookAnchorDebugLabel : "Unavailable") + "</color>\n<color=#FFD166><b>[ / ]</b></color> <color=#AAB4BC>Cycle selected meat-hook anchor</color>\n<color=#FFD166><b>Right Ctrl</b></color> <color=#AAB4BC>Toggle bright anchor orb</color>"
                    : string.Empty) +
                "\n<color=#FFD166><b>[R]</b></color> <color=#AAB4BC>Apply current rack template/behaviour to this placed rack</color>";
        }

    }
}
