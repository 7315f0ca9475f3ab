/*
 * Turns a path-like value into its last segment for display and accepts either slash style. Null
 * or blank input gives an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// VariablePathLeafConverter 变量路径末级名称转换器。
/// <para>
/// 从完整路径中提取最后一级名称。
/// </para>
/// </summary>
public sealed class VariablePathLeafConverter : IValueConverter
{
    /// <summary>
    /// 单例实例。
    /// </summary>
    public static readonly VariablePathLeafConverter Instance = new();

    /// <summary>
    /// 转换。
    /// <para>
    /// 将反斜杠统一为 / 并去除首尾分隔符后，返回最后一个 / 之后的部分；无分隔符时返回整个路径。
    /// </para>
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string path = (value?.ToString()?.Trim()) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Trimming slashes first means "a/b/" yields "b" rather than an empty leaf.
        string normalized = path.Replace('\\', '/').Trim('/');
        int separator = normalized.LastIndexOf('/');
        // For example, "Root\Group\Temp" becomes "Root/Group/Temp", whose last slash is at index
        // 10, so "Temp" is returned. "Temp" alone has no slash and is returned whole.
        return separator < 0 || separator >= normalized.Length - 1
            ? normalized
            : normalized.Substring(separator + 1);
    }

    /// <summary>
    /// 反向转换。不支持。
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
