/*
 * Folder-selection handler for the queue view: it opens a picker seeded from the recent-folder
 * preference and passes a non-blank choice to the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Valdazo.Services;
using Valdazo.ViewModels;

namespace Valdazo.Views;

public partial class QueueView : UserControl {
    public QueueView() {
        InitializeComponent();
    }

    private async void OnSelectFolderClick(object? sender, RoutedEventArgs e) {
        // Returns quietly when no storage provider is reachable or the DataContext isn't a
        // QueueViewModel.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider ||
            DataContext is not QueueViewModel vm) {
            return;
        }

        var folder = await FolderPickerService.PickFolderAsync(
            storageProvider,
            vm.RecentFolders.PreferredPath(vm.ImageDirectory));
        // A null or blank result leaves the current directory unchanged.
        if (!string.IsNullOrWhiteSpace(folder)) {
            await vm.SetImageDirectoryAsync(folder);
        }
    }
}
