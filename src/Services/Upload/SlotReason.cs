namespace Valdazo.Services.Upload;

/// <summary>
/// Why a slot is not applicable or held back.
/// </summary>
public enum SlotReason
{
    /// <summary>
    /// None means the slot is not held back.
    /// </summary>
    None,
    FormatNotAccepted,
    EditorialNotAcceptedByStock,
    EditorialTurnedOff,
    WaitingForMetadata,
    MetadataNotEmbedded,
}
