using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Valdazo.Data.Entities;

/// <summary>
/// Rules over <see cref="LocalApplyStatus"/>: Pending and Failed are still to apply, and are tried
/// again until <see cref="MaxApplyAttempts"/> claims have been spent (an apply stopped midway is
/// recorded as Failed; Pending with attempts means the app quit mid-apply). Every other status is
/// final.
/// </summary>
public static class LocalApplyStatuses
{
    public const int MaxApplyAttempts = 3;

    /// <summary>The outcomes counted as written.</summary>
    public static readonly IReadOnlyList<LocalApplyStatus> Done = [LocalApplyStatus.Written, LocalApplyStatus.WrittenDbOnly];

    /// <summary>
    /// The same rule as <see cref="IsStillToApply"/> with attempts left, as an expression EF
    /// translates (also inside ExecuteUpdate).
    /// </summary>
    public static readonly Expression<Func<LocalJob, bool>> IsStillToTry = j =>
        (j.ApplyStatus == LocalApplyStatus.Pending || j.ApplyStatus == LocalApplyStatus.Failed)
        && j.ApplyAttempts < MaxApplyAttempts;

    public static bool IsDone(LocalApplyStatus status) => Done.Contains(status);

    public static bool IsStillToApply(LocalApplyStatus status) => status is LocalApplyStatus.Pending or LocalApplyStatus.Failed;

    public static bool IsGivenUp(LocalApplyStatus status, int attempts) => IsStillToApply(status) && attempts >= MaxApplyAttempts;

    public static bool IsSettled(LocalApplyStatus status, int attempts) => !IsStillToApply(status) || IsGivenUp(status, attempts);
}
