/*
 * User profile as returned by the auth API, with derived display values that JSON serialization
 * leaves out.
 */
using System;
using System.Text.Json.Serialization;

namespace Valdazo.Services.Auth;

public sealed record UserInfo(
    string Id,
    string Email,
    string DisplayName,
    string AvatarUrl,
    DateTimeOffset? DeletedAt = null)
{
    /// <summary>
    /// Deletion date is DeletedAt plus this many days: a request at noon on day 1 gives noon on day
    /// 31.
    /// </summary>
    private const int GracePeriodDays = 30;

    /// <summary>
    /// True once deletion was requested and the account waits out the grace period.
    /// </summary>
    [JsonIgnore]
    public bool IsPendingDeletion => DeletedAt is not null;

    [JsonIgnore]
    public DateTimeOffset? DeletionDate => DeletedAt?.AddDays(GracePeriodDays);

    [JsonIgnore]
    public string Initials
    {
        get
        {
            if (string.IsNullOrWhiteSpace(DisplayName))
            {
                return "?";
            }

            // "mary-jane smith" splits into three parts and gives "MS" from the first and last;
            // "._-" leaves no parts and yields "?".
            var parts = DisplayName.Trim().Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                return "?";
            }

            if (parts.Length == 1)
            {
                return parts[0][..1].ToUpperInvariant();
            }

            return (parts[0][0].ToString() + parts[^1][0]).ToUpperInvariant();
        }
    }
}
