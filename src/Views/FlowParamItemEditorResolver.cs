/*
 * Builds property-grid editors for flow parameter fields. Structured items become nested editors,
 * parameter items are shown through a template selector found in resources, and other choice
 * fields become a searchable combo box over their options. CanHandle decides which fields reach
 * CreateEditor, which caches the selector once a lookup succeeds. Structured editors rebuild their
 * whole panel after each add or remove. Every nested editor registers this same resolver, so
 * deeper fields get the same handling and share the cached selector.
 */
using Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;
using SDM.UI.Foundation.Settings;
using SDM.Flow.Abstractions.Metadata;
using SDM.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// Flow 파라미터 항목(<see cref="ParamItemBase"/>·<see cref="StructuredParamItem"/>)과 선택 후보가 있는 필드에
/// 편집기를 제공하는 resolver.
/// <para>
/// 구조형 항목은 중첩 편집기로, <see cref="ParamItemBase"/> 는 "Flow.ParamItemTemplateSelector" 템플릿의
/// <see cref="ContentPresenter"/> 로, 그 외에는 <see cref="DynamicPropertyField.Options"/> 후보의 검색 콤보박스로 편집한다.
/// 현재 값이 후보에 없으면 맨 앞에 후보로 추가한다.
/// 인스턴스 공유는 금지 — <see cref="CreateEditor"/> 은 필드당 새 편집기를 만든다.
/// </para>
/// </summary>
public sealed class FlowParamItemEditorResolver : IDynamicPropertyEditorResolver
{
	/// <inheritdoc />
	public int Order => 100;

	/// <summary>
	/// Once a lookup finds it, this selector is reused for all later fields on this instance,
	/// including those in nested editors.
	/// </summary>
	private System.Windows.Controls.DataTemplateSelector? _templateSelector;

	/// <inheritdoc />
	public bool CanHandle(DynamicPropertyField field)
		=> field.Metadata is ParamItemBase
		   || field.Metadata is StructuredParamItem
		   || field.Options.Count > 0
		   || field.Metadata is ParamDescriptor { Kind: ParamKind.Choice };

	/// <inheritdoc />
	public FrameworkElement CreateEditor(DynamicPropertyField field, DynamicPropertyEditor host)
	{
		// ??= keeps the first successful lookup; a failed lookup leaves null, and the lookup is
		// retried on the next call.
		_templateSelector ??= host.TryFindResource("Flow.ParamItemTemplateSelector")
			as System.Windows.Controls.DataTemplateSelector;

		// Structured items are checked before ParamItemBase. Anything else, including Choice
		// descriptors with no options, falls through to the combo box.
		if (field.Metadata is StructuredParamItem structured)
			return CreateStructuredEditor(structured, host);

		if (field.Metadata is ParamItemBase)
		{
			return new System.Windows.Controls.ContentPresenter
			{
				Content = field.Metadata,
				ContentTemplateSelector = _templateSelector,
			};
		}

		return CreateSearchOptionsEditor(field);
	}

	private static FrameworkElement CreateSearchOptionsEditor(DynamicPropertyField field)
	{
		var currentValue = field.GetValue();
		// The options are copied so that inserting the current value does not change
		// field.Options.
		var options = field.Options.ToList();
		// An option matches if its value equals the current one or their ordinal string forms
		// agree, so an int 3 matches an option whose value is "3".
		var selected = options.FirstOrDefault(option =>
			Equals(option.Value, currentValue)
			|| string.Equals(Convert.ToString(option.Value), Convert.ToString(currentValue), StringComparison.Ordinal));
		// A current value that is not among the options is prepended and displayed as its string,
		// so the box can still show it. Null or blank values leave nothing selected.
		if (selected is null && currentValue is not null && !string.IsNullOrWhiteSpace(Convert.ToString(currentValue)))
		{
			selected = new DynamicPropertyOption(currentValue, Convert.ToString(currentValue)!);
			options.Insert(0, selected);
		}

		var combo = new SDMSearchComboBox
		{
			ItemsSource = options,
			DisplayMemberPath = "DisplayName",
			SelectedItem = selected,
			IsEnabled = !field.IsReadOnly,
			MinWidth = 160,
			Margin = new Thickness(8, 2, 8, 2),
			VerticalContentAlignment = VerticalAlignment.Center,
			ToolTip = selected?.Description ?? field.Description,
		};
		// A resource reference, rather than a fixed style, keeps the combo in step if the style
		// resource is replaced.
		combo.SetResourceReference(FrameworkElement.StyleProperty, "SDMSearchComboBox.Compact");
		// Only a DynamicPropertyOption selection is written back; a cleared selection changes
		// neither the field nor the tooltip.
		combo.SelectionChanged += (_, _) =>
		{
			if (combo.SelectedItem is DynamicPropertyOption option)
			{
				field.SetValue(option.Value);
				combo.ToolTip = option.Description ?? field.Description;
			}
		};
		return combo;
	}

