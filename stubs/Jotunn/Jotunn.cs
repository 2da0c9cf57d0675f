// Small working replacement for the Jotunn library members the mod uses: the network and sync
// attributes, the configuration-synchronised event that a host raises when a server's settings
// arrive, custom build-menu categories, and the configuration manager's admin tag.
using System;
using System.Collections.Generic;

/// <summary>Tags a setting for the configuration manager; IsAdminOnly marks it server-controlled.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness ShouldEnforceAdminOnly { get; }
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { ShouldEnforceAdminOnly = strictness; }
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Called when a server's settings have been applied on this client.</summary>
        public static void RaiseSynchronized(bool initial, HashSet<string> guids)
            => OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial, UpdatedPluginGUIDs = guids });
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A custom build-menu tab: the same name always gets the same category, new ones follow the game's own.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!_categories.TryGetValue(name, out var cat))
                _categories[name] = cat = (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1 + _categories.Count);
            return cat;
        }
    }
}
