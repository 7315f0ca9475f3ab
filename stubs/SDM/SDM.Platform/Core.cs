// Stand-in for the SDM platform core SDK: logging, configuration, resources, safety rule catalog.
using SDM.Core.Models;

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Info(string message);
    }

    /// <summary>Safety condition groups that a node's ConditionGroupIds refer to.</summary>
    public interface IConditionGroupCatalog
    {
        IReadOnlyList<SafetyRuleOption> ListGroups();
    }

    public interface IHardwareHandleTable
    {
    }
}

namespace SDM.Core.Models
{
    public sealed class SafetyRuleOption
    {
        public string RuleId { get; init; } = string.Empty;
        public string? Name { get; init; }
        public string? Message { get; init; }
        public bool Enabled { get; init; } = true;
    }
}

namespace SDM.Core.Cfg
{
    /// <summary>Names the section of a configuration file that an options class is read from.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute(string path) : Attribute
    {
        public string Path { get; } = path;
    }

    /// <summary>Service keys of the host's two configuration files.</summary>
    public static class CfgFileKeys
    {
        public const string Machine = "Machine";
        public const string App = "App";
    }

    public interface ICfgFile
    {
        /// <summary>Reads the section named by <typeparamref name="T"/>'s <see cref="CfgPathAttribute"/>; defaults when absent.</summary>
        T Get<T>() where T : class, new();
    }
}

namespace SDM.Core.Resources
{
    /// <summary>One selectable resource (variable, point, channel ...) as pickers list it.</summary>
    public sealed class ResourceSelectionItem
    {
        public string Path { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string SourceId { get; init; } = string.Empty;
        public string SourceDisplayName { get; init; } = string.Empty;
        public string GroupPath { get; init; } = string.Empty;
        public string TypeId { get; init; } = string.Empty;
        public string TypeDisplayName { get; init; } = string.Empty;
        public string ValueText { get; init; } = string.Empty;
    }

    /// <summary>The platform's resource catalog, by resource kind.</summary>
    public interface IResources
    {
        IReadOnlyList<ResourceSelectionItem> GetItems(string resourceId);
    }
}
