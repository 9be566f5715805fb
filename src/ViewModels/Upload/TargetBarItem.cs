namespace Valdazo.ViewModels.Upload;

/// <summary>
/// One bar of the dashboard's space chart.
/// </summary>
public sealed record TargetBarItem(string Label, double Fraction, bool IsError, string Tooltip);
