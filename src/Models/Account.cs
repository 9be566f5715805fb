/*
 * Immutable response records for an account's balance, total, plan code and name, period end and
 * optional subscription.
 */
namespace Valdazo.Models;

public sealed record AccountSnapshotResponse(
    int Balance,
    int Total,
    string PlanCode,
    string? PlanName,
    DateTime? PeriodEndsAt,
    AccountSubscriptionResponse? Subscription);

public sealed record AccountSubscriptionResponse(
    string Id,
    string Status);
