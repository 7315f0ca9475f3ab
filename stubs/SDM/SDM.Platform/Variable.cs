// Stand-in for the SDM variable SDK: global variable service, picker, type registry and models.
using SDM.Core.Resources;
using SDM.Variable.Models;

namespace SDM.Variable.Models
{
    /// <summary>Variable data type.</summary>
    public enum VarType
    {
        Bool,
        Int,
        Long,
        Double,
        String,
    }

    public sealed class VariableDef
    {
        public string Path { get; init; } = string.Empty;
        public string? DisplayName { get; init; }
        public VarType Type { get; init; } = VarType.String;
        /// <summary>Grouping hint: the group the variable is listed under; empty when ungrouped.</summary>
        public string? Category { get; init; }
        /// <summary>Inherited (system) variable that this project may not change.</summary>
        public bool IsReadOnly { get; init; }
        public object? DefaultValue { get; init; }
        public string? Description { get; init; }
    }

    public sealed class VariableSnapshot
    {
        public string Path { get; init; } = string.Empty;
        public object? Value { get; init; }
    }

    public static class VariablePath
    {
        private static string Normalize(string path) => path.Trim().Replace('\\', '/').Trim('/');

        public static string ExtractLeaf(string path)
        {
            var normalized = Normalize(path);
            var index = normalized.LastIndexOf('/');
            return index < 0 ? normalized : normalized[(index + 1)..];
        }

        public static string? ExtractGroupPath(string path)
        {
            var normalized = Normalize(path);
            var index = normalized.LastIndexOf('/');
            return index <= 0 ? null : normalized[..index];
        }
    }

    public sealed class VariableTypeCategoryInfo
    {
        public string Id { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }

    public sealed class VariableTypeListItem
    {
        public string DataType { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }
}

namespace SDM.Variable.Abstractions
{
    public interface IVariableService
    {
        IEnumerable<VariableSnapshot> GetAll();
        VariableSnapshot? Get(string path);
        VariableDef? GetDef(string path);

        /// <summary>Calls <paramref name="onChanged"/> when the value changes, at most once per burst of changes.</summary>
        IDisposable SubscribeConflated(string path, Action<VariableSnapshot> onChanged);
    }

    public sealed class VariableSelectionRequest
    {
        public string Title { get; init; } = string.Empty;
        public bool IncludeGlobalVariables { get; init; }
        public bool IncludeReadOnly { get; init; }
        public IReadOnlyList<VarType> AllowedTypes { get; init; } = [];
        public IReadOnlyList<string> CurrentPaths { get; init; } = [];
        public IReadOnlyList<ResourceSelectionItem> AdditionalItems { get; init; } = [];
    }

    public sealed class VariableSelectionResult
    {
        public ResourceSelectionItem? SelectedItem { get; init; }
    }

    /// <summary>The platform's variable picker dialog.</summary>
    public interface IVariableSelectionService
    {
        VariableSelectionResult? Select(VariableSelectionRequest request);
    }

    public interface IVariableTypeRegistry
    {
        IReadOnlyList<VariableTypeCategoryInfo> GetCategories();
        IReadOnlyList<VariableTypeListItem> GetTypeItemsByCategory(string categoryId);
        string ResolveCategoryId(string dataType);

        /// <summary>Returns a valid category and data type pair, keeping what is given where it is valid.</summary>
        (string CategoryId, string DataType) NormalizeSelection(string? categoryId, string? dataType);
    }

    /// <summary>The host's editor for one global variable.</summary>
    public interface IVariableDetailEditorService
    {
        bool Open(string variablePath);
    }
}
