/*
 * Builds parameter editor view-models and property-grid fields from parameter descriptors. Create
 * resolves an editor kind, either explicit or inferred from static options and the CLR type, then
 * picks the concrete item class and hands it whichever optional services it needs. The item
 * overload of CreateField wraps a finished item in a DynamicPropertyField. The descriptor overload
 * sends non-primitive CLR types to a structured item that receives this factory, and otherwise
 * chains Create with the item overload. Choice options come from static entries, then a named
 * provider, then enum names as a fallback, and each one is localized.
 */
using SDM.Core.Resources;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.ResourceContext;
using SDM.UI.Foundation.Settings;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using System.ComponentModel;
using System.Reflection;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

public class ParamItemFactory
{
    private readonly IVariableService _variableService;
    /// <summary>
    /// Every dependency except the variable service is optional and is passed through unchecked, so
    /// item constructors receive null when it is absent.
    /// </summary>
    private readonly IVariableSelectionService? _variablePicker;
    private readonly IResources? _resourceCatalog;
    private readonly IPointCatalog? _pointCatalog;
    private readonly IDevicePartTree? _deviceTree;
    private readonly IResourceContextPanelService? _contextPanelService;
    private readonly IParamOptionsProviderRegistry? _providers;
    private readonly FlowStation? _station;
    /// <summary>
    /// These are kept as delegates and handed to items, which can call them later to read the flow
    /// and runtime variables as they are at that time.
    /// </summary>
    private readonly Func<FlowDef?>? _flowAccessor;
    private readonly Func<IReadOnlyDictionary<string, object>>? _runtimeVariablesAccessor;

    public ParamItemFactory(
        IVariableService variableService,
        IVariableSelectionService? variablePicker = null,
        IResources? resourceCatalog = null,
        IPointCatalog? pointCatalog = null,
        IDevicePartTree? deviceTree = null,
        IResourceContextPanelService? contextPanelService = null,
        IParamOptionsProviderRegistry? providers = null,
        FlowStation? station = null,
        Func<FlowDef?>? flowAccessor = null,
        Func<IReadOnlyDictionary<string, object>>? runtimeVariablesAccessor = null)
    {
        _variableService = variableService;
        _variablePicker = variablePicker;
        _resourceCatalog = resourceCatalog;
        _pointCatalog = pointCatalog;
        _deviceTree = deviceTree;
        _contextPanelService = contextPanelService;
        _providers = providers;
        _station = station;
        _flowAccessor = flowAccessor;
        _runtimeVariablesAccessor = runtimeVariablesAccessor;
    }

    public ParamItemBase Create(
        ParamDescriptor descriptor,
        object? initialValue,
        Action<string, object?> writeBack,
        Func<string, object?>? siblingLookup = null,
        object? nodeInstance = null)
    {
        var kind = ResolveEffectiveKind(descriptor);
        // The target var type is computed for every kind, but only the union and literal items
        // receive it.
        var targetVarType = ResolveTargetVarType(descriptor, siblingLookup);

        switch (kind)
        {
            case ParamKind.Enum:
                var options = ResolveOptions(descriptor, nodeInstance);
                return new EnumParamItem(descriptor, initialValue, options, writeBack);
            case ParamKind.MultiSelect:
                return new MultiSelectParamItem(descriptor, initialValue, ResolveOptions(descriptor, nodeInstance), writeBack);
            case ParamKind.Resource:
                // Resource parameters split three ways by the descriptor's Resource string:
                // Variable or FlowVariable, then Point, then anything else, including null.
                if (IsVariableResource(descriptor))
                {
                    return new VariableResourceParamItem(
                        descriptor,
                        ToResourceValue(initialValue),
                        _variableService,
                        _variablePicker,
                        writeBack,
                        _station,
                        _flowAccessor,
                        _runtimeVariablesAccessor);
                }

                if (descriptor.Resource == "Point")
                {
                    return new PointResourceParamItem(
                        descriptor,
                        ToResourceValue(initialValue),
                        _pointCatalog,
                        _resourceCatalog,
                        _deviceTree,
                        _contextPanelService,
                        writeBack);
                }

                // A value of any other type becomes null here rather than throwing.
                return new ResourceRefParamItem(descriptor, initialValue as ResourceValue, _resourceCatalog, _contextPanelService, writeBack);
            case ParamKind.NodeOutRef:
                return new NodeOutRefParamItem(descriptor, initialValue as NodeOutRef, writeBack, _flowAccessor);
            case ParamKind.Expression:
                return new ExpressionParamItem(descriptor, initialValue as ExpressionValue, writeBack);
            case ParamKind.ParamValue:
                return new UnionParamItem(descriptor, initialValue, targetVarType, _variableService, _variablePicker, writeBack, _station, _flowAccessor, _runtimeVariablesAccessor);
            default:
                // Literal is also the fallback for any kind not matched above, including an
                // explicit Literal.
                return new LiteralParamItem(descriptor, initialValue, targetVarType, writeBack);
        }
    }

