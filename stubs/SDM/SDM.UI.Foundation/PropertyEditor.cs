// Stand-in for the SDM dynamic property editor: a field list presented with editors from resolvers or plain defaults.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SDM.UI.Foundation.Settings;

namespace SDM.UI.Foundation.Settings
{
    public sealed class DynamicPropertyOption(object? value, string displayName, string? description = null)
    {
        public object? Value { get; } = value;
        public string DisplayName { get; } = displayName;
        public string? Description { get; } = description;
    }

    /// <summary>One editable property: how to read and write it and how to present it.</summary>
#pragma warning disable CS9113 // accepted as the platform's callers pass them; this stand-in's editor does not use them
    public sealed class DynamicPropertyField(
        string key,
        string displayName,
        string category,
        string? description,
        int order,
        bool isReadOnly,
        Type valueType,
        IReadOnlyList<DynamicPropertyOption> options,
        Func<object?> getter,
        Action<object?> setter,
        IReadOnlyList<Attribute>? attributes = null,
        object? defaultValue = null,
        Attribute? dangerAttribute = null,
        object? metadata = null,
        double? min = null,
        double? max = null,
        double? step = null,
        string? unit = null,
        bool hasCustomEditor = false)
    {
        public string Key { get; } = key;
        public string DisplayName { get; } = displayName;
        public string? Description { get; } = description;
        public int Order { get; } = order;
        public bool IsReadOnly { get; } = isReadOnly;
        public Type ValueType { get; } = valueType;
        public IReadOnlyList<DynamicPropertyOption> Options { get; } = options;
        public object? Metadata { get; } = metadata;

        public object? GetValue() => getter();

        public void SetValue(object? value) => setter(value);
    }
#pragma warning restore CS9113
}

namespace SDM.UI.Controls
{
    public interface IDynamicPropertyEditorResolver
    {
        int Order { get; }
        bool CanHandle(DynamicPropertyField field);
        FrameworkElement CreateEditor(DynamicPropertyField field, DynamicPropertyEditor host);
    }

    /// <summary>Searchable combo box of the platform (a plain ComboBox here).</summary>
    public class SDMSearchComboBox : ComboBox
    {
    }

    /// <summary>Lists <see cref="Fields"/> as label + editor rows; resolvers supply editors, else a check box or text box.</summary>
    public class DynamicPropertyEditor : ContentControl
    {
        public static readonly DependencyProperty FieldsProperty = DependencyProperty.Register(
            nameof(Fields), typeof(IReadOnlyList<DynamicPropertyField>), typeof(DynamicPropertyEditor),
            new PropertyMetadata(null, (d, _) => ((DynamicPropertyEditor)d).Rebuild()));

        public DynamicPropertyEditor()
        {
            Loaded += (_, _) => Rebuild();
        }

        public IReadOnlyList<DynamicPropertyField>? Fields
        {
            get => (IReadOnlyList<DynamicPropertyField>?)GetValue(FieldsProperty);
            set => SetValue(FieldsProperty, value);
        }

        public List<IDynamicPropertyEditorResolver> Resolvers { get; } = [];

        public Func<string, string>? Localize { get; set; }

        private void Rebuild()
        {
            // Resolvers look up resources through this control, so editors are built once it is in the tree.
            if (!IsLoaded) return;
            var panel = new StackPanel();
            foreach (var field in (Fields ?? []).OrderBy(field => field.Order))
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var label = new TextBlock
                {
                    Text = Localize?.Invoke(field.DisplayName) ?? field.DisplayName,
                    Width = 90,
                    ToolTip = field.Description,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(label, Dock.Left);
                row.Children.Add(label);
                var resolver = Resolvers.OrderBy(item => item.Order).FirstOrDefault(item => item.CanHandle(field));
                row.Children.Add(resolver?.CreateEditor(field, this) ?? CreateDefaultEditor(field));
                panel.Children.Add(row);
            }

            Content = panel;
        }

        private static FrameworkElement CreateDefaultEditor(DynamicPropertyField field)
        {
            if (field.ValueType == typeof(bool))
            {
                var check = new CheckBox { IsChecked = field.GetValue() as bool?, IsEnabled = !field.IsReadOnly };
                check.Click += (_, _) => field.SetValue(check.IsChecked == true);
                return check;
            }

            var box = new TextBox
            {
                Text = Convert.ToString(field.GetValue(), CultureInfo.InvariantCulture),
                IsReadOnly = field.IsReadOnly,
            };
            box.LostFocus += (_, _) =>
            {
                try
                {
                    field.SetValue(field.ValueType == typeof(string) ? box.Text
                        : Convert.ChangeType(box.Text, field.ValueType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    // The field keeps its value.
                }
                box.Text = Convert.ToString(field.GetValue(), CultureInfo.InvariantCulture);
            };
            return box;
        }
    }
}
