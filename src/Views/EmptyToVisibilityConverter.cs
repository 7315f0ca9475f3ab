/*
 * Maps a bound value to a Visibility for one-way bindings: a null or empty string shows the
 * element, and any non-empty string collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// EmptyToVisibilityConverter 空值到可见性转换器。
/// <para>
/// 字符串为空时转换为 Visibility.Visible，否则转换为 Visibility.Collapsed。
/// </para>
/// </summary>
internal sealed class EmptyToVisibilityConverter : IValueConverter
{
    public static readonly EmptyToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Because `as string` yields null for any non-string value, an int such as 5 gives
        // Visible, while "a" gives Collapsed.
        return string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
