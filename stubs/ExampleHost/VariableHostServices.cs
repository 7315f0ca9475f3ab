// Part of the example host stand-in: in-memory global variables, the variable type registry and the picker's candidate list.
using System.Globalization;
using SDM.Core.Resources;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace ExampleHost;

/// <summary>
/// Global variable definitions and current values kept in memory. Values are the definitions' defaults; the demo changes
/// none, so a subscription is never called.
/// </summary>
public sealed class InMemoryVariableService : IVariableService
{
    private readonly Dictionary<string, VariableDef> _defs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    public InMemoryVariableService(IEnumerable<VariableDef> definitions)
    {
        foreach (var def in definitions)
        {
            if (!_defs.TryAdd(def.Path, def))
                throw new ArgumentException($"Variable '{def.Path}' is defined twice.", nameof(definitions));
            _values[def.Path] = Coerce(def.Type, def.DefaultValue);
        }
    }

    public IEnumerable<VariableSnapshot> GetAll() => _defs.Keys
        .Order(StringComparer.OrdinalIgnoreCase)
        .Select(path => new VariableSnapshot { Path = _defs[path].Path, Value = _values[path] })
        .ToList();

    public VariableSnapshot? Get(string path) =>
        path is not null && _defs.TryGetValue(path, out var def)
            ? new VariableSnapshot { Path = def.Path, Value = _values[def.Path] }
            : null;

    public VariableDef? GetDef(string path) => path is not null && _defs.TryGetValue(path, out var def) ? def : null;

    public IDisposable SubscribeConflated(string path, Action<VariableSnapshot> onChanged) => new Subscription();

    private static object? Coerce(VarType type, object? value) => value is null ? null : type switch
    {
        VarType.Bool => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
        VarType.Int => Convert.ToInt32(value, CultureInfo.InvariantCulture),
        VarType.Long => Convert.ToInt64(value, CultureInfo.InvariantCulture),
        VarType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    private sealed class Subscription : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Variable data types in two categories: "basic" (bool, int, long, double) and "text" (string).
/// Names match regardless of case and come back in their registered spelling. Whatever is unknown falls back
/// to the category "basic" and the type "int".
/// </summary>
public sealed class VariableTypeRegistry : IVariableTypeRegistry
{
    public const string DefaultCategoryId = "basic";
    public const string DefaultDataType = "int";

    private static readonly TypeCategory[] Categories =
    [
        new(new VariableTypeCategoryInfo { Id = "basic", DisplayName = "Basic" },
        [
            new VariableTypeListItem { DataType = "bool", DisplayName = "Bool" },
            new VariableTypeListItem { DataType = "int", DisplayName = "Int" },
            new VariableTypeListItem { DataType = "long", DisplayName = "Long" },
            new VariableTypeListItem { DataType = "double", DisplayName = "Double" },
        ]),
        new(new VariableTypeCategoryInfo { Id = "text", DisplayName = "Text" },
        [
            new VariableTypeListItem { DataType = "string", DisplayName = "String" },
        ]),
    ];

    public IReadOnlyList<VariableTypeCategoryInfo> GetCategories() =>
        Categories.Select(category => category.Info).ToArray();

    public IReadOnlyList<VariableTypeListItem> GetTypeItemsByCategory(string categoryId) =>
        FindCategory(categoryId)?.Types ?? [];

    public string ResolveCategoryId(string dataType) =>
        FindOwner(dataType)?.Info.Id ?? DefaultCategoryId;

    public (string CategoryId, string DataType) NormalizeSelection(string? categoryId, string? dataType)
    {
        if (FindCategory(categoryId) is { } category)
            return (category.Info.Id, (category.Find(dataType) ?? category.Types[0]).DataType);

        if (FindOwner(dataType) is { } owner)
            return (owner.Info.Id, owner.Find(dataType)!.DataType);

        return (DefaultCategoryId, DefaultDataType);
    }

    private static TypeCategory? FindCategory(string? categoryId) =>
        Categories.FirstOrDefault(category =>
            string.Equals(category.Info.Id, categoryId?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static TypeCategory? FindOwner(string? dataType) =>
        Categories.FirstOrDefault(category => category.Find(dataType) is not null);

    private sealed record TypeCategory(VariableTypeCategoryInfo Info, VariableTypeListItem[] Types)
    {
        public VariableTypeListItem? Find(string? dataType) => Types.FirstOrDefault(type =>
            string.Equals(type.DataType, dataType?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The items a variable selection request offers: its additional items plus, when asked, the global variables.</summary>
public static class VariableSelectionCandidates
{
    public const string GlobalSourceId = "Global";

    /// <summary>
    /// Lists <see cref="VariableSelectionRequest.AdditionalItems"/> and, when <see cref="VariableSelectionRequest.IncludeGlobalVariables"/>,
    /// the global variables (read-only ones only with <see cref="VariableSelectionRequest.IncludeReadOnly"/>); keeps only items of an
    /// allowed type when <see cref="VariableSelectionRequest.AllowedTypes"/> is not empty; drops repeats of the same source and path.
    /// </summary>
    public static IReadOnlyList<ResourceSelectionItem> List(VariableSelectionRequest request, IVariableService variables)
    {
        var items = new List<ResourceSelectionItem>(request.AdditionalItems);
        if (request.IncludeGlobalVariables)
        {
            foreach (var snapshot in variables.GetAll())
            {
                var def = variables.GetDef(snapshot.Path);
                if (def is null || (def.IsReadOnly && !request.IncludeReadOnly)) continue;
                items.Add(ToItem(def, snapshot));
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return items
            .Where(item => request.AllowedTypes.Count == 0
                || (Enum.TryParse<VarType>(item.TypeId, ignoreCase: true, out var type) && request.AllowedTypes.Contains(type)))
            .Where(item => seen.Add($"{item.SourceId}\n{item.Path}"))
            .ToList();
    }

    private static ResourceSelectionItem ToItem(VariableDef def, VariableSnapshot snapshot) => new()
    {
        Path = def.Path,
        DisplayName = string.IsNullOrWhiteSpace(def.DisplayName) ? VariablePath.ExtractLeaf(def.Path) : def.DisplayName,
        SourceId = GlobalSourceId,
        SourceDisplayName = def.IsReadOnly ? "System variable" : "Global variable",
        GroupPath = def.Category ?? VariablePath.ExtractGroupPath(def.Path) ?? string.Empty,
        TypeId = TypeName(def.Type),
        TypeDisplayName = TypeName(def.Type),
        ValueText = Convert.ToString(snapshot.Value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    private static string TypeName(VarType type) => type switch
    {
        VarType.Bool => "Bool",
        VarType.Int => "Int",
        VarType.Long => "Long",
        VarType.Double => "Double",
        _ => "String",
    };
}
