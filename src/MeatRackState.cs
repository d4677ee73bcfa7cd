/*
 * Defines small immutable records for meat display data and a static Harmony patch set that makes
 * the rack build piece appear only after the local player knows at least one supported meat.
 * RegisterPiece stores the rack piece in shared static state, and every hook does nothing until
 * that piece is set. When the build table opens, the SetPlaceMode prefix adds the rack's category.
 * The UpdateAvailable postfix strips the rack from the table's lists and re-adds it only once meat
 * is known. AddKnownItem hooks detect the first meat discovery and force a rebuild, and the
 * SetSelectedPiece postfix keeps the placement ghost in step with a rack selection.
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
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMeatRack {
    /// <summary>
    /// Immutable per-meat display settings; the anchor offsets and the three variance values
    /// default to zero, so a caller passing only the first eight arguments gets no offset and no
    /// random variation.
    /// </summary>
    internal readonly struct MeatVisualTuning {
        internal readonly float Scale;
        internal readonly float LengthScale;
        internal readonly float WidthScale;
        internal readonly float ThicknessScale;
        internal readonly float RotationX;
        internal readonly float RotationY;
        internal readonly float RotationZ;
        internal readonly float HeightOffset;
        internal readonly float AnchorOffsetX;
        internal readonly float AnchorOffsetY;
        internal readonly float AnchorOffsetZ;
        internal readonly float RotationVarianceY;
        internal readonly float HeightAnchorVariance;
        internal readonly float ScaleVariance;

        internal MeatVisualTuning(
            float scale,
            float lengthScale,
            float widthScale,
            float thicknessScale,
            float rotationX,
            float rotationY,
            float rotationZ,
            float heightOffset,
            float anchorOffsetX = 0f,
            float anchorOffsetY = 0f,
            float anchorOffsetZ = 0f,
            float rotationVarianceY = 0f,
            float heightAnchorVariance = 0f,
            float scaleVariance = 0f)
        {
            Scale = scale;
            LengthScale = lengthScale;
            WidthScale = widthScale;
            ThicknessScale = thicknessScale;
            RotationX = rotationX;
            RotationY = rotationY;
            RotationZ = rotationZ;
            HeightOffset = heightOffset;
            AnchorOffsetX = anchorOffsetX;
            AnchorOffsetY = anchorOffsetY;
            AnchorOffsetZ = anchorOffsetZ;
            RotationVarianceY = rotationVarianceY;
            HeightAnchorVariance = heightAnchorVariance;
            ScaleVariance = scaleVariance;
        }
    }

    /// <summary>
    /// Pairs a meat prefab name with a stack count.
    /// </summary>
    internal readonly struct MeatCountEntry {
        internal readonly string PrefabName;
        internal readonly int Count;

        internal MeatCountEntry(string prefabName, int count) {
            PrefabName = prefabName;
            Count = count;
        }
    }

    /// <summary>
    /// Pairs a hook position index with the meat prefab name shown there.
    /// </summary>
    internal readonly struct MeatDisplaySlot {
        internal readonly int HookIndex;
        internal readonly string PrefabName;

        internal MeatDisplaySlot(int hookIndex, string prefabName) {
            HookIndex = hookIndex;
            PrefabName = prefabName;
        }
    }

    internal static class MeatRackUnlocks {
        /// <summary>
        /// Shared by every hook below; while it is null each hook returns without changing
        /// anything, so RegisterPiece must be called for the gating to take effect.
        /// </summary>
        private static Piece rackPiece;
        /// <summary>
        /// One-shot flags so a repeating failure logs a single warning rather than one per call.
        /// </summary>
        private static bool categoryWarningLogged;
        private static bool selectionWarningLogged;
        /// <summary>
        /// Reflection handles are resolved once when the class is first used. Any of them can be
        /// null if the member is not found, so every later use checks for null or uses a
        /// null-conditional call.
        /// </summary>
        private static readonly FieldInfo AvailableByCategoryField =
            AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");
        private static readonly MethodInfo UpdateAvailablePiecesMethod =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);
        private static readonly FieldInfo BuildPiecesField =
            AccessTools.Field(typeof(Player), "m_buildPieces");
        private static readonly FieldInfo PlacementGhostField =
            AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly MethodInfo SetupPlacementGhostMethod =
            AccessTools.Method(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);

        /// <summary>
        /// Patches four game methods. A missing target skips only that patch; the three later
        /// lookups log a warning when not found, but the SetPlaceMode lookup does not.
        /// </summary>
        internal static void Install(Harmony harmony) {
            if (harmony == null) {
                return;
            }

            MethodInfo setPlaceModeMethod =
                AccessTools.Method(typeof(Player), "SetPlaceMode");
            if (setPlaceModeMethod != null) {
                HarmonyMethod placeModePrefix = new HarmonyMethod(AccessTools.Method(
                    typeof(MeatRackUnlocks), nameof(PrepareRackCategory)));
                // Runs this prefix ahead of other patches' prefixes on SetPlaceMode, so the table
                // already has the rack's category before they see it.
                placeModePrefix.priority = Priority.First;
                harmony.Patch(
                    setPlaceModeMethod,
                    prefix: placeModePrefix);
            }

            MethodInfo addKnownItemMethod = AccessTools.Method(
                typeof(Player),
                "AddKnownItem",
                new[] { typeof(ItemDrop.ItemData) });
            if (addKnownItemMethod != null) {
                harmony.Patch(
                    addKnownItemMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(MeatRackUnlocks), nameof(AddKnownItemPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(MeatRackUnlocks), nameof(AddKnownItemPostfix))));
            } else {
                Jotunn.Logger.LogWarning(
                    "Could not install Meat Rack discovery hook: Player.AddKnownItem(ItemData) was not found.");
            }

            MethodInfo updateAvailableMethod = AccessTools.Method(
                typeof(PieceTable),
                "UpdateAvailable",
                new[] { typeof(HashSet<string>), typeof(Player), typeof(bool), typeof(bool) });
            if (updateAvailableMethod != null) {
                harmony.Patch(
                    updateAvailableMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(MeatRackUnlocks),
                        nameof(PieceTableUpdateAvailablePostfix))));
            } else {
                Jotunn.Logger.LogWarning(
                    "Could not install Meat Rack build-menu discovery hook: PieceTable.UpdateAvailable was not found.");
            }

            MethodInfo setSelectedPieceMethod = AccessTools.Method(
                typeof(Player),
                "SetSelectedPiece",
                new[] { typeof(Vector2Int) });
            if (setSelectedPieceMethod != null) {
                harmony.Patch(
                    setSelectedPieceMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(MeatRackUnlocks),
                        nameof(EnsureRackSelectionGhost))));
                // Returns early so the selection-hook warning below is logged only when
                // SetSelectedPiece was not found.
                return;
            }

            Jotunn.Logger.LogWarning(
                "Could not install Meat Rack placement selection hook.");
        }

        internal static void RegisterPiece(Piece piece) {
            rackPiece = piece;
        }

        /// <summary>
        /// __0 is SetPlaceMode's first argument, the table being opened. The category is added only
        /// for the local player and only when that table actually holds the rack piece.
        /// </summary>
        static void PrepareRackCategory(Player __instance, PieceTable __0) {
            try {
                if (__instance == null
                    || __instance != Player.m_localPlayer
                    || rackPiece == null
                    || __0 == null
                    || __0.m_pieces == null
                    || __0.m_categories == null
                    || __0.m_categoryLabels == null
                    || !__0.m_pieces.Contains(rackPiece.gameObject)) {
                    return;
                }

                // Skipping an existing category keeps it from being listed twice on repeated
                // opens.
                if (__0.m_categories.Contains(rackPiece.m_category)) {
                    return;
                }

                // The category and its label are appended together so the two lists stay
                // index-aligned.
                __0.m_categories.Add(rackPiece.m_category);
                __0.m_categoryLabels.Add("$jotunn_cat_dynamic_storage");
            } catch (Exception e) {
                if (categoryWarningLogged) {
                    return;
                }

                categoryWarningLogged = true;
                Jotunn.Logger.LogWarning(
                    "Meat Rack build category setup skipped: " + e.Message);
            }
        }

        static void AddKnownItemPrefix(
            Player __instance,
            ItemDrop.ItemData item,
            ref bool __state) {
            // __state carries to the postfix whether any supported meat was already known before
            // this AddKnownItem call.
            __state = false;
            if (__instance == null || __instance != Player.m_localPlayer || item == null) {
                return;
            }

            if (!MeatCatalog.IsSupported(MeatCatalog.PrefabName(item))) {
                return;
            }

            __state = MeatCatalog.IsAnySupportedMeatKnown(__instance);
        }

        static void AddKnownItemPostfix(
            Player __instance,
            ItemDrop.ItemData item,
            bool __state) {
            if (__instance == null || __instance != Player.m_localPlayer || item == null) {
                return;
            }

            if (!MeatCatalog.IsSupported(MeatCatalog.PrefabName(item))) {
                return;
            }

            // Acts only on the false-to-true transition. For the first supported meat, the prefix
            // records false and the check now returns true, so the list is rebuilt and the message
            // is shown. For any later meat the prefix already recorded true, so nothing happens.
            if (__state || !MeatCatalog.IsAnySupportedMeatKnown(__instance)) {
                return;
            }

            RefreshBuildPieces(__instance);
            if (rackPiece != null) {
                __instance.Message(
                    MessageHud.MessageType.Center,
                    "New build piece: " + rackPiece.m_name);
            }
        }

        /// <summary>
        /// __1 is UpdateAvailable's second argument, the player the table is being evaluated for.
        /// </summary>
        static void PieceTableUpdateAvailablePostfix(PieceTable __instance,
                                                     Player __1) {
            Player player = __1;
            if (__instance == null || player == null
                || player != Player.m_localPlayer
                || rackPiece == null
                || rackPiece.gameObject == null) {
                return;
            }

            if (!__instance.m_pieces.Contains(rackPiece.gameObject)) {
                return;
            }

            // The per-category lists are private and read through reflection; if that read fails,
            // the error is swallowed and only the flat lists are adjusted.
            List<List<Piece>> byCategory = null;
            if (AvailableByCategoryField != null) {
                try {
                    byCategory = AvailableByCategoryField.GetValue(__instance)
                        as List<List<Piece>>;
                } catch {
                }
            }

            // The rack is removed unconditionally first so it stays hidden while no meat is known,
            // whatever the original method decided, and so the re-add below does not create a
            // duplicate.
            __instance.m_availablePieces.Remove(rackPiece);
            __instance.m_enabledPieces.Remove(rackPiece);
            if (byCategory != null) {
                foreach (List<Piece> pieces in byCategory) {
                    if (pieces != null) {
                        pieces.Remove(rackPiece);
                    }
                }
            }

            if (!MeatCatalog.IsAnySupportedMeatKnown(player)) {
                return;
            }

            __instance.m_availablePieces.Add(rackPiece);
            __instance.m_enabledPieces.Add(rackPiece);
            if (byCategory == null) {
                return;
            }

            // The category enum value indexes the per-category list. An out-of-range value leaves
            // the rack in the flat lists but absent from every category tab.
            int categoryIndex = (int)rackPiece.m_category;
            if (categoryIndex < 0 || categoryIndex >= byCategory.Count) {
                return;
            }

            List<Piece> pieceList = byCategory[categoryIndex];
            if (pieceList != null && !pieceList.Contains(rackPiece)) {
                pieceList.Add(rackPiece);
            }
        }

        /// <summary>
        /// After a build-menu selection at grid position __0, makes sure that choosing the rack
        /// leaves both the table's selection and the player's placement ghost pointing at it.
        /// </summary>
        static void EnsureRackSelectionGhost(Player __instance, Vector2Int __0) {
            if (__instance == null || __instance != Player.m_localPlayer || rackPiece == null) {
                return;
            }

            try {
                PieceTable pieceTable =
                    BuildPiecesField?.GetValue(__instance) as PieceTable;
                if (pieceTable == null || pieceTable.GetPiece(__0) != rackPiece) {
                    return;
                }

                // The table's own selection is forced to match, since the ghost setup below is
                // only reached when GetSelectedPiece returns the rack.
                if (pieceTable.GetSelectedIndex() != __0) {
                    pieceTable.SetSelected(__0);
                }

                if (pieceTable.GetSelectedPiece() != rackPiece) {
                    return;
                }

                GameObject ghost =
                    PlacementGhostField?.GetValue(__instance) as GameObject;
                // An existing ghost whose name already equals the rack prefab's name is kept,
                // avoiding a needless rebuild.
                if (ghost != null && ghost.name == rackPiece.gameObject.name) {
                    return;
                }

                // Rebuilds the ghost from the current selection through the private setup method.
                SetupPlacementGhostMethod?.Invoke(__instance, null);
            } catch (Exception e) {
                if (selectionWarningLogged) {
                    return;
                }

                selectionWarningLogged = true;
                Jotunn.Logger.LogWarning(
                    "Meat Rack placement selection could not be refreshed: "
                    + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Recomputes the player's available build pieces by invoking the private
        /// UpdateAvailablePiecesList; unlike the once-only warnings above, a failure here is logged
        /// on every call.
        /// </summary>
        static void RefreshBuildPieces(Player player) {
            if (player == null || UpdateAvailablePiecesMethod == null) {
                return;
            }

            try {
                UpdateAvailablePiecesMethod.Invoke(player, null);
            } catch (Exception e) {
                Jotunn.Logger.LogWarning(
                    "Could not refresh Meat Rack discovery list: "
                    + e.GetBaseException().Message);
            }
        }
    }
}
