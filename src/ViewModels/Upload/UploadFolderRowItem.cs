using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Data.Entities;
using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

public sealed partial class UploadFolderRowItem(string path) : ObservableObject
{
    /// <summary>
    /// Shared empty lists are the starting values, so the first Apply with no targets or chips
    /// compares equal and writes nothing.
    /// </summary>
    private static readonly IReadOnlyList<TargetBarItem> NoBars = [];
    private static readonly IReadOnlyList<ArchiveChipItem> NoChips = [];

    public string Path { get; } = path;

    [ObservableProperty]
    public partial string Name { get; set; } = "";

    [ObservableProperty]
    public partial string StateText { get; set; } = "";

    [ObservableProperty]
    public partial StatusTone StateTone { get; set; }

    [ObservableProperty]
    public partial UploadActionKind? Action { get; set; }

    [ObservableProperty]
    public partial string ActionText { get; set; } = "";

    [ObservableProperty]
    public partial bool IsActionEnabled { get; set; }

    [ObservableProperty]
    public partial bool ShowRetry { get; set; }

    [ObservableProperty]
    public partial string RetryText { get; set; } = "";

    [ObservableProperty]
    public partial bool ShowDismiss { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<TargetBarItem> Bars { get; set; } = NoBars;

    [ObservableProperty]
    public partial string FinishedText { get; set; } = "";

    [ObservableProperty]
    public partial IReadOnlyList<ArchiveChipItem> Chips { get; set; } = NoChips;

    // The one question this folder is waiting on, if any.
    private RelocateStep _step = new Closed();

    public bool IsRelocating => _step is not Closed;
    /// <summary>
    /// Null unless the link confirmation is open.
    /// </summary>
    public string? PendingRelinkPath => (_step as ConfirmingLink)?.ChosenPath;
    public bool IsConfirmingRelink => _step is ConfirmingLink;

    // The texts of the open question, held apart from the status line so a redrawn
    //   overview keeps the question open.
    [ObservableProperty]
    public partial string RelocateText { get; private set; } = "";

    [ObservableProperty]
    public partial string? RelocateError { get; private set; }

    /// <summary>
    /// Asks where this folder has moved to. <paramref name="refusal" /> is why the last
    ///   answer was refused, when it was; its text shows under the question.
    /// </summary>
    internal void AskForLocation(UiText text, RelinkRefusal? refusal = null) =>
        Open(new AskingLocation(refusal), text);

    /// <summary>
    /// The confirmation for a chosen folder whose name matches none here. The question names
    ///   both folders rather than asking in the abstract.
    /// </summary>
    internal void AskToLinkAnyway(string chosenPath, UiText text) => Open(new ConfirmingLink(chosenPath), text);

    internal void WithdrawLinkAnyway(UiText text)
    {
        // A card with no question open stays closed. Otherwise it falls back to asking for the
        // location with no refusal, so the old refusal text is dropped.
        if (_step is Closed)
            return;
        Open(new AskingLocation(null), text);
    }

    internal void CloseRelocate() => SetStep(new Closed(), "", null);

    private void Open(OpenStep step, UiText text)
    {
        // The error is null for a link confirmation, so opening one clears any refusal shown while
        // asking.
        var (movedText, error) = TextsOf(step, text);
        SetStep(step, movedText, error);
    }

    private void SetStep(RelocateStep step, string relocateText, string? relocateError)
    {
        // These three are computed from _step, so the generated setters never announce them;
        // snapshot them first so only the ones that really change raise PropertyChanged.
        var wasRelocating = IsRelocating;
        var wasConfirming = IsConfirmingRelink;
        var pending = PendingRelinkPath;

        _step = step;
        RelocateText = relocateText;
        RelocateError = relocateError;

        // Compared after _step and both texts are written, so bindings never see a new flag next
        // to an old text.
        if (IsRelocating != wasRelocating) OnPropertyChanged(nameof(IsRelocating));
        if (IsConfirmingRelink != wasConfirming) OnPropertyChanged(nameof(IsConfirmingRelink));
        if (PendingRelinkPath != pending) OnPropertyChanged(nameof(PendingRelinkPath));
    }

    private (string MovedText, string? Error) TextsOf(OpenStep step, UiText text)
    {
        // The texts embed Name, so they go stale when the folder is renamed; Apply calls this
        // again after Name is updated.
        return step switch
        {
            ConfirmingLink confirming => (text.Format("Uploads_RelinkNoMatchFormat",
                    UploadPaths.FolderName(confirming.ChosenPath), Name),
                null),
            AskingLocation asking => (text.Format("Uploads_MovedFormat", Name, Path), RefusalText(asking.Refusal, text)),
            _ => throw new InvalidOperationException($"Unknown relocate step {step}."),
        };
    }

    /// <summary>
    /// A RelinkRefusal value not listed here throws rather than showing an empty line.
    /// </summary>
    private static string? RefusalText(RelinkRefusal? refusal, UiText text) => refusal switch
    {
        null => null,
        RelinkRefusal.TargetMissing => text["Uploads_RelinkMissing"],
        RelinkRefusal.TargetHasHistory => text["Uploads_RelinkHasHistory"],
        RelinkRefusal.Busy => text["Uploads_RelinkBusy"],
        _ => throw new ArgumentOutOfRangeException(nameof(refusal), refusal, null),
    };

    /// <summary>
    /// Each call overwrites every status field from folder. stoppedAccountKeys marks targets whose
    /// account is stopped, by AccountKey.
    /// </summary>
    internal void Apply(FolderOverview folder, IReadOnlySet<string> stoppedAccountKeys, UiText text,
                        TimeZoneInfo zone)
    {
        // Rebuilding the bars and chips on every redraw would replace the UI items and
        //   make the card reflow; skipping the write when nothing changed keeps the layout.
        Name = folder.Name;

        var (line, tone) = UploadOverviewText.StateLine(folder, stoppedAccountKeys, text, zone);
        StateText = line;
        StateTone = tone;

        // The action is cleared both when no session is open and when the rules offer none for it.
        if (folder.OpenState is { } state && UploadActionRules.SessionAction(state, folder.AnyUploading) is { } action)
        {
            Action = action.Kind;
            ActionText = UploadActionRules.ActionText(action, text);
            IsActionEnabled = action.IsEnabled;
        }
        else
        {
            Action = null;
            ActionText = "";
            IsActionEnabled = false;
        }

        ShowRetry = folder.RetryableFiles > 0;
        // This is formatted even when ShowRetry is false; with zero files it is simply hidden.
        RetryText = text.Format("Uploads_RetryFormat", folder.RetryableFiles);
        ShowDismiss = folder.FailedFiles > 0;
        FinishedText = UploadOverviewText.FinishedLine(folder, text, zone);

        var newBars = folder.Targets
            .Select(t =>
            {
                var (name, fill, isError, tip) = UploadOverviewText.Bar(t, stoppedAccountKeys.Contains(t.AccountKey), text);
                return new TargetBarItem(name, fill, isError, tip);
            })
            .ToArray();
        // SequenceEqual compares the items pairwise with Equals and also compares the counts. Only
        // when these differ does the fresh array replace the bound one.
        if (!newBars.SequenceEqual(Bars)) Bars = newBars;

        var newChips = folder.Chips
            .Select(c =>
            {
                var (initials, badge, tooltip) = UploadOverviewText.Chip(c, text);
                return new ArchiveChipItem(initials, badge, c.IsComplete, tooltip);
            })
            .ToArray();
        // Same rule as the bars: the chip list is replaced only when an item or the count differs.
        if (!newChips.SequenceEqual(Chips)) Chips = newChips;

        // An open question stays open; only its texts follow the redrawn folder.
        if (_step is not OpenStep step) return;

        (RelocateText, RelocateError) = TextsOf(step, text);
    }

    /// <summary>
    /// Each instance of this closed set of steps is the whole relocate state. The step is swapped
    /// rather than changed, so SetStep can compare before and after.
    /// </summary>
    private abstract record RelocateStep;

    // Nothing open: the state the card starts in and the one `CloseRelocate` puts it back in.
    private sealed record Closed() : RelocateStep;

    /// <summary>
    /// Only these steps carry texts. Apply refreshes the texts for these and leaves Closed
    /// untouched.
    /// </summary>
    private abstract record OpenStep : RelocateStep;

    // `Refusal` is why the last answer was refused, when it was.
    private sealed record AskingLocation(RelinkRefusal? Refusal) : OpenStep;

    // `ChosenPath` is the folder the chooser handed back, carried through the question so the
    //   confirmation can name it.
    private sealed record ConfirmingLink(string ChosenPath) : OpenStep;
}
