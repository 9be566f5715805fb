/*
 * Code-behind that only builds this Avalonia user control from its markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Valdazo.Views;

public partial class MetadataStageView : UserControl {
    public MetadataStageView() {
        InitializeComponent();
    }
}
