/*
 * Defines new-feature badges, each shown while unseen and while ReleaseVersion.IsBelow(running
 * version, HideFromVersion) holds; a catalog of two badges; and the event data carrying a seen
 * badge's Id.
 */
using System;

namespace Valdazo.Services.NewBadges;

public sealed record NewBadge(string Id, string HideFromVersion)
{
    public bool IsVisible(bool seen, string runningVersion) =>
        !seen && ReleaseVersion.IsBelow(runningVersion, HideFromVersion);
}

public static class NewBadgeCatalog
{
    public static NewBadge UploadsPage { get; } = new("uploads-page", "2.0.6");

    public static NewBadge UploadStage { get; } = new("upload-stage", "2.0.6");
}

public sealed class NewBadgeSeenEventArgs : EventArgs
{
    public NewBadgeSeenEventArgs(string id)
    {
        Id = id;
    }

    public string Id { get; }
}