    /// <summary>
    /// 把 ParamItem 转成 SDK DynamicPropertyField。
    /// </summary>
    public DynamicPropertyField CreateField(ParamItemBase item)
    {
        var descriptor = item.Descriptor;
        // Only literal and enum items get fields the grid edits directly. A literal field's CLR
        // type comes from TargetVarType, so VarType.Long gives typeof(long).
        if (item is LiteralParamItem literal)
        {
            return new DynamicPropertyField(
                key: descriptor.Name,
                displayName: item.Label,
                category: item.Group,
                description: item.Description,
                order: item.Order,
                isReadOnly: item.IsReadOnly,
                valueType: ResolveLiteralType(literal.TargetVarType),
                options: Array.Empty<DynamicPropertyOption>(),
                getter: () => literal.Value,
                setter: value => literal.SetValue(value),
                attributes: null,
                defaultValue: null,
                dangerAttribute: null,
                metadata: descriptor,
                // 范围 / 步长 / 单位透传
                min: literal.Min,
                max: literal.Max,
                step: literal.Step,
                unit: literal.Unit);
        }

        if (item is EnumParamItem enumItem)
        {
            // Enum fields are always string-typed, and the setter passes the chosen value's
            // ToString, or null.
            var options = enumItem.Options
                .Select(option => new DynamicPropertyOption(option.Value, option.DisplayLabel, option.Description))
                .ToArray();
            return new DynamicPropertyField(
                key: descriptor.Name,
                displayName: item.Label,
                category: item.Group,
                description: item.Description,
                order: item.Order,
                isReadOnly: item.IsReadOnly,
                valueType: typeof(string),
                options: options,
                getter: () => enumItem.SelectedValue,
                setter: value => enumItem.SetSelectedValue(value?.ToString()),
                attributes: null,
                defaultValue: null,
                dangerAttribute: null,
                metadata: descriptor);
        }

        // Any other item is flagged as having a custom editor and carries the item itself as
        // metadata. The field's setter discards values, so changes reach the node only through the
        // item's own write-back.
        return new DynamicPropertyField(
            key: descriptor.Name,
            displayName: item.Label,
            category: item.Group,
            description: item.Description,
            order: item.Order,
            isReadOnly: item.IsReadOnly,
            valueType: descriptor.ClrType,
            options: Array.Empty<DynamicPropertyOption>(),
            getter: item.GetCurrentValue,
            setter: _ => { },
            attributes: null,
            defaultValue: null,
            dangerAttribute: null,
            metadata: item,
            hasCustomEditor: true);
    }

    public DynamicPropertyField CreateField(
        ParamDescriptor descriptor,
        object? initialValue,
        Action<string, object?> writeBack,
        Func<string, object?>? siblingLookup,
        object? nodeInstance,
        out ParamItemBase paramItem)
    {
        // For a structured type the out item is a preview wrapping the StructuredParamItem, while
        // the field's metadata is the structured item itself. Unlike the other fields, this setter
        // writes straight back under the descriptor name.
        if (IsStructuredType(descriptor.ClrType))
        {
            var structuredValue = StructuredParamItem.CreateValue(descriptor.ClrType, initialValue);
            // The structured item receives this factory instance together with all of its
            // configured services.
            var structured = new StructuredParamItem(descriptor, structuredValue, this, writeBack);
            paramItem = new StructuredPreviewParamItem(descriptor, structured);
            return new DynamicPropertyField(
                key: descriptor.Name,
                displayName: FlowLocalization.ParamLabel(descriptor),
                category: FlowLocalization.ParamGroup(descriptor),
                description: FlowLocalization.ParamDescription(descriptor),
                order: descriptor.Order,
                isReadOnly: descriptor.ReadOnly,
                valueType: descriptor.ClrType,
                options: Array.Empty<DynamicPropertyOption>(),
                getter: () => structured.Value,
                setter: changed => writeBack.Invoke(descriptor.Name, changed),
                metadata: structured,
                hasCustomEditor: true);
        }

        // Strings, bool, enums, the listed numeric types and ParamValue types go through Create
        // and then the item overload above.
        paramItem = Create(descriptor, initialValue, writeBack, siblingLookup, nodeInstance);
        return CreateField(paramItem);
    }

    private static bool IsStructuredType(Type type)
    {
        // Nullable wrappers are unwrapped first, so int? counts as primitive. Any type outside the
        // list counts as structured, so uint, char or DateTime do as well.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        return target != typeof(string) && target != typeof(bool) && !target.IsEnum
            && target != typeof(byte) && target != typeof(short) && target != typeof(int) && target != typeof(long)
            && target != typeof(float) && target != typeof(double) && target != typeof(decimal)
            && !typeof(ParamValue).IsAssignableFrom(target);
    }

    /// <summary>
    /// Only four VarType values map to non-string CLR types. Every other VarType, String included,
    /// yields typeof(string).
    /// </summary>
    private static Type ResolveLiteralType(VarType type) => type switch
    {
        VarType.Bool => typeof(bool),
        VarType.Int => typeof(int),
        VarType.Long => typeof(long),
        VarType.Double => typeof(double),
        _ => typeof(string),
    };

