namespace Valdazo.Services.Upload;

/// <summary>
/// A per-stock override field.
/// </summary>
public enum OverridesField { Port, Timeout, Formats }
