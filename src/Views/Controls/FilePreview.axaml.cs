/*
 * Opens the selected file when the preview is tapped: videos go to an external launcher taken from
 * the app's services, and other files go to an image viewer window. It also moves focus into the
 * title box when that box becomes visible while the view model is editing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Valdazo.Services;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

namespace Valdazo.Views.Controls;

public partial class FilePreview : UserControl
{
    private readonly IExternalLauncher? _launcher;

    public FilePreview()
    {
        InitializeComponent();
        // Services are resolved only at run time, so in the designer the launcher stays null and
        // video taps do nothing.
        if (!Avalonia.Controls.Design.IsDesignMode)
        {
            _launcher = App.Services.GetRequiredService<IExternalLauncher>();
        }
        TitleBox.PropertyChanged += OnTitleBoxPropertyChanged;
    }

    private void OnTitleBoxPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Visual.IsVisibleProperty &&
            TitleBox.IsEffectivelyVisible &&
            DataContext is ViewModels.Queue.SelectedFileViewModel vm &&
            vm.IsEditing)
        {
            TitleBox.Focus();
        }
    }

    private void OnPreviewTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ViewModels.Queue.SelectedFileViewModel vm) return;

        var file = vm.File;
        // A missing, empty or nonexistent path makes the tap do nothing.
        if (file is null || string.IsNullOrEmpty(file.FilePath) || !File.Exists(file.FilePath)) return;

        if (file.IsVideo)
        {
            _launcher?.Open(file.FilePath);
        }
        else
        {
            var parent = TopLevel.GetTopLevel(this) as Window;
            var viewer = new ImageViewerWindow(file.FilePath);
            // If the top level is not a Window, the viewer opens without an owner and without
            // blocking.
            if (parent is not null)
                viewer.ShowDialog(parent);
            else
                viewer.Show();
        }
    }
}
