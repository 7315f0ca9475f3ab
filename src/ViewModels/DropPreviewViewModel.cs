/*
 * Holds where the drag-over preview sits and whether it is valid; changing Location or IsValid
 * raises change notifications through SetProperty.
 */
using System.Windows;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

// Preview visual shown during drag-over
public class DropPreviewViewModel : ObservableObject
{
    /// <summary>
    /// Starts true, so a new preview counts as valid until told otherwise.
    /// </summary>
    private bool _isValid = true;
    private Point _location;

    public Point Location
    {
        get => _location;
        set => SetProperty(ref _location, value);
    }

    public bool IsValid
    {
        get => _isValid;
        set => SetProperty(ref _isValid, value);
    }

    public bool IsSelected { get; set; }
    public bool IsVisible => true;
}
