// Stand-in for Jotunn (logger, mod id, network compatibility, config helpers, piece configs): plain replacement so the mod's code runs here.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogDebug(object data) => Source.LogDebug(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogMessage(object data) => Source.LogMessage(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogFatal(object data) => Source.LogFatal(data);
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
            EnforceModOnClients = level;
            EnforceSameVersion = versionStrictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    // Read by a configuration manager UI; here only kept on the entry's Tags.
    public class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
        public bool? Browsable;
        public bool? ReadOnly;
        public bool IsAdminOnly;
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }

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
            FixReference = fixReference;
            Config = pieceConfig ?? new PieceConfig();
            PieceTable = Config.PieceTable;
            Category = Config.Category;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; set; }
        public PieceConfig Config { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // synced entries are admin-only: the attributes say so for the configuration manager and the server sync.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null, ConfigurationManagerAttributes configAttributes = null)
        {
            ConfigurationManagerAttributes attributes = configAttributes ?? new ConfigurationManagerAttributes();
            attributes.IsAdminOnly = synced;
            if (order.HasValue)
            {
                attributes.Order = order;
            }

            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}
