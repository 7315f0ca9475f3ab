/*
 * Describes one editor tab: a fixed key and content object, plus a title that can change and
 * notifies the header.
 */
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>编辑器标签页；<see cref="Content"/> 由资源字典中按类型的模板显示。</summary>
public sealed class EditorTabViewModel : ObservableObject
{
    private string _title;

    public EditorTabViewModel(string key, string title, object content)
    {
        Key = key;
        _title = title;
        Content = content;
    }

    public string Key { get; }
    public object Content { get; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }
}