    // 动态选项解析（静态+provider+默认枚举）
    private IReadOnlyList<ParamOptionInfo> ResolveOptions(ParamDescriptor descriptor, object? nodeInstance)
    {
        var items = new List<ParamOptionInfo>();

        // Static and provider options are concatenated rather than merged, so a value present in
        // both appears twice.
        if (descriptor.StaticOptions != null && descriptor.StaticOptions.Count > 0)
            items.AddRange(descriptor.StaticOptions);

        // A blank provider name, a missing registry or a name the registry does not resolve all
        // skip this step without error.
        if (!string.IsNullOrEmpty(descriptor.OptionsProvider) && _providers != null)
        {
            var provider = _providers.Resolve(descriptor.OptionsProvider);
            if (provider != null)
            {
                var options = provider.Provide(new ParamOptionsQuery
                {
                    NodeInstance = nodeInstance,
                    Parameter = descriptor
                });
                items.AddRange(options);
            }
        }

        // Enum names are used only when both earlier sources produced nothing. For a non-enum CLR
        // type the list stays empty.
        if (items.Count == 0)
        {
            items.AddRange(CreateEnumOptions(descriptor.ClrType));
        }

        // Every option, whatever its source, passes through localization against this descriptor.
        return items.Select(option => FlowLocalization.LocalizeParamOption(descriptor, option)).ToList();
    }

    /// <summary>
    /// Public entry to the same option resolution that Enum and MultiSelect items receive in
    /// Create.
    /// </summary>
    public IReadOnlyList<ParamOptionInfo> ResolveDynamicOptions(ParamDescriptor descriptor, object? nodeInstance) => ResolveOptions(descriptor, nodeInstance);

    private static IEnumerable<ParamOptionInfo> CreateEnumOptions(Type clrType)
    {
        var targetType = Nullable.GetUnderlyingType(clrType) ?? clrType;
        if (!targetType.IsEnum) return Array.Empty<ParamOptionInfo>();
        // Value and Label are both the raw member name, so a member Fast gives Value "Fast" and
        // Label "Fast" before localization.
        return Enum.GetNames(targetType).Select(name => new ParamOptionInfo { Value = name, Label = name });
    }

    private static ParamKind ResolveEffectiveKind(ParamDescriptor d)
    {
        // An explicit kind always wins. For Auto the checks run in order, so static options make
        // even a ResourceValue-typed parameter an Enum, and a type matching several base types
        // takes the first match.
        if (d.Kind != ParamKind.Auto) return d.Kind;
        if (d.StaticOptions != null && d.StaticOptions.Count > 0) return ParamKind.Enum; // 兼容旧 StaticOptions
        if (typeof(NodeOutRef).IsAssignableFrom(d.ClrType)) return ParamKind.NodeOutRef;
        if (typeof(ResourceValue).IsAssignableFrom(d.ClrType)) return ParamKind.Resource;
        if (typeof(ExpressionValue).IsAssignableFrom(d.ClrType)) return ParamKind.Expression;
        if (typeof(ParamValue).IsAssignableFrom(d.ClrType)) return ParamKind.ParamValue;
        return ParamKind.Literal;
    }

    private static bool IsVariableResource(ParamDescriptor descriptor) =>
        descriptor.Resource is "Variable" or "FlowVariable";

    private static VarType ResolveTargetVarType(ParamDescriptor d, Func<string, object?>? siblingLookup)
    {
        // An explicit TargetType wins. Otherwise every path ends by mapping the parameter's own
        // CLR type.
        if (d.TargetType != null) return MapClrToVarType(d.TargetType);
        if (!string.IsNullOrEmpty(d.TargetTypeFrom) && siblingLookup != null)
        {
            var sibling = siblingLookup(d.TargetTypeFrom);
            if (ToResourceValue(sibling) is { IsEmpty: false })
            {
                // 约定：解析时由 VariableService 查 varId -> type；此处先降级到 Literal 的 clr 类型
                return MapClrToVarType(d.ClrType);
            }
        }
        return MapClrToVarType(d.ClrType);
    }

    private static VarType MapClrToVarType(Type t)
    {
        // Nullable is unwrapped first, so short? becomes Int, float and decimal become Double, and
        // uint, char or any class becomes String.
        var target = Nullable.GetUnderlyingType(t) ?? t;
        if (target == typeof(bool)) return VarType.Bool;
        if (target == typeof(int) || target == typeof(short) || target == typeof(byte)) return VarType.Int;
        if (target == typeof(long)) return VarType.Long;
        if (target == typeof(double) || target == typeof(float) || target == typeof(decimal)) return VarType.Double;
        return VarType.String;
    }

    /// <summary>
    /// A plain as-cast: null or any input that is not a ResourceValue yields null.
    /// </summary>
    private static ResourceValue? ToResourceValue(object? value) =>
        value as ResourceValue;
}
