/*
 * Value converters and template selectors for the flow editor views. Zoom is mapped to a
 * level-of-detail tier. Node, property and parameter view models each pick a DataTemplate by type
 * or enum value, and an unset specialised template usually falls back to a standard or default
 * one. Port margins, progress widths and connector brushes and orientations are computed from
 * bound values. Brushes are looked up by key through application resources, with fixed fallbacks.
 * Every ConvertBack here throws NotSupportedException except NotEqualConverter's, which returns
 * Binding.DoNothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;
using SDM.Flow.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// 뷰포트 줌 값을 <see cref="LodLevel"/>로 변환한다.
/// 줌 1.0↑ Full, 0.5~1.0 Compact, 0.5 미만 Minimal. 줌 값이 아니면 Full.
/// </summary>
internal sealed class ViewportZoomToLodConverter : IValueConverter
{
    /// <summary>Singleton 인스턴스 — 노드 템플릿 정적 참조용.</summary>
    public static readonly ViewportZoomToLodConverter Instance = new();

    /// <summary>
    /// Each threshold includes its lower bound: zoom 1.0 gives Full, 0.75 and exactly 0.5 give
    /// Compact, and 0.49 gives Minimal.
    /// </summary>
    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is double zoom)
        {
            if (zoom >= 1.0) return LodLevel.Full;
            if (zoom >= 0.5) return LodLevel.Compact;
            return LodLevel.Minimal;
        }
        // Anything that is not a boxed double, including null or an int, yields Full, so nodes
        // show full detail until a real zoom value arrives.
        return LodLevel.Full;
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// 그룹·드롭 미리보기·노드 Shape 별로 노드 DataTemplate 을 선택한다.
/// SubFlow/Comment/Parallel 템플릿이 없으면 Standard 템플릿으로 대체한다.
/// </summary>
public class NodeTemplateSelector : DataTemplateSelector
{
    public DataTemplate? StandardTemplate { get; set; }
    public DataTemplate? TerminalTemplate { get; set; }
    public DataTemplate? DecisionTemplate { get; set; }
    public DataTemplate? SubFlowTemplate { get; set; }
    public DataTemplate? CommentTemplate { get; set; }
    public DataTemplate? ParallelTemplate { get; set; }
    public DataTemplate? GroupTemplate { get; set; }
    public DataTemplate? DropPreviewTemplate { get; set; }

    /// <summary>
    /// Groups and drop previews are tested before nodes. Terminal and Decision have no Standard
    /// fallback, so when those templates are unset this returns null.
    /// </summary>
    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        if (item is FlowGroupViewModel) return GroupTemplate;
        if (item is DropPreviewViewModel) return DropPreviewTemplate;
        if (item is FlowNodeViewModel node)
            return node.Shape switch
            {
                FlowNodeShape.Terminal => TerminalTemplate,
                FlowNodeShape.Decision => DecisionTemplate,
                FlowNodeShape.SubFlow => SubFlowTemplate ?? StandardTemplate,
                FlowNodeShape.Comment => CommentTemplate ?? StandardTemplate,
                FlowNodeShape.ParallelGroup => ParallelTemplate ?? StandardTemplate,
                _ => StandardTemplate,
            };
        // Items that are none of the three view model types go to the base selector.
        return base.SelectTemplate(item, container);
    }
}

/// <summary>
/// <see cref="FlowPropertyViewModel"/> 과 그 외 항목을 다른 템플릿으로 라우팅한다.
/// </summary>
public class NodePropertyTemplateSelector : DataTemplateSelector
{
    public DataTemplate? FlowTemplate { get; set; }
    public DataTemplate? DefaultTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is FlowPropertyViewModel) return FlowTemplate ?? DefaultTemplate;
        // A null item gets no template and any other non-flow item gets DefaultTemplate; a flow
        // property uses DefaultTemplate only when FlowTemplate is unset.
        return item is null ? null : DefaultTemplate;
    }
}

/// <summary>
/// <see cref="ParamItemBase"/> 종류별 DataTemplate 분기.
/// </summary>
public class ParamItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? LiteralBoolTemplate { get; set; }
    public DataTemplate? LiteralNumericTemplate { get; set; }
    public DataTemplate? LiteralStringTemplate { get; set; }
    public DataTemplate? EnumTemplate { get; set; }
    public DataTemplate? MultiSelectTemplate { get; set; }
    public DataTemplate? VariableResourceTemplate { get; set; }
    public DataTemplate? ResourceRefTemplate { get; set; }
    public DataTemplate? PointResourceTemplate { get; set; }
    public DataTemplate? NodeOutRefTemplate { get; set; }
    public DataTemplate? UnionTemplate { get; set; }
    public DataTemplate? ExpressionTemplate { get; set; }
    public DataTemplate? DefaultTemplate { get; set; }

    /// <summary>
    /// Switch arms are tested top to bottom, so the first matching type wins, and each arm falls
    /// back to DefaultTemplate when its own template is unset. Literals are split further by target
    /// type: any type other than Bool, Int, Long or Double uses the string template.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container) => item switch
    {
        LiteralParamItem lit => SelectLiteral(lit),
        EnumParamItem => EnumTemplate ?? DefaultTemplate,
        MultiSelectParamItem => MultiSelectTemplate ?? DefaultTemplate,
        VariableResourceParamItem => VariableResourceTemplate ?? DefaultTemplate,
        PointResourceParamItem => PointResourceTemplate ?? DefaultTemplate,
        ResourceRefParamItem => ResourceRefTemplate ?? DefaultTemplate,
        NodeOutRefParamItem => NodeOutRefTemplate ?? DefaultTemplate,
        UnionParamItem => UnionTemplate ?? DefaultTemplate,
        ExpressionParamItem => ExpressionTemplate ?? DefaultTemplate,
        _ => DefaultTemplate,
    };

    /// <summary>Literal 의 TargetVarType 으로 분기.</summary>
    private DataTemplate? SelectLiteral(LiteralParamItem lit) => lit.TargetVarType switch
    {
        VarType.Bool => LiteralBoolTemplate ?? DefaultTemplate,
        VarType.Int or VarType.Long or VarType.Double => LiteralNumericTemplate ?? DefaultTemplate,
        VarType.String => LiteralStringTemplate ?? DefaultTemplate,
        _ => LiteralStringTemplate ?? DefaultTemplate,
    };
}

/// <summary>
/// Port Ellipse 를 호스트 Thumb 사각 안에서 정렬하기 위한 margin 을 계산하는 MultiBinding 변환기.
/// 입력: [0] outer 폭, [1] outer 높이, [2] inner 폭, [3] stroke 두께, [4] 외곽 stroke 두께.
/// parameter 로 적용할 변(Top/Bottom/Left/Right)을 지정한다.
/// outer 크기가 유효하지 않거나 0 이하이면 0 margin 을 반환한다.
/// </summary>
public sealed class PortEdgeMarginConverter : IMultiValueConverter
{
    /// <summary>
    /// Example: outer 20×12, inner width 10, stroke 2 and value [4] of 1 give halfInset 1,
    /// innerTarget max(2, 10 - 2) = 8, horizontalBorder 4 and ringLength 4 + (12 - 9) / 2 = 5.5,
    /// which is applied to the edge named by parameter.
    /// </summary>
    public object? Convert(object[] values, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Both outer dimensions must read as finite numbers above zero; otherwise every edge gets
        // a zero margin.
        if (!TryRead(values, 0, out var outerWidth) ||
            !TryRead(values, 1, out var outerHeight) ||
            outerWidth <= 0.0 ||
            outerHeight <= 0.0)
        {
            return new Thickness(0.0);
        }

        // Missing or unreadable stroke and inset values count as zero, and a negative inset is
        // clamped to zero.
        var strokeW = ReadOrDefault(values, 3, 0.0);
        var halfInset = Math.Max(0.0, ReadOrDefault(values, 4, 0.0));
        var outerWithStroke = strokeW + halfInset * 2.0;

        // When the inner width is absent or not positive, it falls back to stroke plus twice the
        // inset (for example 2 + 2×1 = 4), which makes innerTarget equal to the stroke.
        var innerWidth = ReadOrDefault(values, 2, outerWithStroke);
        if (innerWidth <= 0.0)
            innerWidth = outerWithStroke;

        // innerTarget is the inner width shrunk by the inset on both sides, and it never drops
        // below the stroke width.
        var innerTarget = Math.Max(strokeW, innerWidth - halfInset * 2.0);
        var horizontalBorder = (outerWidth - outerHeight) / 2.0;
        // ringLength is half the amount by which width exceeds height, plus half the gap between
        // the outer height and the mean of innerWidth and innerTarget.
        var ringLength = horizontalBorder + (outerHeight - (innerWidth + innerTarget) / 2.0) / 2.0;

        // Edge names that still do not match after trimming and upper-casing give a zero
        // Thickness.
        return ParseEdge(parameter) switch
        {
            PortEdge.Top => new Thickness(0.0, ringLength, 0.0, 0.0),
            PortEdge.Bottom => new Thickness(0.0, 0.0, 0.0, ringLength),
            PortEdge.Left => new Thickness(ringLength, 0.0, 0.0, 0.0),
            PortEdge.Right => new Thickness(0.0, 0.0, ringLength, 0.0),
            _ => default(Thickness),
        };
    }

    public object[] ConvertBack(object? value, System.Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " left " selects Left; a null parameter
    /// gives Unknown.
    /// </summary>
    private static PortEdge ParseEdge(object? parameter)
        => parameter?.ToString()?.Trim().ToUpperInvariant() switch
        {
            "TOP" => PortEdge.Top,
            "BOTTOM" => PortEdge.Bottom,
            "LEFT" => PortEdge.Left,
            "RIGHT" => PortEdge.Right,
            _ => PortEdge.Unknown,
        };

    private static double ReadOrDefault(object[] values, int index, double fallback)
        => TryRead(values, index, out var result) ? result : fallback;

    private static bool TryRead(object[] values, int index, out double result)
    {
        result = 0.0;
        // An index outside the array reports failure instead of throwing, so a binding with fewer
        // than five values still works.
        if (index < 0 || index >= values.Length) return false;
        return TryRead(values[index], out result);
    }

    /// <summary>
    /// Finite double and float values, any int and any decimal are accepted. NaN, infinities and
    /// other types such as long or string fail, leaving result at 0.
    /// </summary>
    private static bool TryRead(object? value, out double result)
    {
        switch (value)
        {
            case double d when !double.IsNaN(d) && !double.IsInfinity(d):
                result = d; return true;
            case int i: result = i; return true;
            case float f when !float.IsNaN(f) && !float.IsInfinity(f):
                result = f; return true;
            case decimal dec:
                result = (double)dec; return true;
            default:
                result = 0.0; return false;
        }
    }

    private enum PortEdge { Unknown, Top, Bottom, Left, Right }
}

/// <summary>
/// 시맨틱 리소스 키 → Brush 변환기.
/// <c>Application.Current.TryFindResource</c>로 리소스 체인 전체를 탐색해 해석한다.
/// </summary>
public sealed class SemanticKeyToBrushConverter : IValueConverter
{
    /// <summary>키가 비었거나 해석 실패 시 대체 브러시. null이면 UnsetValue.</summary>
    public Brush? Fallback { get; set; }

    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A non-string or empty key skips the lookup. Returning UnsetValue lets the binding use
        // its FallbackValue or the property default.
        if (value is not string key || string.IsNullOrEmpty(key))
            return Fallback ?? System.Windows.DependencyProperty.UnsetValue;

        // 애플리케이션 리소스 체인 전체에서 탐색.
        var found = System.Windows.Application.Current?.TryFindResource(key);
        // A resource that exists but is not a Brush, or the absence of a current Application, is
        // handled the same way as a missing key.
        return found as Brush ?? Fallback ?? System.Windows.DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// 0~100 진행률 + 트랙 폭을 곱해 진행 막대 너비 계산 (데이터바/진행바).
/// 입력: [0] Percent (double, 0~100), [1] TrackWidth (double). 출력: 막대 너비(double).
/// 입력이 double 이 아니면 0. 음수/초과는 Percent 를 0~100 으로 클램프.
/// </summary>
internal sealed class ProgressWidthConverter : IMultiValueConverter
{
    public static readonly ProgressWidthConverter Instance = new();

    public object Convert(object[] values, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Both inputs must already be boxed doubles; an int percent or a missing width yields 0.0.
        if (values.Length >= 2 && values[0] is double pct && values[1] is double width)
        {
            var clamped = Math.Max(0, Math.Min(100, pct));
            // Example: with width 200, percent 150 clamps to 100 and gives 200, while percent 25
            // gives 50. The outer clamp also turns any negative width into 0.
            var result = width * clamped / 100.0;
            return Math.Max(0, Math.Min(width, result));
        }
        return 0.0;
    }

    public object[] ConvertBack(object value, System.Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// <see cref="ConnectorRole"/>을 커넥터 색상 브러시로 변환한다.
/// 역할별 "Flow.Brush.Port.*" 리소스(parameter 가 "Dim"이면 ".Dim" 변형)를 찾고,
/// 없으면 기본 브러시로 대체한다. 역할별 커넥터 색상 구분에 쓰인다.
/// </summary>
public sealed class ConnectorRoleToBrushConverter : IValueConverter
{
    /// <summary>Singleton 인스턴스 — 연결선 템플릿 정적 참조용.</summary>
    public static readonly ConnectorRoleToBrushConverter Instance = new();

    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The role is matched by its string form, so an enum value and its name both work. That
        // match is case-sensitive, and UnsetValue or null falls through to the Normal brushes.
        var role = value == DependencyProperty.UnsetValue ? null : value?.ToString();
        // The Dim parameter is compared without regard to case.
        var dim = string.Equals(parameter?.ToString(), "Dim", StringComparison.OrdinalIgnoreCase);
        // Safety always uses the badge border key and ignores dim.
        var key = role switch
        {
            nameof(ConnectorRole.Success) => dim ? "Flow.Brush.Port.Success.Dim" : "Flow.Brush.Port.Success",
            nameof(ConnectorRole.Failure) => dim ? "Flow.Brush.Port.Failure.Dim" : "Flow.Brush.Port.Failure",
            nameof(ConnectorRole.Parallel) => dim ? "Flow.Brush.Port.Parallel.Dim" : "Flow.Brush.Port.Parallel",
            nameof(ConnectorRole.Safety) => "Flow.Brush.Safety.BadgeBorder",
            _ => dim ? "Flow.Brush.Port.Normal.Dim" : "Flow.Brush.Port.Normal",
        };

        // If the key is missing or does not resolve to a Brush, FallbackBrush picks a built-in
        // brush for the same role and dim flag.
        return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
               ?? FallbackBrush(role, dim);
    }

    /// <summary>
    /// This mirrors the key switch so that each role keeps a distinct colour even without theme
    /// resources.
    /// </summary>
    private static System.Windows.Media.Brush FallbackBrush(string? role, bool dim) => role switch
    {
        nameof(ConnectorRole.Success) => dim ? System.Windows.Media.Brushes.DarkOliveGreen : System.Windows.Media.Brushes.YellowGreen,
        nameof(ConnectorRole.Failure) => dim ? System.Windows.Media.Brushes.DarkRed : System.Windows.Media.Brushes.Tomato,
        nameof(ConnectorRole.Parallel) => dim ? System.Windows.Media.Brushes.Indigo : System.Windows.Media.Brushes.MediumPurple,
        nameof(ConnectorRole.Safety) => System.Windows.Media.Brushes.Goldenrod,
        _ => dim ? System.Windows.Media.Brushes.DarkSlateBlue : System.Windows.Media.Brushes.DeepSkyBlue,
    };

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// <see cref="ConnectorRole"/>을 연결선 배치 방향으로 변환한다.
/// Failure→Horizontal, 그 외→Vertical이다.
/// 역할별 커넥터 배치 방향 결정에 쓰인다.
/// </summary>
public sealed class ConnectorRoleToOrientationConverter : IValueConverter
{
    /// <summary>Singleton 인스턴스 — 연결선 템플릿 정적 참조용.</summary>
    public static readonly ConnectorRoleToOrientationConverter Instance = new();

    /// <summary>
    /// Unlike the brush converter, this match ignores case; any other role, null included, gives
    /// Vertical.
    /// </summary>
    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => string.Equals(value?.ToString(), nameof(ConnectorRole.Failure), StringComparison.OrdinalIgnoreCase)
            ? Orientation.Horizontal
            : Orientation.Vertical;

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// 값의 문자열이 파라미터와 다르면 true 반환하는 변환기 (값이 null 이면 false).
/// </summary>
public class NotEqualConverter : IValueConverter
{
	public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// A null value always gives false. Otherwise the string forms are compared with ordinal
		// equality, so a value of 3 against parameter "3" gives false.
		return value != null && value.ToString() != (parameter?.ToString());
	}

	public object? ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// Returning DoNothing leaves the source untouched, so this converter can sit on a TwoWay
		// binding without throwing.
		return System.Windows.Data.Binding.DoNothing;
	}
}
