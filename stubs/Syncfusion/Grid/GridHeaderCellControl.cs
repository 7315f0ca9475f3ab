// Stand-in for Syncfusion's GridHeaderCellControl: the content control found inside every column header.
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Grid;

public class GridHeaderCellControl : ContentControl
{
}
