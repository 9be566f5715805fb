/*
 * Checks three static decisions of the upload engine with table-driven theories: what the retry
 * policy does with a failed transfer, what state and reason the planner gives one file against one
 * FTP target, and whether an FTP throw ends only the file or the whole connection. Each case
 * builds its inputs directly, with no server or database.
 */
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services.Upload;

namespace Valdazo.Tests.Upload;

public sealed class UploadRulesTests
{
    /// <summary>Retries as the worker counts them: one per entry of the default backoff list.</summary>
    [Theory]
    [InlineData(UploadErrorKind.Transient, null, 0, false, RetryDecision.Retry)]
    [InlineData(UploadErrorKind.Transient, null, 3, false, RetryDecision.GiveUp)]
    [InlineData(UploadErrorKind.Unreachable, null, 2, false, RetryDecision.Retry)]
    [InlineData(UploadErrorKind.Unreachable, null, 3, false, RetryDecision.StopAccount)]
    [InlineData(UploadErrorKind.Authentication, "530", 0, true, RetryDecision.Retry)]
    [InlineData(UploadErrorKind.Authentication, "530", 3, true, RetryDecision.StopAccount)]
    [InlineData(UploadErrorKind.Authentication, "530", 0, false, RetryDecision.StopAccount)]
    [InlineData(UploadErrorKind.Authentication, null, 0, true, RetryDecision.StopAccount)]
    [InlineData(UploadErrorKind.Unexpected, null, 0, false, RetryDecision.GiveUp)]
    public void A_failed_transfer_is_retried_given_up_or_stops_the_account(
        UploadErrorKind kind, string? replyCode, int retriesUsed, bool hasWorkingLogin, RetryDecision expected)
    {
        var error = new UploadError(kind, replyCode, "failed");
        // Transient errors give up once the retries are used, while Unreachable ones stop the
        // account instead. A 530 Authentication reply is retried only when the login has worked
        // before, and stops the account once retries run out. Without a reply code, or without a
        // working login, it stops the account at once. Unexpected errors give up with no retry.
        Assert.Equal(expected, UploadRetryPolicy.Decide(error, retriesUsed, new UploadEngineOptions().Backoff.Count, hasWorkingLogin));
    }

    [Theory]
    [InlineData("a.jpg", FileRowStatus.Saved, false, true, SlotState.Ready, SlotReason.None)]
    [InlineData("a.png", FileRowStatus.Saved, false, true, SlotState.NotApplicable, SlotReason.FormatNotAccepted)]
    [InlineData("editorial.jpg", FileRowStatus.Saved, true, false, SlotState.NotApplicable, SlotReason.EditorialNotAcceptedByStock)]
    [InlineData("editorial.jpg", FileRowStatus.Saved, true, true, SlotState.NotApplicable, SlotReason.EditorialTurnedOff)]
    [InlineData("a.jpg", FileRowStatus.SavedDbOnly, false, true, SlotState.WaitingForMetadata, SlotReason.MetadataNotEmbedded)]
    [InlineData("a.jpg", FileRowStatus.Pending, false, true, SlotState.WaitingForMetadata, SlotReason.WaitingForMetadata)]
    public void The_planner_says_why_a_slot_is_not_ready(
        string fileName, FileRowStatus metadata, bool editorial, bool stockAcceptsEditorial, SlotState state, SlotReason reason)
    {
        // The target takes only JPG, so a.png is left out for its format. The editorial flag is
        // off, so an editorial file is refused by the stock or, where the stock allows editorial,
        // by the account's setting.
        var target = new UploadTarget(Guid.NewGuid(), "account", "Stock", "ST", null, UploadProtocol.Ftp, UploadFormats.Jpg,
            EditorialAcceptanceRule.Of(stockAcceptsEditorial, accepts: false), EditorialAcceptance.Accepted);
        var file = new PlannerFile(fileName, metadata, false, editorial, null, null);

        // The folder has one file and one target, and the remaining lists are empty, so the plan
        // holds exactly one file with exactly one slot.
        var plan = UploadPlanner.Plan(new UploadPlanInput("/photos", [file], [target], [], [], new HashSet<Guid>()));

        var slot = plan.Files.Single().Slots.Single();
        Assert.Equal((state, reason), (slot.State, slot.Reason));
    }

    /// <summary>A data-path fault keeps the FTP connection; the same throw after the control channel closed does not.</summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void An_ftp_upload_that_throws_keeps_the_connection_only_while_the_control_channel_answers(bool controlConnected, bool fileOnly)
    {
        // The exception is the same in both rows; only the control-channel flag decides whether
        // the connection survives.
        var ending = FtpConnectionPolicy.EndingOfThrow(new InvalidOperationException("not connected"), controlConnected);
        Assert.Equal(fileOnly ? UploadEnding.Threw : UploadEnding.Faulted, ending);
    }
}
