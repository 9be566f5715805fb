using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>One filter chip over the workbench's matrix.</summary>
public sealed partial class FilterChipItem : ObservableObject
{
    /// <summary>
    /// The label starts empty and is filled with translated text later, so bindings never see null.
    /// </summary>
    public FilterChipItem(UploadFilter filter)
    {
        Filter = filter;
        _label = "";
    }

    /// <summary>
    /// Fixed for the chip's life; its label key is derived from it.
    /// </summary>
    public UploadFilter Filter { get; }

    /// <summary>The chip's translated text.</summary>
    [ObservableProperty] private string _label;

    /// <summary>The chip's count.</summary>
    [ObservableProperty] private int _count;

    /// <summary>True on the chip that IS the active filter.</summary>
    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// Any filter not listed, including All, falls back to the "All" label key, so a new filter
    /// value shows as "All" until it gets its own key.
    /// </summary>
    internal static string LabelKey(UploadFilter filter) => filter switch
    {
        UploadFilter.NotUploadedEverywhere => "Upload_Filter_NotEverywhere",
        UploadFilter.WithErrors => "Upload_Filter_WithErrors",
        UploadFilter.ChangedAfterUpload => "Upload_Filter_Changed",
        UploadFilter.NoMetadata => "Upload_Filter_NoMetadata",
        _ => "Upload_Filter_All",
    };
}
