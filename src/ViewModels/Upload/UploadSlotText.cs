using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// The description of one marketplace slot (state · reason · timestamp), kept in one place so
/// every view of a dot says the same thing about it.
/// </summary>
public sealed record SlotDescription
{
    /// <summary>
    /// Positional parameters are written out by hand so the record keeps the State, Reason, When
    /// shape with per-property doc comments; When is optional because only uploaded slots with a
    /// known time carry one.
    /// </summary>
    public SlotDescription(string State, string? Reason, string? When = null)
    {
        this.State = State;
        this.Reason = Reason;
        this.When = When;
    }

    /// <summary>The bare state word: Uploaded, Uploading, Not yet, Not for this stock, Failed, Skipped, Off.</summary>
    public string State { get; init; }

    /// <summary>
    /// The one reason to name. Null when the dot carries none.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// When it was uploaded, in the UI language: today's uploads carry the time, older ones
    /// date and time. Null when it isn't known.
    /// </summary>
    public string? When { get; init; }

    /// <summary>Hover description of one dot: the state, and the reason when there is more to say.</summary>
    public string Tooltip => Reason is null ? State : $"{State} · {Reason}";

    /// <summary>
    /// Lets callers unpack a description as (state, reason, when) in the same order as the
    /// constructor.
    /// </summary>
    public void Deconstruct(out string State, out string? Reason, out string? When)
    {
        State = this.State;
        Reason = this.Reason;
        When = this.When;
    }
}

public static class UploadSlotText
{
    /// <summary>
    /// The dot's look for a slot state.
    /// </summary>
    public static DotLook LookFor(SlotState state) => state switch
    {
        SlotState.Uploaded => DotLook.Uploaded,
        SlotState.Uploading => DotLook.Uploading,
        SlotState.Queued or SlotState.Disabled or SlotState.WaitingForMetadata or SlotState.Ready => DotLook.NotYet,
        SlotState.Failed => DotLook.Failed,
        SlotState.Excluded => DotLook.Skipped,
        _ => DotLook.NotForStock,
    };

    /// <summary>
    /// Percent is read only for an Uploading slot; every other state ignores it, so a stale value
    /// left over after the upload ends changes nothing.
    /// </summary>
    public static SlotDescription Describe(UploadSlot slot, int? percent, DateTime nowLocal, UiText text) => slot.State switch
    {
        SlotState.Uploaded => DescribeUploaded(slot, nowLocal, text),
        // No percentage yet: the word alone.
        SlotState.Uploading => new SlotDescription(
            percent.HasValue ? text.Format("Upload_Slot_UploadingFormat", percent.Value) : text["Upload_Legend_Uploading"],
            null),
        SlotState.Queued => new SlotDescription(text["Upload_Legend_NotYet"], ReasonText(slot.Reason, text) ?? text["Upload_Reason_Queued"]),
        SlotState.Ready => new SlotDescription(text["Upload_Legend_NotYet"], text["Upload_Reason_Ready"]),
        SlotState.WaitingForMetadata => new SlotDescription(text["Upload_Legend_NotYet"], ReasonText(slot.Reason, text)),
        // An error message from a remote — neither the app's voice nor a known reason, so it
        // reads as the remote's.
        SlotState.Failed => new SlotDescription(text["Upload_Legend_Failed"], string.IsNullOrWhiteSpace(slot.Error) ? null : slot.Error),
        SlotState.Excluded => new SlotDescription(text["Upload_Legend_Skipped"], null),
        SlotState.Disabled => new SlotDescription(text["Upload_Slot_Off"], null),
        _ => new SlotDescription(text["Upload_Legend_NotForStock"], ReasonText(slot.Reason, text)),
    };

    /// <summary>An uploaded slot: with its upload time when one is known.</summary>
    private static SlotDescription DescribeUploaded(UploadSlot slot, DateTime nowLocal, UiText text)
    {
        // Worked out before the time check so an unconfirmed upload names its reason whether or
        // not the upload time is known.
        var reason = UnconfirmedText(slot, text);

        // No known upload time: the bare word, with When left null so list views show the state
        // itself.
        if (slot.UploadedAt is not DateTime time)
        {
            return new SlotDescription(text["Upload_Legend_Uploaded"], reason);
        }

        // The same timestamp goes into the state text and into When, so a view that shows the time
        // on its own matches the tooltip.
        var when = UploadTimestamp(time, nowLocal, text);
        return new SlotDescription(text.Format("Upload_Slot_UploadedAtFormat", when), reason, when);
    }

    /// <summary>The time of day for today's uploads, date and time for older ones.</summary>
    private static string UploadTimestamp(DateTime uploadedAt, DateTime nowLocal, UiText text)
    {
        // The stored time is turned to local before comparing, while nowLocal is taken as already
        // local; a 23:30 UTC upload can fall on a different local day.
        var local = uploadedAt.ToLocalTime();

        // Same calendar day gives the short time ("t"), e.g. 14:05; any other day gives date and
        // time ("g"), both in the UI language's format.
        return local.Date == nowLocal.Date
            ? local.ToString("t", text.Language)
            : local.ToString("g", text.Language);
    }

    /// <summary>
    /// The reason for an unconfirmed upload, naming the slot's reason when there is one.
    /// Null for a confirmed upload.
    /// </summary>
    private static string? UnconfirmedText(UploadSlot slot, UiText text)
    {
        if (!slot.Unconfirmed)
        {
            return null;
        }

        // With no slot reason the generic unconfirmed text stands alone; otherwise the reason word
        // is put into the format.
        return slot.Reason is SlotReason.None
            ? text["Upload_Reason_Unconfirmed"]
            : text.Format("Upload_Reason_UnconfirmedNotSendableFormat", ReasonText(slot.Reason, text));
    }

    /// <summary>The plain-language word for a slot's reason.</summary>
    public static string? ReasonText(SlotReason reason, UiText text) => reason switch
    {
        SlotReason.None => null,
        SlotReason.WaitingForMetadata => text["Upload_Reason_WaitingForMetadata"],
        SlotReason.MetadataNotEmbedded => text["Upload_Reason_MetadataNotEmbedded"],
        SlotReason.FormatNotAccepted => text["Upload_Reason_Format"],
        SlotReason.EditorialNotAcceptedByStock => text["Upload_Reason_EditorialByStock"],
        SlotReason.EditorialTurnedOff => text["Upload_Reason_EditorialTurnedOff"],
        _ => null,
    };
}
