namespace Valdazo.ViewModels.Upload;

/// <summary>Why an apply found nothing made, or refused to make anything.</summary>
public enum RelinkRefusal
{
    /// <summary>The picked path had gone by the time the person committed to it.</summary>
    TargetMissing,

    /// <summary>The target already has an app session and must never gain a second one.</summary>
    TargetHasHistory,

    /// <summary>A scan, search or upload is in progress; nothing was changed.</summary>
    Busy,
}
