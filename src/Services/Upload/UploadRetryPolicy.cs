/*
 * Maps an upload error to retry, give up or stop the account, allowing a retry only while
 * retriesUsed is below maxRetries; with 3 used of 3, Transient gives up and Unreachable stops the
 * account.
 */
namespace Valdazo.Services.Upload;

public static class UploadRetryPolicy
{
    public static RetryDecision Decide(UploadError error, int retriesUsed, int maxRetries, bool hasWorkingLogin)
    {
        bool canTryAgain = retriesUsed < maxRetries;
        return error.Kind switch
        {
            UploadErrorKind.Transient => canTryAgain ? RetryDecision.Retry : RetryDecision.GiveUp,
            UploadErrorKind.Unreachable => canTryAgain ? RetryDecision.Retry : RetryDecision.StopAccount,
            UploadErrorKind.Authentication when error.ReplyCode == "530" && hasWorkingLogin && canTryAgain
                => RetryDecision.Retry,
            UploadErrorKind.Authentication => RetryDecision.StopAccount,
            _ => RetryDecision.GiveUp,
        };
    }
}
