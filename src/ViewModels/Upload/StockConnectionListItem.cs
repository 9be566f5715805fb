using CommunityToolkit.Mvvm.ComponentModel;

using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// One row of the connections list. The view model keeps at most one instance per service and
/// updates that instance by identity, so no row is ever rebuilt by a status change.
/// </summary>
/// <remarks>
/// Everything the view shows is kept in this row rather than read from the sender on each
/// render, so that the list item template is a constant function of the row's properties.
/// </remarks>
public sealed partial class StockConnectionListItem : ObservableObject
{
    public StockConnectionListItem(StockPreset? preset)
    {
        Preset = preset;
    }

    /// <summary>The recommended service the row shows, or null for a customized server.</summary>
    public StockPreset? Preset { get; }

    /// <summary>
    /// Null for customized servers. Refresh matches on it to find the original row of the same
    /// service when the selected row goes away.
    /// </summary>
    public string? PresetId => Preset?.Id;

    public bool IsCustom => Preset is null;

    /// <summary>
    /// Null while the row is the placeholder of a recommended service with no connection. It is set
    /// once, when the row is promoted to a real connection.
    /// </summary>
    [ObservableProperty]
    private Guid? _connectionId;

    [ObservableProperty]
    private bool _isCopy;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _accountTag;

    [ObservableProperty]
    private string _hostLine = "";

    [ObservableProperty]
    private bool _isEdited;

    [ObservableProperty]
    private ConnectionStatus _status;

    [ObservableProperty]
    private string _statusText = "";
}
