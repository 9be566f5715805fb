using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Valdazo.Views.Upload
{
    public partial class UploadFilePanel : UserControl
    {
        public UploadFilePanel()
        {
            // Builds the slot list, changed-file notice and retry/send-again/skip buttons from the
            // XAML markup.
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips XAML loading, leaving the control without its content.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            { AvaloniaXamlLoader.Load(this); }
        }
    }
}
