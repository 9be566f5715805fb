/*
 * Runs the export dialog for the queue's current image folder. It shows the CSV formats and
 * Dreamstime options held by an ExportDialogViewModel, asks for a destination folder and hands the
 * export to IMediaExportService. The result is reported through a notification. The parameterless
 * constructor leaves the queue and services null, so its Export button does nothing. The queue
 * constructor wires the real services. An export writes the chosen options back to the queue,
 * saves the folder config and then exports, in that order.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Valdazo.Services;
using Valdazo.Services.Export;
using Valdazo.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views;

public partial class ExportDialog : Window
{
    /// <summary>
    /// These three stay null when the parameterless constructor is used, and OnExportClick then
    /// returns at its first check.
    /// </summary>
    private readonly QueueViewModel? _queue;
    private readonly IMediaExportService? _exportService;
    private readonly INotificationService? _notifications;
    /// <summary>
    /// Set for the whole async export so that a second click while the picker or export is awaited
    /// is ignored.
    /// </summary>
    private bool _exporting;

    public ExportDialog()
    {
        InitializeComponent();
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            // Only the designer reaches this; with no service provider the view model gets an
            // empty format list.
            DataContext = new ExportDialogViewModel(App.Services?.GetServices<ICsvExportFormat>() ?? [],
                new Models.DreamstimeExportOptions(), LocalizationService.Instance.Text.Language);
        }
    }

    public ExportDialog(QueueViewModel queue)
    {
        _queue = queue;
        _exportService = App.Services.GetRequiredService<IMediaExportService>();
        _notifications = App.Services.GetRequiredService<INotificationService>();
        // The view model starts from the queue's stored Dreamstime options, so earlier choices
        // reappear.
        DataContext = new ExportDialogViewModel(
            App.Services.GetServices<ICsvExportFormat>(),
            queue.DreamstimeExport,
            LocalizationService.Instance.Text.Language);
        InitializeComponent();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the header starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The window is activated and takes the focus on open, so Esc reaches OnKeyDown before
        // anything inside is clicked.
        Activate();
        Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportDialogViewModel vm || _queue is null || _exportService is null)
        {
            return;
        }

        if (!vm.HasSelection)
        {
            return;
        }

        if (_exporting)
        {
            return;
        }

        _exporting = true;
        try
        {
            vm.CommitSrPrice();
            var formats = vm.BuildSelectedFormats();

            // Ask for the destination folder.
            IStorageFolder? suggested = null;
            // A suggested start folder is passed only when the preferred path exists on disk;
            // otherwise the picker opens at its own default.
            var preferred = _queue.RecentFolders.PreferredPath(_queue.ImageDirectory);
            if (!string.IsNullOrWhiteSpace(preferred) && System.IO.Directory.Exists(preferred))
            {
                suggested = await StorageProvider.TryGetFolderFromPathAsync(preferred);
            }

            var chosen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = LocalizationService.Instance.Text["ExportDialog_Title"],
                AllowMultiple = false,
                SuggestedStartLocation = suggested
            });
            // An empty result means the picker was cancelled: the dialog stays open, and the
            // finally block clears the flag for another try.
            if (chosen.Count == 0)
            {
                return;
            }

            // Options are stored on the queue only after a folder is chosen, so a cancelled picker
            // leaves them unchanged.
            _queue.DreamstimeExport = vm.ToDreamstimeOptions();
            var dest = chosen[0].Path.LocalPath;
            try
            {
                // The export reads the folder's saved config, so the job card's live values are saved first.
                await _queue.SaveCurrentFolderConfigAsync();
                var copied = await _exportService.ExportFolderAsync(
                    _queue.ImageDirectory,
                    dest,
                    formats,
                    _queue.IncludeFolderNameInExport);
                var t = LocalizationService.Instance.Text;
                _notifications?.Show(
                    t["AppTitle"],
                    t.Plural("Queue_ExportSuccess", ("count", copied)),
                    Avalonia.Controls.Notifications.NotificationType.Success);
            }
            catch (Exception ex)
            {
                // A failure while saving the config or exporting becomes an error notification
                // carrying the exception message.
                var t = LocalizationService.Instance.Text;
                _notifications?.Show(
                    t["AppTitle"],
                    t.Format("Queue_ExportErrorNotification", ex.Message),
                    Avalonia.Controls.Notifications.NotificationType.Error);
            }

            // Reached after both success and failure, but not after a cancelled picker.
            Close();
        }
        finally
        {
            _exporting = false;
        }
    }
}
