namespace Valdazo.ViewModels.Upload;

using Valdazo.Data.Entities;
using Valdazo.Services;
using Valdazo.Services.Upload;

/// <summary>The action the upload primary button offers next. A value object — two actions are
/// equal when they would render the same button, which is what makes it a safe thing to key the
/// handler off (<see cref="UploadActionRules.For"/> names the action it describes; the caller executes on
/// the kind, not on the button's text).</summary>
public sealed record UploadAction(UploadActionKind Kind, int ReadyFiles, bool IsEnabled, bool IsSelection = false);

/// <param name="Text">The footer line shown under the upload list.</param>
public sealed record UploadFooter(string Text, bool ShowAddToUpload, string AddText);

/// <summary>The pure rules of the Upload screen: what the primary button does, what its label says
/// in the current language, what the footer says, and what the stock summary reads.</summary>
/// <remarks>
/// Everything here is a function of view-model state — no window, no patch, no database, no network.
/// That is the point: a button whose label and behaviour can disagree must be decided in one place
/// the tests can drive, with and without a picture on screen. If a new rule wants the window or a
/// display setting, it does not belong here.
/// </remarks>
public static class UploadActionRules
{
    /// <summary>The action while a session is open, or <see langword="null"/> when there is none and
    /// the screen offers a brand-new upload instead. While a file is still uploading a paused session
    /// only shows a disabled "pausing" button.</summary>
    public static UploadAction? SessionAction(UploadSessionState openSession, bool anyUploading)
    {
        return openSession switch
        {
            // An opened session is the user's last deliberate act: reopening it pauses it. Enabled
            // even mid-upload — a click only makes the cycle stop after the file it is on, so there
            // is nothing to wait for first.
            UploadSessionState.Running => new UploadAction(UploadActionKind.Pause, 0, true),
            // A parked session is resumable. Resume starts a cycle, and at most one cycle runs at
            // once, so while that is not yet true the click must not be offered at all — not offered
            // and ignored, and not rejected with a message after the fact. Once the file in flight
            // lands the park finishes and this button comes back.
            UploadSessionState.Paused or UploadSessionState.Interrupted when !anyUploading
                => new UploadAction(UploadActionKind.Resume, 0, true),
            UploadSessionState.Paused or UploadSessionState.Interrupted when anyUploading
                => new UploadAction(UploadActionKind.Pausing, 0, false),
            _ => null,
        };
    }

    /// <summary>When <paramref name="pickedReadyFileCount"/> is given the button starts a
    /// <b>selection</b>: it uploads exactly that many files. Without a selection it starts an
    /// "upload all waiting work" session over <paramref name="readyFileCount"/> files. An open
    /// session's own action takes precedence over both.</summary>
    public static UploadAction For(UploadSessionState? openSession, bool anyUploading,
        int readyFileCount, int? pickedReadyFileCount)
    {
        // A session whose state yields no action (anything but open, paused or parked) falls
        // through to a brand-new upload, as if none were open.
        if (openSession is { } open)
        {
            if (SessionAction(open, anyUploading) is { } onSession)
            {
                return onSession;
            }
        }

        // The selection only tightens what a brand-new session would pick.
        var ready = pickedReadyFileCount ?? readyFileCount;
        // Enabled only when there is something to send, so zero ready files or an empty selection
        // renders a disabled button. A selection of 3 out of 10 ready files gives ReadyFiles 3 and
        // IsSelection true.
        return new UploadAction(UploadActionKind.Upload, ready,
            ready > 0, IsSelection: pickedReadyFileCount is not null);
    }

    /// <summary>The label for an action, in the active language.</summary>
    /// <remarks>
    /// Separate from <see cref="For"/> because catalogue lookups need the loaded language, which the
    /// rules stay clear of. The caller maps <paramref name="action"/>.<see cref="UploadAction.Kind"/>
    /// rather than the text, so rendering the button and deciding what it does are kept apart and
    /// the decision stays testable.
    /// </remarks>
    public static string ActionText(UploadAction action, UiText text)
    {
        // Any kind without a label here throws rather than rendering a blank button, so a new kind
        // must be given text in the same change.
        return action.Kind switch
        {
            UploadActionKind.Upload => text.Plural(
                action.IsSelection ? "Upload_UploadSelected" : "Upload_UploadFiles",
                ("count", action.ReadyFiles)),
            UploadActionKind.Pause => text["Upload_Pause"],
            UploadActionKind.Pausing => text["Upload_Pausing"],
            UploadActionKind.Resume => text["Upload_Resume"],
            _ => throw new ArgumentOutOfRangeException(nameof(action), action.Kind, null),
        };
    }

