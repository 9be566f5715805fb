using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.ViewModels.Upload;

/// <summary>View-model for one connection chip in the upload selection row. The chip's state is
/// computed by <see cref="SelectionChipRules"/>.</summary>
public sealed partial class SelectionChipItem : ObservableObject
{
    public SelectionChipItem(Guid connectionId)
    {
        ConnectionId = connectionId;
        // Starts empty rather than null so bindings always receive a string until a title and
        // initials are assigned.
        _initials = "";
        _title = "";
    }

    public Guid ConnectionId { get; }

    [ObservableProperty] private string _initials;
    [ObservableProperty] private string _title;

    /// <summary>Current chip state; changing it also raises a change for <see cref="IsEnabled"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEnabled))]
    private ChipState _state;

    /// <summary>
    /// Every state except Disabled is clickable, so On, Off and Mixed chips all accept clicks.
    /// </summary>
    public bool IsEnabled => State != ChipState.Disabled;
}
