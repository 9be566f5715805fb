using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// One marketplace's state for a picked file, shaped for binding — one instance per (file,
/// target), updated in place by the status refresh instead of replaced.
/// </summary>
public sealed partial class UploadSlotItem : ObservableObject
{
    /// <summary>
    /// The string fields start empty rather than null because they are non-nullable and stay unset
    /// until the first Apply.
    /// </summary>
    public UploadSlotItem(Guid connectionId, string accountKey, string fileName)
    {
        ConnectionId = connectionId;
        AccountKey = accountKey;
        FileName = fileName;
        _stockTitle = "";
        _stateText = "";
        _tooltip = "";
        _listStateText = "";
    }

    public Guid ConnectionId { get; }
    public string AccountKey { get; }
    public string FileName { get; }

    [ObservableProperty]
    private DotLook _look;

    [ObservableProperty]
    private bool _isUploading;

    /// <summary>
    /// Whether the dot answers a click: true when the slot is editable.
    /// </summary>
    [ObservableProperty]
    private bool _isClickable;

    /// <summary>
    /// True when the slot is turned off.
    /// </summary>
    [ObservableProperty]
    private bool _isDisabled;

    /// <summary>
    /// Dims the dot.
    /// </summary>
    [ObservableProperty]
    private bool _isDimmed;

    /// <summary>The title of the stock the slot's target belongs to.</summary>
    [ObservableProperty]
    private string _stockTitle;

    /// <summary>The bare dot state as text, and its reason (null when there is none).</summary>
    [ObservableProperty]
    private string _stateText;

    [ObservableProperty]
    private string? _reasonText;

    /// <summary>Hover description of the dot: its state, and the reason when there is more to say.</summary>
    [ObservableProperty]
    private string _tooltip;

    /// <summary>
    /// The state for a list column: the plain <see cref="StateText"/>, or the bare "Uploaded"
    /// word when the upload time is shown on its own.
    /// </summary>
    [ObservableProperty]
    private string _listStateText;

    /// <summary>
    /// The upload time — time of day today, date and time for older uploads; null when it
    /// isn't known.
    /// </summary>
    [ObservableProperty]
    private string? _uploadedAtText;

    /// <summary>
    /// The click hint — skip or include — for an editable slot; null otherwise.
    /// </summary>
    [ObservableProperty]
    private string? _hintText;

    /// <summary>
    /// Offers "Try again" — on a failed slot only.
    /// </summary>
    [ObservableProperty]
    private bool _canRetry;

    /// <summary>
    /// Offers sending the file again, when the slot allows it.
    /// </summary>
    [ObservableProperty]
    private bool _canSendAgain;

    [ObservableProperty]
    private bool _isExcluded;

    /// <summary>
    /// The model slot behind the dot; null until the dot has been painted.
    /// </summary>
    [ObservableProperty]
    private UploadSlot? _slot;

    /// <summary>
    /// Paints the model's slot: the look, the flags, the hint and the description.
    /// </summary>
    internal void Apply(UploadSlot slot, UploadTarget target, int? percent, DateTime nowLocal, UiText text)
    {
        Slot = slot;
        Look = UploadSlotText.LookFor(slot.State);
        // Derived from the look, not the state, so the flag always agrees with the dot that is
        // drawn.
        IsUploading = Look == DotLook.Uploading;
        IsClickable = slot.IsEditable;
        CanRetry = slot.State == SlotState.Failed;
        CanSendAgain = slot.CanSendAgain;
        IsExcluded = slot.State == SlotState.Excluded;
        IsDisabled = slot.State == SlotState.Disabled;
        StockTitle = DestinationRowItem.TitleFor(target);
        // The hint names what a click would do: an excluded slot offers to include, any other
        // editable slot offers to skip.
        HintText = slot.IsEditable
            ? text[IsExcluded ? "Upload_Dot_ClickToInclude" : "Upload_Dot_ClickToSkip"]
            : null;
        // Runs last, after Slot is set, because Describe reads Slot.
        Describe(percent, nowLocal, text);
    }

    /// <summary>
    /// A percentage, applied only while the slot is still uploading. No-op once the slot isn't
    /// Uploading, or has never had a model slot.
    /// </summary>
    internal void ApplyPercent(int? percent, DateTime nowLocal, UiText text)
    {
        // Drops progress that arrives after the state has moved on, so a late percentage never
        // turns a finished or failed dot back into Uploading.
        if (Slot is not { State: SlotState.Uploading })
        {
            return;
        }

        Describe(percent, nowLocal, text);
    }

    /// <summary>
    /// Must only run once Slot is set: both callers make sure of it, Apply by setting it first and
    /// ApplyPercent by its state check.
    /// </summary>
    private void Describe(int? percent, DateTime nowLocal, UiText text)
    {
        var description = UploadSlotText.Describe(Slot, percent, nowLocal, text);
        StateText = description.State;
        ReasonText = description.Reason;
        Tooltip = description.Tooltip;
        UploadedAtText = description.When;
        // When the time is known, the list shows the bare Uploaded word beside a separate time
        // column instead of the state text that already holds the time.
        ListStateText = description.When is null ? description.State : text["Upload_Legend_Uploaded"];
    }
}
