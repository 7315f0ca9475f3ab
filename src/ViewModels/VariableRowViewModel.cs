/*
 * One row of the variable table. Its editable text properties notify on change and turn null into
 * empty, while Key, Group, Path and IsReadOnly identify the row; CreateDisplayPath builds the path
 * shown for a global variable.
 */
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>变量表中的一行。</summary>
public sealed class VariableRowViewModel : ObservableObject
{
    private string _name = string.Empty;
    /// <summary>
    /// New rows start as type string, for which any text is a valid value.
    /// </summary>
    private string _dataType = "string";
    private string _defaultValue = string.Empty;
    private string _currentValue = string.Empty;
    private string _description = string.Empty;

    /// <summary>行在模型中的键（全局变量路径或局部变量原名）。</summary>
    public string Key { get; set; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public bool IsReadOnly { get; init; }

    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
    public string DataType { get => _dataType; set => SetProperty(ref _dataType, value ?? string.Empty); }
    public string DefaultValue { get => _defaultValue; set => SetProperty(ref _defaultValue, value ?? string.Empty); }
    public string CurrentValue { get => _currentValue; set => SetProperty(ref _currentValue, value ?? string.Empty); }
    public string Description { get => _description; set => SetProperty(ref _description, value ?? string.Empty); }

    /// <summary>
    /// 显示路径：显示名有效（非空且不是 N 格式 GUID）时替换路径末级，否则为路径本身。
    /// </summary>
    public static string CreateDisplayPath(string path, string? displayName)
    {
        var name = displayName?.Trim();
        if (string.IsNullOrWhiteSpace(name) || Guid.TryParseExact(name, "N", out _))
            return path;
        // Slashes are normalized and trimmed before the last segment is replaced. Example:
        // '\Axis\X\' with 'Pos' becomes 'Axis/X', the last '/' is at index 4, giving 'Axis/Pos'; a
        // path with no slash returns just the name.
        var normalized = path.Trim().Replace('\\', '/').Trim('/');
        var index = normalized.LastIndexOf('/');
        return index < 0 ? name : $"{normalized[..index]}/{name}";
    }
}
