using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Status-line / finished-line / bar text of an Uploads folder row, shared by
/// the sidebar row and the archive detail card, so both describe the same
/// upload-log facts the same way.
/// </summary>
public static class UploadOverviewText
{
    private const string Separator = " · ";

    /// <summary>
    /// The folder state line with its tone. The attention part leads, then the
    /// file count, the stopped accounts and the failed part, in that order.
    /// A failed folder shows its finished date and failed part only.
    /// </summary>
    public static (string Text, StatusTone Tone) StateLine(FolderOverview folder,
        IReadOnlySet<string> stoppedAccountKeys, UiText text, TimeZoneInfo zone)
    {
        var parts = new List<string>();
        var tone = StatusTone.Normal;
        var noSummaryParts = true;

        switch (folder.Attention)
        {
            case FolderAttention.Running:
                parts.Add(text["Uploads_State_Uploading"]);
                break;
            case FolderAttention.Paused:
                parts.Add(text["Uploads_State_Paused"]);
                break;
            case FolderAttention.FolderNotFound:
                parts.Add(text["Uploads_State_FolderNotFound"]);
                tone = StatusTone.Warn;
                break;
            case FolderAttention.Interrupted:
                parts.Add(text["Uploads_State_Interrupted"]);
                tone = StatusTone.Warn;
                break;
            case FolderAttention.Failed:
                // The historical verdict lists no stopped accounts.
                noSummaryParts = false;
                tone = StatusTone.Danger;
                // A failed folder with no finished time shows the failed part alone.
                if (folder.LastFinishedAt is { } finished)
                    parts.Add(text.Format("Uploads_State_FinishedFormat", ShortDay(JournalTime.ToLocal(finished, zone), text.Language)));
                parts.Add(FailedPart(folder, text));
                break;
            // Folders needing no attention get an empty line with Normal tone, not a bare file
            // count.
            default:
                return (string.Empty, StatusTone.Normal);
        }

        if (noSummaryParts)
        {
            // Zero eligible files leaves out the count part, so the line never reads as zero
            // files.
            if (folder.FilesEligible > 0)
                parts.Add(text.Plural("Uploads_State_Files",
                    ("count", folder.FilesEligible), ("done", folder.FilesDone)));
            // Each stopped account adds its own part in target order and raises the tone to
            // Danger, overriding the Warn set above.
            foreach (var target in folder.Targets.Where(t => stoppedAccountKeys.Contains(t.AccountKey)))
            {
                parts.Add(text.Format("Uploads_State_StoppedFormat", StockName(target.DisplayName, target.AccountName)));
                tone = StatusTone.Danger;
            }
            if (folder.FailedFiles > 0)
            {
                parts.Add(FailedPart(folder, text));
                tone = StatusTone.Danger;
            }
        }

        return (string.Join(Separator, parts), tone);
    }

    /// <summary>The failed part, nothing of which depends on the folder's state.</summary>
    private static string FailedPart(FolderOverview folder, UiText text) =>
        text.Plural("Uploads_State_Failed",
            ("count", folder.FileCount), ("failed", folder.FailedFiles));

    /// <summary>The archive detail's finished part ("Finished May 10 · 24 files").</summary>
    public static string FinishedLine(FolderOverview folder, UiText text, TimeZoneInfo zone)
    {
        if (folder.LastFinishedAt is not { } finished) return string.Empty;
        return text.Format("Uploads_FinishedFormat",
            ShortDay(JournalTime.ToLocal(finished, zone), text.Language),
            text.Plural("Uploads_FileCount", ("count", folder.FileCount)));
    }

    /// <summary>The month header's name — the capitalized .NET month name.</summary>
    public static string MonthName(ArchiveMonth month, UiText text)
    {
        var name = text.Language.DateTimeFormat.GetMonthName(month.Month);
        // Guards the substring below; a culture can return an empty month name, such as a
        // thirteenth month.
        if (name.Length == 0) return name;
        // Only the first letter is raised, with the display culture's casing rules; the rest keeps
        // the culture's own form.
        return text.Language.TextInfo.ToUpper(name[0]) + name[1..];
    }

    /// <summary>The month header's counts ("4 folders · 37 files").</summary>
    public static string MonthCounts(ArchiveMonth month, UiText text) =>
        text.Format("Uploads_MonthCountsFormat",
            text.Plural("Uploads_FolderCount", ("count", month.Folders.Count)),
            text.Plural("Uploads_FileCount", ("count", month.FileCount)));

    /// <summary>
    /// A stock chip's content: the initials, the badge fraction
    /// (✓ when complete) and the tooltip sentence.
    /// </summary>
    public static (string Initials, string Badge, string Tooltip) Chip(ArchiveChip chip, UiText text) => (
        chip.Initials,
        chip.IsComplete ? "✓" : string.Format(text.Language, "{0}/{1}", chip.Uploaded, chip.Total),
        text.Plural("Uploads_ChipTooltip",
            ("count", chip.Total), ("stock", StockName(chip.DisplayName, chip.AccountName)), ("done", chip.Uploaded)));

