/*
 * Lets the user change the queue view model's image directory, either through a folder picker or
 * by clicking the shown path to swap it for an editable text box. While editing, a tunnel-phase
 * pointer handler on the top level closes the editor on clicks elsewhere. Enter commits the
 * trimmed path, while Escape or losing focus discards it. ExitEdit removes that handler and
 * restores the display.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdazo.Services;
using Valdazo.ViewModels;

namespace Valdazo.Views.Controls;

public partial class FolderToolbar : UserControl
{
	public FolderToolbar()
	{
		InitializeComponent();
	}

	private async void OnBrowseClick(object? sender, RoutedEventArgs e)
	{
		var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (provider is null || DataContext is not QueueViewModel vm) return;
		var folder = await FolderPickerService.PickFolderAsync(
			provider, vm.RecentFolders.PreferredPath(vm.ImageDirectory));
		if (!string.IsNullOrWhiteSpace(folder))
			await vm.SetImageDirectoryAsync(folder);
	}

	private void OnPathClick(object? sender, TappedEventArgs e)
	{
		// Editing is refused while files are being scanned; selecting all lets typing replace the
		// old path outright.
		if (DataContext is not QueueViewModel vm || vm.IsScanningFiles) return;
		PathEditor.Text = vm.ImageDirectory;
		PathDisplay.IsVisible = false;
		PathEditor.IsVisible = true;
		PathEditor.Focus();
		PathEditor.SelectAll();
		TopLevel.GetTopLevel(this)?.AddHandler(
			InputElement.PointerPressedEvent, OnGlobalPointerPressed, RoutingStrategies.Tunnel);
	}

	private void OnGlobalPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (!PathEditor.IsVisible) return;
		// Tunnel routing sees every press in the window first, so presses on the editor or its
		// descendants must not close it.
		if (e.Source is Visual v && (v == PathEditor || v.GetVisualAncestors().Contains(PathEditor))) return;
		ExitEdit();
	}

	private async void OnPathKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter) { e.Handled = true; await CommitAsync(); }
		else if (e.Key == Key.Escape) { e.Handled = true; ExitEdit(); }
	}

	private void OnPathLostFocus(object? sender, RoutedEventArgs e) => ExitEdit();

	private async System.Threading.Tasks.Task CommitAsync()
	{
		if (DataContext is not QueueViewModel vm)
		{
			ExitEdit();
			return;
		}
		var newPath = PathEditor.Text?.Trim() ?? "";
		ExitEdit();
		// Blank input, or a path that matches the current directory after trimming, skips the
		// reload.
		if (string.IsNullOrEmpty(newPath) || string.Equals(newPath, vm.ImageDirectory)) return;
		await vm.SetImageDirectoryAsync(newPath);
	}

	private void ExitEdit()
	{
		TopLevel.GetTopLevel(this)?.RemoveHandler(
			InputElement.PointerPressedEvent, OnGlobalPointerPressed);
		PathEditor.IsVisible = false;
		PathDisplay.IsVisible = true;
	}
}
