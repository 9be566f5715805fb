using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>One board column — everything the view needs to paint it, already as display text.</summary>
public sealed partial class DestinationRowItem : ObservableObject
{
    /// <summary>
    /// Fields start as empty strings, never null, so bindings read text before the first Apply.
    /// </summary>
    public DestinationRowItem(System.Guid connectionId, string accountKey)
    {
        ConnectionId = connectionId;
        AccountKey = accountKey;
        _title = "";
        _initials = "";
        _headerTooltip = "";
        _protocolText = "";
        _countText = "";
        _statusText = "";
        _failedText = "";
        _failedTooltip = "";
    }

    /// <summary>The destination account this column stands for.</summary>
    public System.Guid ConnectionId { get; }

    /// <summary>The destination account's key.</summary>
    public string AccountKey { get; }

    /// <summary>
    /// Title, initials, tooltip and protocol text are all rewritten together by Apply; nothing else
    /// sets them.
    /// </summary>
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _initials;
    [ObservableProperty] private string _headerTooltip;
    [ObservableProperty] private string _protocolText;

    /// <summary><c>true</c> when the account is enabled; greying follows from this.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBarError))]
    private bool _isEnabled;

    /// <summary>Bar fill — a fraction in <c>[0, 1]</c>.</summary>
    [ObservableProperty] private double _progress;

    /// <summary><c>"49/50"</c> — uploaded over eligible. Computed here, once, so the view never
    /// concatenates a number into a label.</summary>
    [ObservableProperty] private string _countText;

    /// <summary>
    /// Kind, StatusText, IsActive and IsError come from one DestinationStatus and are set together
    /// in ApplyStatus.
    /// </summary>
    [ObservableProperty] private DestinationStatusKind _kind;
    [ObservableProperty] private string _statusText;

    /// <summary>True while this destination is transferring right now — the subtle pulse.</summary>
    [ObservableProperty] private bool _isActive;

    /// <summary>True when the status row should read as an error colour.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBarError))]
    private bool _isError;

    /// <summary>True when the bar reads as an error colour — an enabled destination whose ledger
    /// holds at least one failure, or whose batch stopped.</summary>
    public bool IsBarError => DestinationStatusRules.IsBarError(IsEnabled, HasFailed, IsError);

    /// <summary>Mirrors <c>summary.Failed &gt; 0</c>; notifies <see cref="IsBarError"/> when it moves.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBarError))]
    private bool _hasFailed;

    /// <summary>The failure text for this column — <c>"2 errors"</c>. Empty when
    /// <see cref="HasFailed"/> is false.</summary>
    [ObservableProperty] private string _failedText;

    /// <summary>The tooltip for <see cref="FailedText"/>: the same verdict, updating with it.
    /// Empty when there are no failures.</summary>
    [ObservableProperty] private string _failedTooltip;

    /// <summary>True while this column is highlighted.</summary>
    [ObservableProperty] private bool _isHighlighted;

    /// <summary>
    /// A blank or whitespace account name drops the separator, so the title is just the display
    /// name rather than "Name · ".
    /// </summary>
    internal static string TitleFor(UploadTarget target) =>
        string.IsNullOrWhiteSpace(target.AccountName)
            ? target.DisplayName
            : target.DisplayName + " · " + target.AccountName;

    /// <summary>Every visual detail of this column as display text and plain values.</summary>
    internal void Apply(UploadTarget target, TargetUploadSummary summary,
        DestinationStatus status, UiText text)
    {
        // Title is set first because HeaderTooltip below is built from it, e.g. "Title · SFTP".
        Title = TitleFor(target);
        Initials = target.Initials;
        // The protocol's enum name in upper case, so ProtocolText never depends on culture or
        // translation.
        ProtocolText = target.Protocol.ToString().ToUpperInvariant();
        HeaderTooltip = Title + " · " + ProtocolText;
        IsEnabled = summary.Enabled;

        // Zero eligible files is an empty bar, never a 0/0 division.
        Progress = summary.Eligible == 0 ? 0 : (double)summary.Uploaded / summary.Eligible;
        // Invariant culture keeps the count as plain digits, e.g. 49 uploaded of 50 eligible gives
        // "49/50".
        CountText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{summary.Uploaded}/{summary.Eligible}");
        // HasFailed is set before FailedText and FailedTooltip because both branch on it; a zero
        // count leaves them empty.
        HasFailed = summary.Failed > 0;
        FailedText = HasFailed
            ? text.Plural("Upload_Dest_Errors", ("count", summary.Failed))
            : "";
        FailedTooltip = HasFailed
            ? text.Plural("Upload_Dest_ErrorsTooltip", ("count", summary.Failed))
            : "";
        // Status goes last so the header, bar and counts are current when the status line changes.
        ApplyStatus(status);
    }

    /// <summary>
    /// Callable on its own to refresh just the status line while a transfer moves, without
    /// rebuilding the header or counts.
    /// </summary>
    internal void ApplyStatus(DestinationStatus status)
    {
        Kind = status.Kind;
        StatusText = status.Text;
        IsActive = status.IsActive;
        IsError = status.IsError;
    }
}
