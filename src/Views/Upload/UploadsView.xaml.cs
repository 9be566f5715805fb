using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload
{
    public partial class UploadsView : UserControl
    {
        /// <summary>
        /// Builds the template the upload list uses to render folder rows; only UploadFolderRowItem
        /// items match it.
        /// </summary>
        private DataTemplate CreateFolderRowTemplate()
        {
            // The Func is called to build the row content each time a matching item is shown.
            return new DataTemplate
            {
                DataType = typeof(UploadFolderRowItem),
                Content = new Func<IServiceProvider, object>(BuildFolderRowContent)
            };
        }
    }
}
