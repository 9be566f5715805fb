using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Models;
using Valdazo.Services;

namespace Valdazo.ViewModels.Queue;

// Currently-selected-file pane on the Queue screen, and host of the per-file editor: title/
// description/keyword editing (begin/save/cancel), copy-to-clipboard actions, generated-preview
// loading, and the computed display properties.
public partial class SelectedFileViewModel : ObservableObject, IDisposable
{
    private readonly IPreviewService _previewService;
    private readonly INotificationService _notifications;
    private readonly IClipboardService _clipboard;
    private readonly IMetadataEditService _edits;
    private readonly IUiTextSource _texts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileNameDisplay))]
    [NotifyPropertyChangedFor(nameof(ExifSummaryDisplay))]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private FileRowItem? _file;

    [ObservableProperty]
    private Bitmap? _preview;

    [ObservableProperty]
    private bool _isPreviewLoading;

    private string? _folderPath;

    // UI snapshotted on begin-edit so cancel can revert; null when no edit in progress.
    private EditSnapshot? _edit;

    // Edit fields (Title, Description) live on FileRowItem; the Keywords area also has bindable per-screen VM state.
    [ObservableProperty]
    private string _newKeywordText = "";

    [ObservableProperty]
    private bool _isSaving;

    private CancellationTokenSource? _previewCts;

    // Validation caps. MaxKeywords limits how many keywords the editor accepts; MaxKeywordLength
    // truncates an over-length keyword when it is added.
    private const int MaxKeywords = 50;
    private const int MaxKeywordLength = 50;

    public SelectedFileViewModel(
        IPreviewService previewService,
        INotificationService notifications,
        IClipboardService clipboard,
        IMetadataEditService edits,
        IUiTextSource texts)
    {
        _previewService = previewService;
        _notifications = notifications;
        _clipboard = clipboard;
        _edits = edits;
        _texts = texts;
        texts.TextChanged += OnTextChanged;
    }

    // Re-resolves every text-backed display property when the UI text catalog changes.
    private void OnTextChanged(object? sender, UiTextChange change)
    {
        OnPropertyChanged(nameof(FileNameDisplay));
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(DescriptionText));
        OnPropertyChanged(nameof(ExifSummaryDisplay));
    }

    // Resolved property that live-updates on a catalog swap (via [NotifyPropertyChangedFor]).
    public string FileNameDisplay => string.IsNullOrEmpty(File?.FileName) ? _texts.Text["Preview_NoFileLabel"] : File.FileName;

    // The EXIF text comes from MediaExifInfo (cached on FileRowItem); until it is loaded a loading label is shown.
    public string ExifSummaryDisplay => File?.CachedExif is { } exif ? exif.ToDisplayString() ?? _texts.Text["Preview_ExifNone"] : _texts.Text["Preview_ExifLoading"];

    // True when `File` is the row currently being edited (the edit snapshot is bound to a row).
    public bool IsEditing => _edit is not null && ReferenceEquals(_edit.Row, File);

    public string TitleText => string.IsNullOrWhiteSpace(File?.GeneratedTitle) ? _texts.Text["SelectedFile_TitlePlaceholder"] : File.GeneratedTitle!;
    public string DescriptionText => string.IsNullOrWhiteSpace(File?.Description) ? _texts.Text["SelectedFile_DescriptionPlaceholder"] : File.Description!;

    /// <summary>
    /// Changing the selected file can change IsEditing, so every edit command's CanExecute has to
    /// be re-run.
    /// </summary>
    partial void OnFileChanged(FileRowItem? value) => RaiseEditCommands();

    partial void OnIsSavingChanged(bool value) => RaiseEditCommands();

    [RelayCommand]
    private Task CopyTitleAsync() => _clipboard.CopyAsync(File?.GeneratedTitle, _texts.Text["SelectedFile_NotificationTitleCopied"]);

    [RelayCommand]
    private Task CopyDescriptionAsync() => _clipboard.CopyAsync(File?.Description, _texts.Text["SelectedFile_NotificationDescriptionCopied"]);

    [RelayCommand]
    private Task CopyKeywordsAsync() => _clipboard.CopyAsync(File?.Keywords is { } keywords ? string.Join(", ", keywords) : null, _texts.Text["SelectedFile_NotificationKeywordsCopied"]);

    // ---- Editing ----

    [RelayCommand(CanExecute = nameof(CanBeginEdit))]
    private void BeginEdit()
    {
        if (File is null) return;
        // A keyword draft left from an earlier edit would otherwise reappear in the freshly-opened editor.
        NewKeywordText = string.Empty;
        // FolderPath is not snapshotted: SetFile cancels any edit on a selection change, so it still
        // matches the current folder at save time.
        _edit = new EditSnapshot(File, _folderPath, File.GeneratedTitle, File.Description, new List<string>(File.Keywords));
        OnPropertyChanged(nameof(IsEditing));
        RaiseEditCommands();
    }

    private bool CanBeginEdit() => File is not null && !IsEditing && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanCancelEdit))]
    private void CancelEdit() => RevertEdit();

    private bool CanCancelEdit() => IsEditing && !IsSaving;

    // Restores the snapshot, assigning a *new* Keywords collection rather than clearing and
    // refilling the current one.
    private void RevertEdit()
    {
        if (_edit is null) return;
        _edit.Row.GeneratedTitle = _edit.Title;
        _edit.Row.Description = _edit.Description;
        // Any handlers still attached to the old Keywords collection do not see the restored list;
        // listeners see the change through the Keywords property instead.
        _edit.Row.Keywords = new System.Collections.ObjectModel.ObservableCollection<string>(_edit.Keywords);
        NewKeywordText = string.Empty;
        SetEdit(null);
    }

    [RelayCommand(CanExecute = nameof(CanSaveEdit))]
    private async Task SaveEditAsync()
    {
        if (_edit is not { } snapshot) return;
        var row = snapshot.Row;
        // When no folder was given with the selection, nothing is written and the editor stays
        // open.
        if (string.IsNullOrEmpty(snapshot.FolderPath))
        {
            var t = _texts.Text;
            _notifications.Show(t["SelectedFile_NotificationCannotSaveTitle"], t["SelectedFile_NotificationFolderNotSetMessage"], Avalonia.Controls.Notifications.NotificationType.Error);
            return;
        }

        // Setting IsSaving re-runs CanExecute for every edit command, which blocks begin, cancel,
        // keyword changes and a second save until the write finishes.
        IsSaving = true;
        try
        {
            var draft = new MediaMetadata
            {
                Title = row.GeneratedTitle ?? "",
                Description = row.Description ?? "",
                Keywords = [.. row.Keywords],
            };
            // The service writes the edited metadata back into the file.
            await _edits.SaveEditAsync(snapshot.FolderPath, row.FilePath, row.IsVideo, draft, CancellationToken.None);

            // The snapshot is cleared only after a successful write; on failure it is kept so the
            // user can retry or cancel.
            SetEdit(null);
            var t = _texts.Text;
            _notifications.Show(t["SelectedFile_NotificationSavedTitle"], t.Format("SelectedFile_NotificationSavedMessageFormat", row.FileName), Avalonia.Controls.Notifications.NotificationType.Success);
        }
        catch (Exception ex)
        {
            var t = _texts.Text;
            // While the row is still selected the editor stays open for a retry. If the selection
            // moved on during the save, the edit is discarded and the row reverted.
            var discarding = !ReferenceEquals(row, File);
            _notifications.Show(
                t["SelectedFile_NotificationSaveFailedTitle"],
                discarding ? t.Format("SelectedFile_NotificationSaveDiscardedMessageFormat", row.FileName, ex.Message) : ex.Message,
                Avalonia.Controls.Notifications.NotificationType.Error);
            // RevertEdit works on the snapshot's row rather than File, so it restores the row that
            // was being saved even though another file is now selected.
            if (discarding) RevertEdit();
        }
        finally
        {
            IsSaving = false;
        }
    }

    private bool CanSaveEdit() => IsEditing && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanModifyKeywords))]
    private void RemoveKeyword(string? keyword)
    {
        if (File is null || string.IsNullOrEmpty(keyword)) return;
        File.Keywords.Remove(keyword);
    }

    [RelayCommand(CanExecute = nameof(CanModifyKeywords))]
    private void AddKeyword()
    {
        if (File is null) return;
        var kw = (NewKeywordText ?? "").Trim();
        if (kw.Length == 0) return;
        // The keyword is truncated before the duplicate check, so a 60-character entry whose first
        // 50 characters match an existing keyword is rejected as a duplicate.
        if (kw.Length > MaxKeywordLength) kw = kw[..MaxKeywordLength];
        // Once 50 keywords are present, the add does nothing and the draft text stays in the box.
        if (File.Keywords.Count >= MaxKeywords) return;
        if (File.Keywords.Contains(kw)) return;
        File.Keywords.Add(kw);
        NewKeywordText = string.Empty;
    }

    // Moves an existing keyword to another spot (drag-and-drop in the edit area).
    // TargetIndex is the keyword's new index in the list.
    [RelayCommand(CanExecute = nameof(CanModifyKeywords))]
    private void MoveKeyword(KeywordMove? move)
    {
        if (File is null || move is null) return;
        var keywords = File.Keywords;
        var from = keywords.IndexOf(move.Keyword);
        // An out-of-range target or a keyword that is not in the list is ignored; for a list of 5,
        // TargetIndex must be from 0 to 4.
        if (from < 0 || move.TargetIndex < 0 || move.TargetIndex >= keywords.Count || move.TargetIndex == from) return;
        keywords.Move(from, move.TargetIndex);
    }

    private bool CanModifyKeywords() => IsEditing && !IsSaving;

    // Sets the edit snapshot (or clears it) and re-runs every edit command's CanExecute in one shot.
    private void SetEdit(EditSnapshot? edit)
    {
        _edit = edit;
        OnPropertyChanged(nameof(IsEditing));
        RaiseEditCommands();
    }

    private void RaiseEditCommands()
    {
        BeginEditCommand.NotifyCanExecuteChanged();
        SaveEditCommand.NotifyCanExecuteChanged();
        CancelEditCommand.NotifyCanExecuteChanged();
        AddKeywordCommand.NotifyCanExecuteChanged();
        RemoveKeywordCommand.NotifyCanExecuteChanged();
        MoveKeywordCommand.NotifyCanExecuteChanged();
    }

    public void SetFile(FileRowItem? file, string? folderPath)
    {
        // Abandon a selection change mid-edit (reverts the editor before the new file loads).
        if (CanCancelEdit()) CancelEdit();

        // Drop the editor subscription on the previous file before the next assignment.
        if (File is not null) File.PropertyChanged -= OnFilePropertyChanged;
        File = file;
        _folderPath = folderPath;
        if (File is not null) File.PropertyChanged += OnFilePropertyChanged;
        NotifyComputedProperties();
        // The task is not awaited; stale results are discarded inside LoadPreviewAsync rather than
        // by the caller.
        LoadPreviewAsync(file);
    }

    private void OnFilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(FileRowItem.GeneratedTitle):
            case nameof(FileRowItem.Description):
            case nameof(FileRowItem.TitleLength):
            case nameof(FileRowItem.KeywordCount):
            case nameof(FileRowItem.Keywords):
            case nameof(FileRowItem.DescriptionLength):
            case nameof(FileRowItem.Status):
                NotifyComputedProperties();
                break;
            case nameof(FileRowItem.CachedExif):
                OnPropertyChanged(nameof(ExifSummaryDisplay));
                break;
        }
    }

    private void NotifyComputedProperties()
    {
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(DescriptionText));
    }

    private async Task LoadPreviewAsync(FileRowItem? file)
    {
        // Cancel and dispose the previous load first, so its result is dropped by the identity
        // checks below; the preview is cleared right away so the old image never shows against the
        // new file.
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
        Preview = null;
        IsPreviewLoading = false;
        if (file is null) return;

        var cts = new CancellationTokenSource();
        _previewCts = cts;
        IsPreviewLoading = true;
        var result = await _previewService.LoadAsync(file, cts.Token);
        // Drop the result when this load was cancelled or a newer load has replaced it.
        if (cts.IsCancellationRequested || !ReferenceEquals(cts, _previewCts)) return;
        UiThread.Run(() =>
        {
            // Checked again inside the UI-thread callback because a selection change can cancel or
            // replace this load between the dispatch and the callback running.
            if (cts.IsCancellationRequested || !ReferenceEquals(cts, _previewCts)) return;
            Preview = result.Bitmap;
            IsPreviewLoading = false;
            if (result.Failed)
            {
                var t = _texts.Text;
                _notifications.Show(t["SelectedFile_NotificationPreviewFailedTitle"], t["SelectedFile_NotificationPreviewFailedMessage"], Avalonia.Controls.Notifications.NotificationType.Error);
            }
        });
    }

    public void Dispose()
    {
        _texts.TextChanged -= OnTextChanged;
        var cts = _previewCts;
        _previewCts = null;
        if (cts is not null)
        {
            // Cancel can throw once the source is disposed, so that exception is ignored; the
            // field is cleared first so an in-flight load sees it was replaced.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            cts.Dispose();
        }
        if (File is not null) File.PropertyChanged -= OnFilePropertyChanged; // drop the editor subscription
    }

    public sealed record KeywordMove(string Keyword, int TargetIndex);

    private sealed record EditSnapshot(FileRowItem Row, string? FolderPath, string? Title, string? Description, List<string> Keywords);
}
