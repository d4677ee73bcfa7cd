/*
 * Stops items from entering an inventory that MeatRackStorage.ForInventory maps to a rack whenever
 * that rack's Allows check refuses them. Install attaches Harmony prefixes to named Inventory
 * overloads through PatchPrefix, and to every bool-returning InventoryGrid.DropItem, whose prefix
 * reads the grid's private inventory field by reflection. Each prefix returns true to let the game
 * method run, or false, with __result set to false where there is one, to skip it. Inventories
 * with no registered rack pass straight through. A refused move goes to RejectMoveAndRestore,
 * which returns the item to its source inventory or drops it in the world.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    // Restrict every supported transfer family.
    internal static class MeatRackInventoryPatches
    {
        /// <summary>
        /// Returns true only when all six Inventory hooks attach, and the &amp;= chain still tries
        /// every hook after one fails. The InventoryGrid guards do not affect the return value;
        /// their count is only logged.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return false;
            }

            bool installed = true;
            // Each overload is picked by its exact parameter types, so a changed signature makes
            // AccessTools return null and PatchPrefix report false. The string names the prefix
            // method in this class.
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }), "CanAddItemData");
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(GameObject), typeof(int) }), "CanAddPrefab");
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }), "AddItemData");
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }), "AddItemAt");
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }), "MoveItemToThisSimple");
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }), "MoveItemToThisAt");

            // DropItem overloads are found by scanning rather than by signature. Every instance
            // DropItem that returns bool gets the same prefix, which reads its arguments through
            // __args because the parameter lists may differ.
            int gridGuardCount = 0;
            MethodInfo gridPrefix = AccessTools.Method(typeof(MeatRackInventoryPatches), "InventoryGridDropItemPrefix");
            foreach (MethodInfo candidate in typeof(InventoryGrid).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!string.Equals(candidate.Name, "DropItem", StringComparison.Ordinal) || candidate.ReturnType != typeof(bool))
                {
                    continue;
                }
                // Each candidate is patched in its own try, so one overload that cannot be patched
                // does not stop the others.
                try
                {
                    harmony.Patch(candidate, prefix: new HarmonyMethod(gridPrefix));
                    gridGuardCount++;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Meat Rack early InventoryGrid.DropItem guard failed for " + candidate + ": " + ex.Message);
                }
            }
            if (gridGuardCount == 0)
            {
                Jotunn.Logger.LogWarning("Meat Rack could not install an early InventoryGrid.DropItem guard. Occupied-slot rejection may require late restoration; do not treat this build as item-safe.");
            }
            else
            {
                Jotunn.Logger.LogInfo("Meat Rack installed " + gridGuardCount + " early InventoryGrid.DropItem restriction guard(s).");
            }
            return installed;
        }

        /// <summary>
        /// Resolved once when the class initialises. If the grid has no such field this stays null
        /// and the grid prefix lets every drop through.
        /// </summary>
        private static readonly FieldInfo InventoryGridInventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");

        /// <summary>
        /// A false return skips the grid's drop handler, and __result false reports the drop as not
        /// done, so a refused item is turned away before the original method runs.
        /// </summary>
        private static bool InventoryGridDropItemPrefix(InventoryGrid __instance, object[] __args, ref bool __result)
        {
            if (__instance == null || InventoryGridInventoryField == null)
            {
                return true;
            }
            Inventory inventory;
            // Any failure to read the field falls back to running the original method rather than
            // blocking the drop.
            try
            {
                inventory = InventoryGridInventoryField.GetValue(__instance) as Inventory;
            }
            catch
            {
                return true;
            }

            MeatRackStorage storage = MeatRackStorage.ForInventory(inventory);
            if (!storage)
            {
                return true;
            }

            // Arguments are scanned in order, and the scan stops at the first ItemData, which is
            // taken as the dropped item. So only arguments before that item are compared against
            // the rack's own inventory.
            ItemDrop.ItemData item = null;
            if (__args != null)
            {
                foreach (object argument in __args)
                {
                    // A drag inside the same rack brings nothing in, so it is always allowed.
                    if (ReferenceEquals(argument, inventory))
                    {
                        return true;
                    }
                    item = argument as ItemDrop.ItemData;
                    if (item != null)
                    {
                        break;
                    }
                }
            }
            // If no ItemData argument was found there is nothing to judge, and the game handles
            // the drop.
            if (item == null || storage.Allows(item))
            {
                return true;
            }

            storage.NotifyRejected(MeatCatalog.PrefabName(item));
            __result = false;
            return false;
        }

        /// <summary>
        /// Looks up the prefix by name in this class. A null target or an exception from Patch is
        /// logged and returns false, so one missing hook does not stop Install from trying the
        /// rest.
        /// </summary>
        private static bool PatchPrefix(Harmony harmony, MethodBase target, string prefixName)
        {
            if (target == null)
            {
                Jotunn.Logger.LogWarning("A Meat Rack inventory restriction hook was not found in this Valheim build.");
                return false;
            }

            MethodInfo prefix = AccessTools.Method(typeof(MeatRackInventoryPatches), prefixName);
            try
            {
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Meat Rack restriction hook failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike the AddItem prefixes, the two CanAddItem prefixes refuse without calling
        /// NotifyRejected.
        /// </summary>
        private static bool CanAddItemData(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            MeatRackStorage storage = MeatRackStorage.ForInventory(__instance);
            if (!storage || storage.Allows(item))
            {
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// AllowsPrefab(GameObject) returns false for a null prefab, so a rack answers no when
        /// asked about a null prefab.
        /// </summary>
        private static bool CanAddPrefab(Inventory __instance, GameObject prefab, ref bool __result)
        {
            MeatRackStorage storage = MeatRackStorage.ForInventory(__instance);
            if (!storage || storage.AllowsPrefab(prefab))
            {
                return true;
            }
            __result = false;
            return false;
        }

        private static bool AddItemData(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            MeatRackStorage storage = MeatRackStorage.ForInventory(__instance);
            if (!storage || storage.Allows(item))
            {
                return true;
            }
            storage.NotifyRejected(MeatCatalog.PrefabName(item));
            __result = false;
            return false;
        }

        /// <summary>
        /// Harmony binds prefix parameters by name, so only the item parameter of the five-argument
        /// AddItem is taken. The position and slot arguments do not affect the decision.
        /// </summary>
        private static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            MeatRackStorage storage = MeatRackStorage.ForInventory(__instance);
            if (!storage || storage.Allows(item))
            {
                return true;
            }
            storage.NotifyRejected(MeatCatalog.PrefabName(item));
            __result = false;
            return false;
        }

        /// <summary>
        /// A move from the rack into itself is always let through. The original has no result to
        /// set when refused, so the item goes to RejectMoveAndRestore, which acts only if the item
        /// is no longer in its source.
        /// </summary>
        private static bool MoveItemToThisSimple(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            MeatRackStorage storage = MeatRackStorage.ForInventory(__instance);
            if (storage == null || ReferenceEquals(fromInventory, __instance) || storage.Allows(item))
            {
                return true;
            }
            RejectMoveAndRestore(storage, fromInventory, item);
            return false;
        }

        /// <summary>
        /// Applies the same rule as MoveItemToThisSimple; the target grid position plays no part.
        /// </summary>
        private static bool MoveItemToThisAt(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            MeatRackStorage storage = MeatRackStorage.ForInventory(__instance);
            if (storage == null || ReferenceEquals(fromInventory, __instance) || storage.Allows(item))
            {
                return true;
            }
            RejectMoveAndRestore(storage, fromInventory, item);
            return false;
        }

        /// <summary>
        /// Steps, in order: show the rejection message, do nothing if the item is still in its
        /// source, try to re-add it to the source, then try to drop it in the world. If every step
        /// fails, only a critical error is logged and the item object is left untouched.
        /// </summary>
        private static void RejectMoveAndRestore(MeatRackStorage storage, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (storage)
            {
                storage.NotifyRejected(MeatCatalog.PrefabName(item));
            }
            if (item == null)
            {
                return;
            }

            // The check is by reference: the item is still in the source when the move was refused
            // before anything was taken out.
            if (ContainsReference(fromInventory, item))
            {
                return;
            }

            if (fromInventory != null)
            {
                try
                {
                    // CanAddItem is checked before AddItem, so a full source inventory falls
                    // through to the world drop instead of a partial add.
                    if (fromInventory.CanAddItem(item, item.m_stack) && fromInventory.AddItem(item))
                    {
                        Jotunn.Logger.LogInfo("Rejected incompatible Meat Rack transfer and restored '" + MeatCatalog.PrefabName(item) + "' to the source inventory.");
                        return;
                    }
                    // A false AddItem still counts as restored if the same item reference ended up
                    // in the source.
                    if (ContainsReference(fromInventory, item))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Rejected Meat Rack transfer could not restore to the source inventory: " + ex);
                }
            }

            try
            {
                // A world drop needs a positive stack and a drop prefab. The drop point is one
                // unit ahead of and above the local player, else one unit above the rack, else the
                // world origin.
                if (item.m_stack > 0 && item.m_dropPrefab)
                {
                    Player player = Player.m_localPlayer;
                    Vector3 position = player
                        ? player.transform.position + player.transform.forward + Vector3.up
                        : (storage ? storage.transform.position + Vector3.up : Vector3.zero);
                    if (ItemDrop.DropItem(item, item.m_stack, position, Quaternion.identity))
                    {
                        Jotunn.Logger.LogWarning("Rejected incompatible Meat Rack transfer; dropped '" + MeatCatalog.PrefabName(item) + "' beside the player because its source inventory was full.");
                        if (player)
                        {
                            player.Message(MessageHud.MessageType.Center, "Inventory full: rejected item dropped nearby.");
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Rejected Meat Rack transfer could not drop the item: " + ex);
            }

            // Never destroy the item merely to enforce a rack restriction.
            Jotunn.Logger.LogError("CRITICAL: rejected Meat Rack transfer could not restore or drop '" + MeatCatalog.PrefabName(item) + "'.");
        }

        /// <summary>
        /// Matches by reference identity only, so another stack of the same meat in the inventory
        /// does not count.
        /// </summary>
        private static bool ContainsReference(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null)
            {
                return false;
            }
            var items = inventory.GetAllItems();
            if (items == null)
            {
                return false;
            }
            foreach (var candidate in items)
            {
                if (ReferenceEquals(candidate, item))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
