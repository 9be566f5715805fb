namespace Valdazo.Services.NewBadges;

// The running application's release version.
public sealed record RunningAppVersion(string Value);
