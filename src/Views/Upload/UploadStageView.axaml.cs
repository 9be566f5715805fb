using Avalonia.Controls;

namespace Valdazo.Views.Upload;

/// <summary>
/// The upload stage: destinations card, table bar, state legend and file table,
/// scrolling as a whole.
/// </summary>
public partial class UploadStageView : UserControl
{
    /// <summary>
    /// Loads the markup; without this call the view would show nothing.
    /// </summary>
    public UploadStageView() => InitializeComponent();
}
