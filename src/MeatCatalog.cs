/*
 * Builds a catalogue of target meat and fish prefabs and answers lookups against it. Initialize
 * clears both tables and probes each built-in candidate through PrefabManager. It then parses two
 * comma-separated lists of extra prefab ids, one raw and one cooked, and probes the custom ids
 * that survive. Lookups normalize a name by stripping a trailing "(Clone)" and trimming. Most then
 * consult the found entries, then the built-ins, then the custom entries. Until Initialize runs,
 * the found table is empty, so IsSupported and GetPrefab return false or null.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

// The meat/fish catalogue the mod runs on: every target prefab with its
// storage class (raw or cooked), the discovery that only enables findable
// prefabs, and the storage-class lookups built on it.
namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Immutable record for one target prefab. The Raw helper sets CalibrationPrefabName to the
    /// prefab's own name, and custom entries do the same. Built-in cooked meats name their raw
    /// counterpart instead.
    /// </summary>
    internal sealed class MeatDefinition
    {
        internal readonly string PrefabName;
        internal readonly string DisplayName;
        internal readonly MeatStorageClass StorageClass;
        internal readonly string CalibrationPrefabName;

        internal MeatDefinition(string prefabName, string displayName, MeatStorageClass storageClass, string calibrationPrefabName)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            StorageClass = storageClass;
            CalibrationPrefabName = calibrationPrefabName;
        }
    }

    internal static class MeatCatalog
    {
        /// <summary>
        /// Index bound for LegacyCalibrationDefinitions: the first 15 entries of
        /// CalibrationCandidates, RawMeat through SealBlubber. Reordering that array changes which
        /// entries legacy data maps to.
        /// </summary>
        private const int LegacyCalibrationCount = 15;
        /// <summary>
        /// Unity names instantiated copies "&lt;prefab&gt;(Clone)", so this suffix is removed to
        /// match instance names against prefab names.
        /// </summary>
        private const string CloneSuffix = "(Clone)";

        /// <summary>
        /// Counts the 46 built-ins plus the custom ids that passed AddConfigured, whether or not
        /// they were found; with two accepted custom ids this is 48.
        /// </summary>
        internal static int CandidateCount => Candidates.Length + Configured.Count;
        /// <summary>
        /// FoundCount and SupportedCount both report the same table size.
        /// </summary>
        internal static int FoundCount => Found.Count;
        internal static int SupportedCount => Found.Count;
        /// <summary>
        /// Yields the 31 calibration entries. Built-in cooked meats and custom entries are not
        /// among them.
        /// </summary>
        internal static IEnumerable<MeatDefinition> CalibrationDefinitions => CalibrationCandidates;

        // Legacy saves used the first calibration slots, up to Seal Blubber.
        internal static IEnumerable<MeatDefinition> LegacyCalibrationDefinitions
        {
            // Lazily yields CalibrationCandidates[0] through [14] by index.
            get
            {
                for (var i = 0; i < LegacyCalibrationCount; i++)
                    yield return CalibrationCandidates[i];
            }
        }
        /// <summary>
        /// Built-ins only, found or not; custom entries are excluded.
        /// </summary>
        internal static IEnumerable<MeatDefinition> AllDefinitions => Candidates;
        /// <summary>
        /// Every found entry, including found custom ones.
        /// </summary>
        internal static IEnumerable<MeatDefinition> AvailableDefinitions => Found.Values;

        /// <summary>
        /// Does not normalize its argument, so "Foo(Clone)" is false even when "Foo" was
        /// configured. A configured id counts whether or not its prefab was found.
        /// </summary>
        internal static bool IsConfigured(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) &&
                   Configured.ContainsKey(prefabName);
        }

        /// <summary>
        /// Safe to call again: both tables are cleared first, so each call rebuilds the catalogue
        /// from the current prefab registry and lists. The empty defaults add no custom entries.
        /// </summary>
        internal static void Initialize(string additionalRaw = "", string additionalCooked = "")
        {
            Found.Clear();
            Configured.Clear();

            foreach (var candidate in Candidates)
            {
                TryEnable(candidate);
            }

            var rawConfigured = ParseConfiguredIds(additionalRaw);
            var cookedConfigured = ParseConfiguredIds(additionalCooked);
            // An id present in both lists is dropped from both. For example, "Foo" in raw and
            // cooked gives no entry for Foo, and the warning is logged once, from this loop.
            foreach (var prefab in rawConfigured)
            {
                if (cookedConfigured.Contains(prefab))
                {
                    Jotunn.Logger.LogWarning(
                        $"Custom prefab is in both raw and cooked lists and will be ignored: {prefab}");
                    continue;
                }
                AddConfigured(prefab, MeatStorageClass.Raw);
            }

            foreach (var prefab in cookedConfigured)
            {
                // Skipped silently here, since the raw loop already warned about this id.
                if (rawConfigured.Contains(prefab))
                    continue;
                AddConfigured(prefab, MeatStorageClass.Cooked);
            }

            // Custom ids are probed only after both lists are merged. An id whose prefab is
            // missing stays in Configured, so IsAnyTargetMeat and StorageClassOf still know it,
            // but IsSupported does not.
            foreach (var candidate in Configured.Values)
            {
                TryEnable(candidate);
            }

            Jotunn.Logger.LogInfo(
                $"Meat catalogue initialized: {Found.Count}/{CandidateCount} target raw/cooked meat and fish prefabs found and enabled.");
        }

        /// <summary>
        /// Adds the candidate to Found only if its prefab exists and carries an ItemDrop. Any
        /// exception is logged and swallowed, so one bad prefab does not abort Initialize.
        /// </summary>
        private static void TryEnable(MeatDefinition candidate)
        {
            try
            {
                var prefab = PrefabManager.Instance.GetPrefab(candidate.PrefabName);
                // These checks use Unity's overloaded truthiness, so destroyed objects count as
                // missing just like null ones.
                if (!prefab || !prefab.GetComponent<ItemDrop>())
                {
                    Jotunn.Logger.LogWarning($"Meat/fish prefab unavailable or not an ItemDrop: {candidate.PrefabName}");
                    return;
                }

                // Keyed by prefab name. Built-in and custom names cannot collide, because
                // AddConfigured rejects built-in names.
                Found[candidate.PrefabName] = candidate;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Skipping meat/fish prefab {candidate.PrefabName}: {e.Message}");
            }
        }

        /// <summary>
        /// Splits on commas, normalizes each part and drops empty ones, matching case-sensitively.
        /// For example, " Foo , Bar(Clone),,Foo" gives {Foo, Bar}. The suffix is only removed when
        /// it is the very last text, before trimming.
        /// </summary>
        private static HashSet<string> ParseConfiguredIds(string csv)
        {
            var values = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(csv))
                return values;

            foreach (var part in csv.Split(','))
            {
                var prefab = NormalizePrefabName(part);
                if (!string.IsNullOrEmpty(prefab))
                    values.Add(prefab);
            }

            return values;
        }

        /// <summary>
        /// A custom list cannot override a built-in. Its storage class, display name and
        /// calibration prefab stay as defined in Candidates. Custom entries use the id itself as
        /// both display name and calibration prefab.
        /// </summary>
        private static void AddConfigured(string prefabName, MeatStorageClass storageClass)
        {
            if (FindBuiltIn(prefabName) != null)
            {
                Jotunn.Logger.LogWarning(
                    $"Custom meat list ignores built-in prefab: {prefabName}");
                return;
            }

            Configured[prefabName] = new MeatDefinition(
                prefabName,
                prefabName,
                storageClass,
                prefabName);
        }

        /// <summary>
        /// Linear ordinal scan of Candidates; returns the first exact match or null.
        /// </summary>
        private static MeatDefinition? FindBuiltIn(string prefabName)
        {
            foreach (var candidate in Candidates)
            {
                if (string.Equals(
                        candidate.PrefabName,
                        prefabName,
                        StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        internal static bool IsSupported(string prefabName)
        {
            // Normalizing lets callers pass instance names such as "RawMeat(Clone)".
            prefabName = NormalizePrefabName(prefabName);
            return !string.IsNullOrEmpty(prefabName) && Found.ContainsKey(prefabName);
        }

        // True for any built-in or configured target, whether or not it was found.
        internal static bool IsAnyTargetMeat(string? prefabName)
        {
            // Unlike IsSupported, this does not require the prefab to have been found.
            prefabName = NormalizePrefabName(prefabName);
            if (string.IsNullOrEmpty(prefabName))
                return false;

            return FindBuiltIn(prefabName) != null ||
                   Configured.ContainsKey(prefabName);
        }

        /// <summary>
        /// Resolves in order: found entry, built-in, custom, then Unassigned. For example,
        /// "CookedMeat(Clone)" becomes "CookedMeat" and gives Cooked even if that prefab was not
        /// found.
        /// </summary>
        internal static MeatStorageClass StorageClassOf(string? prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            if (!string.IsNullOrEmpty(prefabName) && Found.TryGetValue(prefabName, out var found))
            {
                return found.StorageClass;
            }

            foreach (var candidate in Candidates)
            {
                if (string.Equals(candidate.PrefabName, prefabName, StringComparison.Ordinal))
                    return candidate.StorageClass;
            }

            // The null check is needed because Dictionary.TryGetValue throws on a null key. The
            // built-in loop above simply finds no match for null.
            if (prefabName != null && Configured.TryGetValue(prefabName, out var custom))
                return custom.StorageClass;

            return MeatStorageClass.Unassigned;
        }

        /// <summary>
        /// Same lookup order as StorageClassOf, but an unknown name falls back to the normalized
        /// name itself. For example, "CookedWolfMeat" gives "WolfMeat", "FishCooked" gives
        /// "FishCooked", "Unknown" gives "Unknown", and null or "" gives null.
        /// </summary>
        internal static string CalibrationPrefabName(string? prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            if (!string.IsNullOrEmpty(prefabName) && Found.TryGetValue(prefabName, out var found))
            {
                return found.CalibrationPrefabName;
            }

            foreach (var candidate in Candidates)
            {
                if (string.Equals(candidate.PrefabName, prefabName, StringComparison.Ordinal))
                    return candidate.CalibrationPrefabName;
            }

            if (prefabName != null && Configured.TryGetValue(prefabName, out var custom))
                return custom.CalibrationPrefabName;

            return prefabName;
        }

        /// <summary>
        /// Reads each found prefab's shared item name and asks the player whether that material is
        /// known, returning at the first match. The result is false for a missing or destroyed
        /// player, or when nothing was found.
        /// </summary>
        internal static bool IsAnySupportedMeatKnown(Player player)
        {
            if (!player)
                return false;
            foreach (var candidate in Found.Values)
            {
                var prefab = PrefabManager.Instance.GetPrefab(candidate.PrefabName);
                var itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                var itemName = itemDrop != null ? itemDrop.m_itemData?.m_shared?.m_name : null;
                if (!string.IsNullOrEmpty(itemName) && player.IsMaterialKnown(itemName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same lookup order as above. An unknown name is returned in its normalized form, and null
        /// or empty input gives null.
        /// </summary>
        internal static string DisplayName(string? prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            if (!string.IsNullOrEmpty(prefabName) && Found.TryGetValue(prefabName, out var found))
                return found.DisplayName;

            foreach (var candidate in Candidates)
            {
                if (string.Equals(candidate.PrefabName, prefabName, StringComparison.Ordinal))
                    return candidate.DisplayName;
            }

            if (prefabName != null && Configured.TryGetValue(prefabName, out var custom))
                return custom.DisplayName;

            return prefabName;
        }

        internal static string StorageClassDisplayName(MeatStorageClass storageClass)
        {
            switch (storageClass)
            {
                case MeatStorageClass.Raw:
                    return "raw meat or fish";
                case MeatStorageClass.Cooked:
                    return "cooked meat or fish";
                default:
                    return "unassigned";
            }
        }

        /// <summary>
        /// Returns a prefab only for found entries, so a custom id whose prefab was missing gives
        /// null here.
        /// </summary>
        internal static GameObject? GetPrefab(string? prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            if (!IsSupported(prefabName))
                return null;

            return PrefabManager.Instance.GetPrefab(prefabName);
        }

        /// <summary>
        /// Uses the item's drop prefab name rather than its display name. It gives null when the
        /// item is null or has no live drop prefab.
        /// </summary>
        internal static string? PrefabName(ItemDrop.ItemData? item)
        {
            if (item == null || !item.m_dropPrefab)
                return null;

            return NormalizePrefabName(item.m_dropPrefab.name);
        }

        /// <summary>
        /// Empty input gives null, while whitespace-only input trims to an empty string.
        /// "Foo(Clone)" gives "Foo".
        /// </summary>
        internal static string? NormalizePrefabName(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            if (value.EndsWith(CloneSuffix, StringComparison.Ordinal))
                value = value.Substring(0, value.Length - CloneSuffix.Length);

            return value.Trim();
        }

        /// <summary>
        /// Raw entries are their own calibration prefab.
        /// </summary>
        private static MeatDefinition Raw(string prefabName, string displayName)
            => new MeatDefinition(prefabName, displayName, MeatStorageClass.Raw, prefabName);

        /// <summary>
        /// Cooked entries take an explicit calibration prefab.
        /// </summary>
        private static MeatDefinition Cooked(string prefabName, string displayName, string calibrationPrefabName)
            => new MeatDefinition(prefabName, displayName, MeatStorageClass.Cooked, calibrationPrefabName);

        /// <summary>
        /// 31 entries: the 29 raw entries in the same order as Candidates, then two cooked fish.
        /// Their order fixes the legacy slots.
        /// </summary>
        private static readonly MeatDefinition[] CalibrationCandidates = new MeatDefinition[] {
            Raw("RawMeat", "Boar Meat"),
            Raw("DeerMeat", "Deer Meat"),
            Raw("NeckTail", "Neck Tail"),
            Raw("BjornMeat", "Bear Meat"),
            Raw("SerpentMeat", "Serpent Meat"),
            Raw("WolfMeat", "Wolf Meat"),
            Raw("LoxMeat", "Lox Meat"),
            Raw("ChickenMeat", "Chicken Meat"),
            Raw("HareMeat", "Hare Meat"),
            Raw("BugMeat", "Seeker Meat"),
            Raw("AsksvinMeat", "Asksvin Tail"),
            Raw("VoltureMeat", "Volture Meat"),
            Raw("BoneMawSerpentMeat", "Bonemaw Meat"),
            Raw("MooseMeat", "Moose Meat"),
            Raw("SealBlubber", "Seal Blubber"),
            Raw("FishRaw", "Raw Fish"),
            Raw("FishAnglerRaw", "Raw Anglerfish"),
            Raw("Fish1", "Perch"),
            Raw("Fish2", "Pike"),
            Raw("Fish3", "Tuna"),
            Raw("Fish4_cave", "Tetra"),
            Raw("Fish5", "Trollfish"),
            Raw("Fish6", "Giant Herring"),
            Raw("Fish7", "Grouper"),
            Raw("Fish8", "Coral Cod"),
            Raw("Fish9", "Anglerfish"),
            Raw("Fish10", "Northern Salmon"),
            Raw("Fish11", "Magmafish"),
            Raw("Fish12", "Pufferfish"),
            Cooked("FishCooked", "Cooked Fish", "FishCooked"),
            Cooked("SmokedFish", "Smoked Fish", "SmokedFish")
        };

        /// <summary>
        /// 46 built-in targets: 29 raw and 17 cooked. Each cooked meat names its raw counterpart as
        /// its calibration prefab, while both cooked fish entries name themselves.
        /// </summary>
        private static readonly MeatDefinition[] Candidates = new MeatDefinition[] {
            Raw("RawMeat", "Boar Meat"),
            Raw("DeerMeat", "Deer Meat"),
            Raw("NeckTail", "Neck Tail"),
            Raw("BjornMeat", "Bear Meat"),
            Raw("SerpentMeat", "Serpent Meat"),
            Raw("WolfMeat", "Wolf Meat"),
            Raw("LoxMeat", "Lox Meat"),
            Raw("ChickenMeat", "Chicken Meat"),
            Raw("HareMeat", "Hare Meat"),
            Raw("BugMeat", "Seeker Meat"),
            Raw("AsksvinMeat", "Asksvin Tail"),
            Raw("VoltureMeat", "Volture Meat"),
            Raw("BoneMawSerpentMeat", "Bonemaw Meat"),
            Raw("MooseMeat", "Moose Meat"),
            Raw("SealBlubber", "Seal Blubber"),
            Raw("FishRaw", "Raw Fish"),
            Raw("FishAnglerRaw", "Raw Anglerfish"),
            Raw("Fish1", "Perch"),
            Raw("Fish2", "Pike"),
            Raw("Fish3", "Tuna"),
            Raw("Fish4_cave", "Tetra"),
            Raw("Fish5", "Trollfish"),
            Raw("Fish6", "Giant Herring"),
            Raw("Fish7", "Grouper"),
            Raw("Fish8", "Coral Cod"),
            Raw("Fish9", "Anglerfish"),
            Raw("Fish10", "Northern Salmon"),
            Raw("Fish11", "Magmafish"),
            Raw("Fish12", "Pufferfish"),
            Cooked("CookedMeat", "Cooked Boar Meat", "RawMeat"),
            Cooked("CookedDeerMeat", "Cooked Deer Meat", "DeerMeat"),
            Cooked("NeckTailGrilled", "Grilled Neck Tail", "NeckTail"),
            Cooked("CookedBjornMeat", "Cooked Bear Meat", "BjornMeat"),
            Cooked("SerpentMeatCooked", "Cooked Serpent Meat", "SerpentMeat"),
            Cooked("CookedWolfMeat", "Cooked Wolf Meat", "WolfMeat"),
            Cooked("CookedLoxMeat", "Cooked Lox Meat", "LoxMeat"),
            Cooked("CookedChickenMeat", "Cooked Chicken Meat", "ChickenMeat"),
            Cooked("CookedHareMeat", "Cooked Hare Meat", "HareMeat"),
            Cooked("CookedBugMeat", "Cooked Seeker Meat", "BugMeat"),
            Cooked("CookedAsksvinMeat", "Cooked Asksvin Tail", "AsksvinMeat"),
            Cooked("CookedVoltureMeat", "Cooked Volture Meat", "VoltureMeat"),
            Cooked("CookedBoneMawSerpentMeat", "Cooked Bonemaw Meat", "BoneMawSerpentMeat"),
            Cooked("CookedMooseMeat", "Cooked Moose Meat", "MooseMeat"),
            Cooked("CookedSealBlubber", "Cooked Seal Blubber", "SealBlubber"),
            Cooked("FishCooked", "Cooked Fish", "FishCooked"),
            Cooked("SmokedFish", "Smoked Fish", "SmokedFish")
        };

        /// <summary>
        /// Filled only by TryEnable during Initialize, using ordinal, case-sensitive keys.
        /// </summary>
        private static readonly Dictionary<string, MeatDefinition> Found =
            new Dictionary<string, MeatDefinition>(StringComparer.Ordinal);

        /// <summary>
        /// Custom ids accepted from the two lists, found or not, keyed ordinally.
        /// </summary>
        private static readonly Dictionary<string, MeatDefinition> Configured =
            new Dictionary<string, MeatDefinition>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Immutable bundle of rack appearance settings, copied field by field from the constructor
    /// arguments.
    /// </summary>
    internal readonly struct MeatRackAppearanceTemplate
    {
        internal readonly float RackScale;
        internal readonly float HeightOffset;
        internal readonly bool ScaleMeatWithRack;
        internal readonly MeatRackBehaviour Behaviour;
        internal readonly LooksFullAtMode LooksFullAt;
        internal readonly string VisualProfilePayload;

        internal MeatRackAppearanceTemplate(
            float rackScale,
            float heightOffset,
            bool scaleMeatWithRack,
            MeatRackBehaviour behaviour,
            LooksFullAtMode looksFullAt,
            string? visualProfilePayload)
        {
            RackScale = rackScale;
            HeightOffset = heightOffset;
            ScaleMeatWithRack = scaleMeatWithRack;
            Behaviour = behaviour;
            LooksFullAt = looksFullAt;
            // A null payload is stored as an empty string, so readers never see null.
            VisualProfilePayload = visualProfilePayload ?? string.Empty;
        }
    }
}
