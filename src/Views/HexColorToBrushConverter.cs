using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// 16진수 색상 문자열(예: "#FF4CAF50")을 WPF Brush로 변환하는 IValueConverter.
/// 변환한 Brush 는 freeze 하여 캐싱한다.
/// </summary>
public sealed class HexColorToBrushConverter : IValueConverter
{
	private static readonly ConcurrentDictionary<string, Brush?> BrushCache = new(StringComparer.Ordinal);

	/// <inheritdoc/>
	public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		if (value is not string hexColor || string.IsNullOrEmpty(hexColor))
			return null;

		if (BrushCache.TryGetValue(hexColor, out var cached))
			return cached;

		try
		{
			var color = (Color)ColorConverter.ConvertFromString(hexColor);
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			BrushCache.TryAdd(hexColor, brush);
			return brush;
		}
		catch (FormatException)
		{
			// 캐싱하지 않음 — 잘못된 입력이 캐시를 오염시키지 않도록.
			return null;
		}
	}

	/// <inheritdoc/>
	public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> throw new NotSupportedException();
}
