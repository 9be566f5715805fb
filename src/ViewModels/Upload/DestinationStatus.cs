using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// The status line a destination column shows, worked out from that destination's own ledger and
/// its current transfer.
///
/// <para><see cref="DestinationStatusRules.For"/> is the one place that decides which line wins, and
/// it is pure — state flags and the ledger's own counts in, one line of text out.</para>
/// </summary>
public sealed record DestinationStatus(
    DestinationStatusKind Kind,
    string Text,
    bool IsActive,
    bool IsError);

/// <summary>Pure rules for the destination columns.</summary>
public static class DestinationStatusRules
{
    /// <summary>
    /// The destination's single status line, in this order: <b>off, stopped, paused, uploading,
    /// queued, waiting for metadata, not uploaded yet, skipped or no matching files, some failed,
    /// done</b>.
    /// </summary>
    public static DestinationStatus For(TargetUploadSummary summary, UploadError? stop,
        UploadProgress? transfer, bool sessionPaused, UiText text)
    {
        // 1. Unchecked stays honest whatever else is happening elsewhere.
        if (!summary.Enabled)
            return Plain(DestinationStatusKind.Off, text[keys.off]);

        // 2. A batch stop parked for this destination — the failure reads on the column that broke.
        if (stop is not null)
            return new(DestinationStatusKind.Stopped, StopText(stop, text), IsActive: false, IsError: true);

        // 3. Paused with work still queued and nothing transferring.
        if (sessionPaused && transfer is null && summary.Queued + summary.Uploading > 0)
            return Plain(DestinationStatusKind.Paused, text[keys.paused]);

        // 4. A transfer is moving right now — its file, its percentage, the pulse on.
        if (transfer is not null)
        {
            // The file name and a whole percent go into the format, e.g. 512 of 1024 bytes reads
            // as 50.
            string line = text.Format(keys.uploading, transfer.FileName, Percent(transfer));
            return new(DestinationStatusKind.Uploading, line, IsActive: true, IsError: false);
        }

        // 5. Started but not transferring this instant.
        if (summary.Queued + summary.Uploading > 0)
            return Plain(DestinationStatusKind.Queued, text[keys.queued]);

        // 6. Files waiting for metadata — a resting state, so no pulse.
        if (summary.WaitingForMetadata > 0)
            return Plain(DestinationStatusKind.WaitingForMetadata,
                text.Format(keys.waiting, summary.WaitingForMetadata));

        // 7. Nothing moving, nothing parked: what is still outstanding for this destination.
        if (summary.Ready > 0)
            return Plain(DestinationStatusKind.NotUploaded,
                text.Format(keys.notUploaded, summary.Ready));

        // 8. Nothing eligible on this destination: say why, if an editorial rule explains it.
        if (summary.Eligible == 0)
        {
            // Editorial turned off outranks editorial by stock.
            if (summary.NotApplicableEditorialTurnedOff > 0)
                return Plain(DestinationStatusKind.SkippedEditorialTurnedOff, text[keys.skippedEditorialTurnedOff]);
            // With nothing eligible and neither editorial count above zero, the column reads as
            // having no matching files.
            return summary.NotApplicableEditorialByStock > 0
                ? Plain(DestinationStatusKind.SkippedEditorialByStock, text[keys.skippedEditorialByStock])
                : Plain(DestinationStatusKind.NoFiles, text[keys.noFiles]);
        }

        // 9–10. The ledger's own verdict.
        return summary.Failed > 0
            ? Plain(DestinationStatusKind.SomeFailed, text[keys.someFailed])
            : Plain(DestinationStatusKind.Done, text[keys.done]);
    }

    /// <summary>
    /// The bar's colour rule — one place. An error column is one whose ledger holds at least one
    /// failure, or whose batch stopped for it; a disabled column is never an error column.
    /// </summary>
    public static bool IsBarError(bool enabled, bool hasFailed, bool stopped) =>
        enabled && (hasFailed || stopped);

    /// <summary>Whole percent of a known total, clamped — never the 32-bit overflow a naive
    /// <c>(int)(... * 100)</c> would produce for a large file.</summary>
    public static int Percent(UploadProgress transfer)
    {
        // An unknown or zero total reads as 0 percent instead of dividing by zero.
        if (transfer.TotalBytes <= 0)
            return 0;
        // BytesSent is clamped into [0, TotalBytes], so the result stays within 0..100 even if the
        // sent count runs past the total.
        long sent = System.Math.Clamp(transfer.BytesSent, 0, transfer.TotalBytes);
        // Decimal arithmetic keeps sent × 100 from overflowing, e.g. 3,000,000,000 of
        // 6,000,000,000 bytes gives 50; the cast truncates, so 99.9 percent shows as 99.
        return (int)(100m * sent / transfer.TotalBytes);
    }

    /// <summary>
    /// Every resting line: no pulse, no error colour. Only Stopped sets IsError and only Uploading
    /// sets IsActive.
    /// </summary>
    private static DestinationStatus Plain(DestinationStatusKind kind, string text) =>
        new(kind, text, IsActive: false, IsError: false);

    /// <summary>
    /// An authentication stop shows the login sentence, with the server's reply code only when one
    /// is present; any other stop shows its message.
    /// </summary>
    private static string StopText(UploadError stop, UiText text)
    {
        if (stop.Kind == UploadErrorKind.Authentication)
            return string.IsNullOrWhiteSpace(stop.ReplyCode)
                ? text[keys.loginFailed]
                : text.Format(keys.loginFailedFormat, stop.ReplyCode);

        return text.Format(keys.stoppedFormat, stop.Message);
    }

    /// <summary>The text keys these sentences use.</summary>
    private static class keys
    {
        /// <summary>
        /// These keys name entries in UiText; renaming one here without renaming the entry breaks
        /// that line's text.
        /// </summary>
        public const string off = "Upload_Dest_Off";
        public const string paused = "Upload_Dest_Paused";
        public const string queued = "Upload_Dest_Queued";
        public const string noFiles = "Upload_Dest_NoFiles";
        public const string done = "Upload_Dest_Done";
        public const string someFailed = "Upload_Dest_SomeFailed";
        public const string uploading = "Upload_Dest_UploadingFormat";
        public const string notUploaded = "Upload_Dest_NotUploadedFormat";
        public const string waiting = "Upload_Dest_WaitingFormat";
        public const string stoppedFormat = "Upload_Dest_StoppedFormat";
        public const string loginFailed = "Upload_Dest_LoginFailed";
        public const string loginFailedFormat = "Upload_Dest_LoginFailedFormat";
        public const string skippedEditorialTurnedOff = "Upload_Dest_SkippedEditorialTurnedOff";
        public const string skippedEditorialByStock = "Upload_Dest_SkippedEditorialByStock";
    }
}
