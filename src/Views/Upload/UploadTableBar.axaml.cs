/*
 * Avalonia user control code-behind; the constructor builds its markup-defined content.
 */
using Avalonia.Controls;

namespace Valdazo.Views.Upload;

public partial class UploadTableBar : UserControl
{
    public UploadTableBar()
    {
        InitializeComponent();
    }
}
