using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Valdazo.Views.Controls;

public partial class FileTable : UserControl
{
    /// <summary>
    /// Shared template; each Build call creates a new panel.
    /// </summary>
    private static readonly ITemplate<Panel?> RowsPanel = new FuncTemplate<Panel?>(() =>
    {
        var panel = new VirtualizingStackPanel();
        // Template priority lets styles or local values still override this orientation.
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        return panel;
    });
}
