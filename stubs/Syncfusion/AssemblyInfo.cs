// Stand-in for Syncfusion's XAML namespace: maps http://schemas.syncfusion.com/wpf to the stand-in namespaces.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeView.Engine")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeView")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]
