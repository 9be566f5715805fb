namespace Valdazo.Services.Upload;

/// <summary>
/// What to do about a slot that just failed. Retry and GiveUp touch this one slot;
/// StopAccount stops the account itself.
/// </summary>
public enum RetryDecision { Retry, GiveUp, StopAccount }
