/*
 * Builds nested editors for object-valued parameters. CreateValue makes a private copy, or a new
 * default instance, to edit. CreateFields asks the factory for one field per public read-write
 * property of a target object; each field writes into that object and then sends a fresh copy of
 * the whole value back to the parameter. List values can also add default items and remove items,
 * which write back the same way. The preview item stands in the flat parameter list and reports
 * the structured value.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using SDM.Flow.Abstractions.Metadata;
using SDM.UI.Foundation.Settings;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 结构化参数项：对象或对象集合，按公开可写属性生成嵌套字段；集合可增删项。
/// 编辑的是参数值的副本：任一嵌套字段或增删都把整个值的新副本写回参数，已存的值（粘贴、创建副本与撤销快照共用）不被改动。
/// </summary>
public sealed class StructuredParamItem
{
    private readonly ParamItemFactory _factory;
    private readonly Action<string, object?> _writeBack;

    public StructuredParamItem(ParamDescriptor descriptor, object value, ParamItemFactory factory, Action<string, object?> writeBack)
    {
        Descriptor = descriptor;
        Value = value;
        _factory = factory;
        _writeBack = writeBack;
    }

    public ParamDescriptor Descriptor { get; }

    public object Value { get; }

    /// <summary>集合值的项；非集合时为 null。</summary>
    public IList? Items => Value as IList;

    /// <summary>
    /// Adding needs a generic collection whose first type argument has a public parameterless
    /// constructor.
    /// </summary>
    public bool CanAdd => ItemType?.GetConstructor(Type.EmptyTypes) is not null;

    /// <summary>
    /// The item type is the first generic argument of the value's own runtime type, e.g.
    /// List&lt;T&gt; gives T. A non-generic value has no item type.
    /// </summary>
    private Type? ItemType => Value.GetType().IsGenericType ? Value.GetType().GetGenericArguments()[0] : null;

    /// <summary>参数值已是目标类型时取其副本，否则新建一个空值。</summary>
    public static object CreateValue(Type clrType, object? initial)
    {
        // A Nullable<T> target uses T. A value already of that type is deep-copied, so edits leave
        // the stored object untouched. Anything else, including null, is replaced by a new
        // instance, which needs a parameterless constructor or a value type.
        var target = Nullable.GetUnderlyingType(clrType) ?? clrType;
        return initial is not null && target.IsInstanceOfType(initial) ? Copy(initial) : Activator.CreateInstance(target)!;
    }

    public void AddItem()
    {
        // Non-collections and non-generic lists are ignored and nothing is written back.
        if (Items is null || ItemType is null) return;
        Items.Add(Activator.CreateInstance(ItemType));
        Changed();
    }

    public void RemoveItem(object item)
    {
        // The value is written back even when the item was not in the list or the value is not a
        // collection.
        Items?.Remove(item);
        Changed();
    }

    /// <summary>
    /// Indexers and properties that cannot be both read and written are skipped. Each remaining
    /// property's position becomes its field order. Enum types become enum fields, and other types
    /// are left to the factory. The two null arguments and the discarded out value are factory
    /// inputs and outputs that are not used here.
    /// </summary>
    public IReadOnlyList<DynamicPropertyField> CreateFields(object target) => target.GetType()
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property is { CanRead: true, CanWrite: true } && property.GetIndexParameters().Length == 0)
        .Select((property, index) => _factory.CreateField(
            new ParamDescriptor
            {
                Name = property.Name,
                DisplayLabel = property.Name,
                Order = index,
                ReadOnly = Descriptor.ReadOnly,
                ClrType = property.PropertyType,
                Kind = property.PropertyType.IsEnum ? ParamKind.Enum : ParamKind.Auto,
            },
            property.GetValue(target),
            (_, value) =>
            {
                // Each edit changes the target object in place, then writes back a new copy of the
                // whole root value.
                property.SetValue(target, ToPropertyValue(value, property.PropertyType));
                Changed();
            },
            null,
            null,
            out _))
        .ToList();

    /// <summary>
    /// A copy is written back, so the parameter never shares an instance with the object being
    /// edited.
    /// </summary>
    private void Changed() => _writeBack(Descriptor.Name, Copy(Value));

    /// <summary>
    /// Deep copy by serializing with System.Text.Json and reading back as the same runtime type.
    /// Only members that serializer handles survive the copy.
    /// </summary>
    private static object Copy(object value) =>
        JsonSerializer.Deserialize(JsonSerializer.Serialize(value, value.GetType()), value.GetType())!;

    private static object? ToPropertyValue(object? value, Type propertyType)
    {
        var target = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        // Values already of the right type pass through unchanged. Enum values are parsed by name,
        // ignoring case, e.g. "fast" becomes Fast. Other values go through Convert.ChangeType with
        // the invariant culture, e.g. "3" becomes 3 for an int property.
        if (value is null || target.IsInstanceOfType(value)) return value;
        return target.IsEnum
            ? Enum.Parse(target, value.ToString()!, ignoreCase: true)
            : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// 结构化参数在参数列表中的占位项，当前值即结构化值本身。
/// </summary>
public sealed class StructuredPreviewParamItem : ParamItemBase
{
    private readonly StructuredParamItem _structured;

    public StructuredPreviewParamItem(ParamDescriptor descriptor, StructuredParamItem structured)
        : base(descriptor, (_, _) => { })
    {
        _structured = structured;
    }

    public override object? GetCurrentValue() => _structured.Value;
}
