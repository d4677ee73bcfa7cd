// Stand-in for Jotunn (logger, mod id, network compatibility, config helpers, piece configs): plain replacement so the mod's code runs here.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn
{
    /// <summary>
    /// Stands in for Jotunn's logger, mod id, network-compatibility attribute, config binding and
    /// piece types. The logger writes to one BepInEx log source and BindConfig hands on to
    /// ConfigFile.Bind. CustomPiece copies its table and category from the given PieceConfig, and
    /// uses an empty config when that is null.
    /// </summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogDebug(object data) => Source.LogDebug(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    // Read by a configuration manager UI; nothing reads it here.
    public class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        /// <summary>
        /// amountPerLevel and recover are dropped here, unlike Jotunn, which keeps them on the
        /// requirement.
        /// </summary>
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }

        public RequirementConfig[] Requirements
        {
            get => requirements.ToArray();
            set
            {
                requirements.Clear();
                requirements.AddRange(value ?? Array.Empty<RequirementConfig>());
            }
        }

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null)
            {
                requirements.Add(requirement);
            }
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            Config = pieceConfig ?? new PieceConfig();
            PieceTable = Config.PieceTable;
            Category = Config.Category;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // synced, order and the attributes are for the configuration manager and the server sync; nothing reads them here.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null, ConfigurationManagerAttributes configAttributes = null)
        {
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
        }
    }
}
