using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.ViewModels.Upload;

/// <summary>One row in the year dropdown (a flat, multi-select list).</summary>
public sealed partial class YearItem : ObservableObject
{
    /// <summary>
    /// Year is fixed per row; only the selection flag changes and raises change notifications.
    /// </summary>
    public YearItem(int year) => Year = year;
    public int Year { get; }
    [ObservableProperty] private bool _isSelected;
}
