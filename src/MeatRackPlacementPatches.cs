using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    internal static class MeatRackPlacementPatches
    {
        private static readonly FieldInfo PlacementGhostField =
            AccessTools.Field(typeof(Player), "m_placementGhost");

        /// <summary>
        /// Each hook is looked up and patched on its own; a missing game member is logged and
        /// only that part of placement support is skipped.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            MethodInfo setupGhost = AccessTools.Method(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
            if (setupGhost != null && PlacementGhostField != null)
            {
                harmony.Patch(setupGhost, postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(MeatRackPlacementPatches), nameof(SetupPlacementGhostPostfix))));
            }
            else
            {
                Jotunn.Logger.LogWarning("Player.SetupPlacementGhost or m_placementGhost not found; Meat Rack placement preview is unavailable.");
            }

            MethodInfo setCreator = AccessTools.Method(typeof(Piece), "SetCreator", new[] { typeof(long) });
            if (setCreator != null)
            {
                harmony.Patch(setCreator, postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(MeatRackPlacementPatches), nameof(SetCreatorPostfix))));
            }
            else
            {
                Jotunn.Logger.LogWarning("Piece.SetCreator(long) not found; new Meat Racks will not snapshot the placement template.");
            }
        }

        /// <summary>
        /// The ghost has no ZDO, so the template's scale and height are shown as a preview only.
        /// </summary>
        private static void SetupPlacementGhostPostfix(Player __instance)
        {
            DynamicStorageMeatRackPlugin plugin = DynamicStorageMeatRackPlugin.Current;
            GameObject ghost = __instance ? PlacementGhostField.GetValue(__instance) as GameObject : null;
            MeatRackAppearance appearance = ghost ? ghost.GetComponent<MeatRackAppearance>() : null;
            if (plugin == null || !appearance)
            {
                return;
            }

            MeatRackAppearanceTemplate template = plugin.GetAppearanceTemplate();
            appearance.ApplyPlacementPreview(template.RackScale, template.HeightOffset);
        }

        /// <summary>
        /// The game sets the creator only on a new placement, never when a saved piece loads, so
        /// this is where a new rack takes the current template and leaves the load envelope.
        /// </summary>
        private static void SetCreatorPostfix(Piece __instance)
        {
            if (!__instance)
            {
                return;
            }

            MeatRackAppearance appearance = __instance.GetComponent<MeatRackAppearance>();
            if (appearance)
            {
                appearance.SavePlacementDefaults();
            }

            MeatRackCapacity capacity = __instance.GetComponent<MeatRackCapacity>();
            if (capacity)
            {
                capacity.InitializeNewPlacement();
            }
        }
    }
}