	/// <summary>
	/// 구조형 파라미터 중첩 편집기. 컬렉션이면 헤더(개수)·"항목 추가/제거" 버튼과 항목별 중첩
	/// <c>DynamicPropertyEditor</c> 를, 아니면 값 자체의 필드를 중첩 편집기로 표시한다.
	/// </summary>
	private FrameworkElement CreateStructuredEditor(StructuredParamItem item, DynamicPropertyEditor host)
	{
		var root = new System.Windows.Controls.StackPanel();
		// Rebuild discards and recreates every child, so the header count, buttons and item
		// editors match the collection after each change.
		void Rebuild()
		{
			root.Children.Clear();
			if (item.Items is { } collection)
			{
				var headerPanel = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 2, 0, 4) };
				// The count includes null entries, which the loop below skips.
				var header = new System.Windows.Controls.TextBlock
				{
					Text = $"{item.Descriptor.DisplayLabel} ({collection.Count})",
					VerticalAlignment = System.Windows.VerticalAlignment.Center,
					FontWeight = FontWeights.Medium,
				};
				header.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Text.Primary");
				headerPanel.Children.Add(header);
				// Adding needs both CanAdd and a writable descriptor, while remove buttons depend
				// only on the descriptor.
				if (item.CanAdd && !item.Descriptor.ReadOnly)
				{
					var addButton = new System.Windows.Controls.Button
					{
						Content = "+",
						MinWidth = 32,
						Margin = new Thickness(8, 0, 0, 0),
						HorizontalAlignment = HorizontalAlignment.Right,
					};
					System.Windows.Controls.DockPanel.SetDock(addButton, System.Windows.Controls.Dock.Right);
					// The model is changed first, and then the panel is rebuilt to reflect it.
					addButton.Click += (_, _) => { item.AddItem(); Rebuild(); };
					headerPanel.Children.Add(addButton);
				}

				root.Children.Add(headerPanel);

				for (var index = 0; index < collection.Count; index++)
				{
					var value = collection[index];
					if (value is null) continue;
					var itemPanel = new System.Windows.Controls.DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
					if (!item.Descriptor.ReadOnly)
					{
						var removeButton = new System.Windows.Controls.Button
						{
							Content = "×",
							MinWidth = 28,
							Margin = new Thickness(6, 20, 0, 0),
							VerticalAlignment = VerticalAlignment.Top,
						};
						System.Windows.Controls.DockPanel.SetDock(removeButton, System.Windows.Controls.Dock.Right);
						// value is declared inside the loop, so each remove button captures its
						// own entry.
						removeButton.Click += (_, _) => { item.RemoveItem(value); Rebuild(); };
						itemPanel.Children.Add(removeButton);
					}

					itemPanel.Children.Add(CreateNestedEditor(item.CreateFields(value), host));
					root.Children.Add(itemPanel);
				}
			}
			else
			{
				// An item that is not a collection edits the fields of its single Value.
				root.Children.Add(CreateNestedEditor(item.CreateFields(item.Value), host));
			}
		}
		Rebuild();
		return root;
	}

	/// <summary>부모 host 의 Localize 를 이어받고 이 resolver 를 등록한 중첩 편집기를 만든다.</summary>
	private DynamicPropertyEditor CreateNestedEditor(System.Collections.Generic.IReadOnlyList<DynamicPropertyField> fields, DynamicPropertyEditor host)
	{
		// Localize is the only setting copied from the host. Registering this resolver lets nested
		// fields reuse the same editors and cached selector.
		var nestedHost = new DynamicPropertyEditor
		{
			Localize = host.Localize,
		};
		nestedHost.Resolvers.Add(this);
		nestedHost.Fields = fields;
		return nestedHost;
	}
}
