namespace Valdazo.ViewModels.Upload;

/// <summary>Which of the filters the Show menu is currently showing.</summary>
public enum UploadFilter
{
    /// <summary>
    /// All is the default value and applies no narrowing.
    /// </summary>
    All,
    NotUploadedEverywhere,
    WithErrors,
    ChangedAfterUpload,
    NoMetadata,
}