    /// <summary>
    /// A target's per-destination piece: the progress-bar fill fraction (0 when
    /// nothing is eligible), whether the bar shows an error (some file failed
    /// or the upload stopped) and the bar tooltip.
    /// </summary>
    public static (string Initials, double Fill, bool IsError, string Tooltip) Bar(TargetProgress target, bool stopped, UiText text) => (
        target.Initials,
        target.Eligible > 0 ? (double)target.Uploaded / target.Eligible : 0,
        DestinationStatusRules.IsBarError(true, target.Failed > 0, stopped),
        text.Format("Uploads_BarTooltipFormat", StockName(target.DisplayName, target.AccountName), target.Uploaded, target.Eligible));

    /// <summary>
    /// The resume banner for interrupted folders: one folder names the folder,
    /// its done count and its accounts; several sum the eligible and done files.
    /// </summary>
    public static string Banner(IReadOnlyList<FolderOverview> interrupted, UiText text) => interrupted.Count switch
    {
        0 => string.Empty,
        1 when interrupted[0].FilesEligible != 0 => text.Plural("Uploads_BannerFolder",
            ("count", interrupted[0].FilesEligible), ("name", interrupted[0].Name),
            ("done", interrupted[0].FilesDone),
            ("stocks", text.Plural("Uploads_StockCount", ("count", interrupted[0].StockCount)))),
        1 => text.Format("Uploads_BannerOneNoCountFormat", interrupted[0].Name),
        _ => text.Plural("Uploads_BannerFolders",
            ("count", interrupted.Sum(f => f.FilesEligible)),
            ("folders", text.Plural("Uploads_FolderCount", ("count", interrupted.Count))),
            ("done", interrupted.Sum(f => f.FilesDone))),
    };

    /// <summary>"Name · Account" when the destination spells an account, else the bare name.</summary>
    public static string StockName(string displayName, string accountName) =>
        string.IsNullOrWhiteSpace(accountName) ? displayName : $"{displayName}{Separator}{accountName}";

    /// <summary>
    /// The short date: the culture's own month/day pattern with a short month
    /// name ("MMMM" → "MMM"), rendered in the display culture.
    /// </summary>
    private static string ShortDay(DateTime day, System.Globalization.CultureInfo language)
    {
        // Ordinal replace shortens only an exact "MMMM"; a pattern already using "MMM" passes
        // through unchanged, so "MMMM d" becomes "MMM d".
        var pattern = language.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
        return day.ToString(pattern, language);
    }

}

/// <summary>One file row of the Uploads grid: the pick state plus the read-only cells.</summary>
public sealed partial class UploadRowItem : ObservableObject
{
    public UploadRowItem(FileRowItem file)
    {
        File = file;
        Slots = [];
        // The field is set directly so construction raises no change notification before any plan
        // is applied.
        _doneText = "—";
    }

    public FileRowItem File { get; }
    public string FileName => File.FileName;
    public ObservableCollection<UploadSlotItem> Slots { get; }

    /// <summary>The plan this row was last fed from.</summary>
    public FileUploadPlan? Plan { get; internal set; }

    internal void ApplyFile(FileUploadPlan? file)
    {
        Plan = file;
        if (file is null)
        {
            DoneText = "—";
            DoneTone = DoneTone.Neutral;
            IsChangedAfterUpload = false;
            UploadedAccountCount = 0;
            return;
        }
        // Invariant culture keeps the fraction digits and slash the same in every display
        // language.
        DoneText = file.Eligible == 0 ? "—" : string.Create(CultureInfo.InvariantCulture, $"{file.Done}/{file.Eligible}");
        // A failed slot wins over completion, so a fully done file with any failed slot still
        // shows HasErrors; Complete needs at least one eligible file, all done.
        DoneTone = file.HasFailedSlot ? DoneTone.HasErrors
            : file.Eligible > 0 && file.Done == file.Eligible ? DoneTone.Complete
            : DoneTone.Neutral;
        IsChangedAfterUpload = file.ChangedAfterUpload;
        UploadedAccountCount = file.UploadedAccountCount;
    }

    [ObservableProperty]
    private bool _isPicked;

    [ObservableProperty]
    private string _doneText;

    /// <summary>
    /// The file's cell palette: neutral count, success (every eligible
    /// uploaded, no failure) or failed.
    /// </summary>
    [ObservableProperty]
    private DoneTone _doneTone;

    /// <summary>
    /// Whether the file changed after it was uploaded.
    /// </summary>
    [ObservableProperty]
    private bool _isChangedAfterUpload;

    /// <summary>
    /// How many accounts the file reached; 0 for never-uploaded rows.
    /// </summary>
    [ObservableProperty]
    private int _uploadedAccountCount;
}