    /// <summary>The footer line and whether the dialog shows "Add to upload", decided together
    /// because they are one question — what would this session do if the user clicked now?</summary>
    /// <remarks>
    /// <c>NewReady</c> states what clicking Upload will <i>do</i>, and how many. The offer is only
    /// made while a session is open, paused or parked, and in Auto mode only when that session is a
    /// selection. Otherwise the footer reports describing files, then files without metadata.
    /// </remarks>
    public static UploadFooter Footer(UploadPlan plan, UploadSession? openSession, bool autoUpload,
        int? pickedReadyFileCount, UiText text)
    {
        var addText = text["Upload_AddToUpload"];

        // Auto mode keeps pulling in new work by itself, so the offer to add more only makes sense
        // there when the session is a fixed selection.
        if (openSession is { State: UploadSessionState.Running or UploadSessionState.Paused
                                 or UploadSessionState.Interrupted }
            && (!autoUpload || openSession.IsSelection))
        {
            // With no selection the offer covers every ready file in the plan; with one it covers
            // exactly the picked count, and the add button then names that count.
            var picked = pickedReadyFileCount ?? plan.ReadyFileCount;
            // Zero files to add means nothing to offer, so the footer falls through to the
            // describing and metadata checks below.
            if (picked > 0)
            {
                return new UploadFooter(
                    text.Plural("Upload_Footer_NewReady", ("count", picked)),
                    ShowAddToUpload: true,
                    AddText: pickedReadyFileCount is null
                        ? addText
                        : text.Plural("Upload_AddSelected", ("count", picked)));
            }
        }

        // Order matters: files still being described are reported ahead of files lacking metadata,
        // and only one line is ever shown.
        if (plan.DescribingCount > 0)
        {
            return new UploadFooter(
                text.Plural("Upload_Footer_Describing", ("count", plan.DescribingCount)),
                false, addText);
        }

        if (plan.NoMetadataCount > 0)
        {
            return new UploadFooter(
                text.Plural("Upload_Footer_NoMetadata", ("count", plan.NoMetadataCount)),
                false, addText);
        }

        // Reached only when nothing is describing and nothing lacks metadata.
        return new UploadFooter(text["Upload_Footer_AllHaveMetadata"], false, addText);
    }

    /// <summary>The session roll-up legend: enabled stocks only, and the done figure counts what
    /// has been uploaded to them — a number padded by a stock the operator has switched off is a
    /// number the UI is lying about.</summary>
    public static string Summary(UploadPlan plan, UiText text)
    {
        // Disabled stocks are dropped before summing, so both the eligible and the done totals
        // reflect enabled stocks only. Two enabled stocks with 5 and 3 eligible, 2 and 1 uploaded,
        // read as 8 files over 2 stocks with 3 done.
        var enabled = plan.TargetSummaries.Where(s => s.Enabled).ToList();
        return text.Plural("Upload_StockSummary",
            ("count", enabled.Sum(s => s.Eligible)),
            ("stocks", text.Plural("Uploads_StockCount", ("count", enabled.Count))),
            ("done", enabled.Sum(s => s.Uploaded)));
    }

    /// <summary>The label for the reason a session was paused, or <see langword="null"/> when there
    /// is none to show. Catalogued rather than hard-coded, so each wording is one catalogue entry
    /// per language.</summary>
    public static string? PauseReasonText(UploadPauseReason? reason, UiText text)
    {
        // Only a missing folder has wording; any other reason, or none, shows no label.
        return reason switch
        {
            UploadPauseReason.FolderNotFound => text["Upload_PausedFolderNotFound"],
            _ => null,
        };
    }
}
