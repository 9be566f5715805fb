/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace Valdazo.Views.Upload
{
    public partial class UploadFilePanel : UserControl
    {
        public UploadFilePanel()
        {
            InitializeComponent();
        }
    }
}
