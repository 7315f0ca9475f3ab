using System;
using System.Globalization;
using System.Windows.Data;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// StringContainsConverter 字符串包含转换器。
/// <para>
/// 判断字符串是否包含指定的子字符串，用于搜索过滤。
/// </para>
/// </summary>
public class StringContainsConverter : IValueConverter
{
    /// <summary>
    /// 单例实例。
    /// </summary>
    public static readonly StringContainsConverter Instance = new();

    /// <summary>
    /// 转换。
    /// <para>
    /// 检查源字符串是否包含指定的过滤字符串（不区分大小写）。
    /// </para>
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string source && parameter is string filter)
        {
            return source.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return false;
    }

    /// <summary>
    /// 反向转换。
    /// <para>
    /// 不支持反向转换。
    /// </para>
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
