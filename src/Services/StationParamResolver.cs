/*
 * Reads a station key off any node object through reflection and maps action keys to display
 * names.
 */
using System.Collections;
using System.Reflection;
using SDM.Flow.Models;

namespace Plugin.Flow.Editor.Wpf.Services;

internal static class StationParamResolver
{
    /// <summary>
    /// 解析节点实例上的 StationKey。
    /// 编辑器阶段节点参数落在 Parameters 字典，优先从字典读取。
    /// </summary>
    public static string? ResolveStationKey(object? nodeInstance)
    {
        if (nodeInstance is null) return null;

        // A Parameters entry takes priority. If it is missing or blank after trimming, the public
        // StationKey property is read instead, and a non-string value there yields null.
        if (TryGetParameter(nodeInstance, "StationKey", out var value))
            return value;

        var prop = nodeInstance.GetType().GetProperty("StationKey", BindingFlags.Public | BindingFlags.Instance);
        return prop?.GetValue(nodeInstance) as string;
    }

    public static string GetActionLabel(StationActionKey action) =>
        StationActionKeys.ToDisplayName(action);

    private static bool TryGetParameter(object nodeInstance, string key, out string? value)
    {
        value = null;
        var prop = nodeInstance.GetType().GetProperty("Parameters", BindingFlags.Public | BindingFlags.Instance);
        // Any public Parameters property whose value implements the non-generic IDictionary works;
        // otherwise the lookup fails.
        if (prop?.GetValue(nodeInstance) is not IDictionary dict || !dict.Contains(key))
            return false;
        value = dict[key]?.ToString()?.Trim();
        return !string.IsNullOrWhiteSpace(value);
    }
}
