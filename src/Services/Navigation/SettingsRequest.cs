namespace Valdazo.Services.Navigation;

// Where to send the Settings window when it opens.
public sealed record SettingsRequest(SettingsSection Section, Guid? ConnectionId);
