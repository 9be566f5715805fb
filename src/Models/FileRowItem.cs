using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.Models;

/// <summary>
/// Represents a single file row in the file list.
/// Tracks selection state, metadata, generated results, and per-row status.
/// </summary>
public partial class FileRowItem : ObservableObject
{
    /// <summary>Grace above the provider limit before the <c>Exceeded</c> warning kicks in.</summary>
    public const int LengthWarningGrace = 5;
    /// <summary>Hard cap enforced regardless of limit.</summary>
    public const int LengthHardCap = 200;
    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private string _filePath = "";

    [ObservableProperty]
    private bool _isVideo;

    [ObservableProperty]
    private Bitmap? _thumbnail;

    /// <summary>
    /// A new thumbnail load can cancel the previous one for this row through this source.
    /// </summary>
    public CancellationTokenSource? ThumbCts;

    [ObservableProperty]
    private string _fileName = "";

    [ObservableProperty]
    private string _generatedTitle = "";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private ObservableCollection<string> _keywords = new();

    [ObservableProperty]
    private int? _keywordCount;

    /// <summary>
    /// Provider title character limit. Single source of truth for the length indicator;
    /// defaults to 250.
    /// </summary>
    [ObservableProperty]
    private int _titleLimit = 250;

    /// <summary>Provider description character limit (see <see cref="TitleLimit"/>).</summary>
    [ObservableProperty]
    private int _descriptionLimit = 250;

    [ObservableProperty]
    private FileRowStatus _status;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private MediaExifInfo? _cachedExif;

    /// <summary>
    /// The field initializer's collection never passes through OnKeywordsChanged, so it has to be
    /// hooked here.
    /// </summary>
    public FileRowItem() => _keywords.CollectionChanged += OnKeywordsCollectionChanged;

    /// <summary>Exact source size in bytes (0 until probed).</summary>
    public long FileSize
    {
        get => _fileSize;
        private set => SetProperty(ref _fileSize, value);
    }

    /// <summary>Human-readable size ("123.4 MB") for the SIZE column; empty until probed.</summary>
    public string SizeText
    {
        get => _sizeText;
        private set => SetProperty(ref _sizeText, value);
    }

    private long _fileSize;
    private string _sizeText = "";

    /// <summary>
    /// Applies a (re)probed file size. Both values are set together through this method,
    /// since their setters are private.
    /// </summary>
    public void ApplySize(long bytes, string sizeText)
    {
        // Size and text are set together so the SIZE column never shows text that disagrees with
        // the byte count.
        FileSize = bytes;
        SizeText = sizeText;
    }

    /// <summary>
    /// Counts UTF-16 code units, so characters outside the Basic Multilingual Plane add two each.
    /// </summary>
    public int TitleLength => GeneratedTitle.Length;
    public int DescriptionLength => Description.Length;

    /// <summary>
    /// Character count text for the length indicator; "—" until the row has generated metadata
    /// (no count and no metric before generation).
    /// </summary>
    public string TitleLengthText => HasGeneratedMetadata ? TitleLength.ToString() : "—";

    public string DescriptionLengthText =>
        HasGeneratedMetadata ? DescriptionLength.ToString() : "—";

    /// <summary>
    /// Ok / Warning / Exceeded: no severity before generation, no warning at
    /// exactly the limit, Warning within limit+5, Exceeded above (and always above 200).
    /// </summary>
    public LengthSeverity TitleLengthSeverity =>
        ComputeSeverity(TitleLength, TitleLimit);

    public LengthSeverity DescriptionLengthSeverity =>
        ComputeSeverity(DescriptionLength, DescriptionLimit);

    /// <summary>Characters past the limit, for the length tooltip (zero or less within it).</summary>
    public int TitleOverLimit => TitleLength - TitleLimit;

    public int DescriptionOverLimit => DescriptionLength - DescriptionLimit;

    private LengthSeverity ComputeSeverity(int length, int limit)
    {
        // Before generation the indicator must show no metric, so every length counts as Ok
        // regardless of the limit.
        if (!HasGeneratedMetadata)
            return LengthSeverity.Ok;
        // With the default limit 250, a 201-character text is Exceeded because the hard cap wins,
        // while a 199-character text is Ok.
        if (length > LengthHardCap || length > limit + LengthWarningGrace)
            return LengthSeverity.Exceeded;
        // With a limit of 100, a length of 100 is Ok, 101 to 105 is Warning and 106 or more is
        // Exceeded.
        if (length > limit)
            return LengthSeverity.Warning;
        return LengthSeverity.Ok;
    }

    /// <summary>
    /// A row counts as generated when a result arrived: its status is Saved or SavedDbOnly and the
    /// generated title is non-empty.
    /// </summary>
    private bool HasGeneratedMetadata => Status is
        FileRowStatus.Saved or FileRowStatus.SavedDbOnly
        && !string.IsNullOrEmpty(GeneratedTitle);

    private void OnKeywordsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => SyncKeywordCount();

    /// <summary>
    /// Single source of truth for the COUNT column: an empty keyword list clears it,
    /// so no stale number is left behind.
    /// </summary>
    private void SyncKeywordCount() => KeywordCount = Keywords.Count > 0 ? Keywords.Count : null;

    partial void OnGeneratedTitleChanged(string value) => NotifyLengthPropertiesChanged();

    partial void OnDescriptionChanged(string value) => NotifyLengthPropertiesChanged();

    partial void OnKeywordsChanged(ObservableCollection<string>? oldValue, ObservableCollection<string> newValue)
    {
        // Unhooking the replaced collection keeps its later edits from overwriting the count of
        // the new list.
        if (oldValue is not null)
            oldValue.CollectionChanged -= OnKeywordsCollectionChanged;
        newValue.CollectionChanged += OnKeywordsCollectionChanged;
        // A newly assigned list raises no CollectionChanged event, so the count is synced here
        // explicitly.
        SyncKeywordCount();
    }

    partial void OnTitleLimitChanged(int value) => NotifyLengthPropertiesChanged();

    partial void OnDescriptionLimitChanged(int value) => NotifyLengthPropertiesChanged();

    /// <summary>Severity depends on Status (pre-generation Ok), so any status change re-checks it.</summary>
    partial void OnStatusChanged(FileRowStatus value) => NotifyLengthPropertiesChanged();

    /// <summary>
    /// The computed length, text and severity properties have no backing fields, so the UI
    /// refreshes them only through these notifications.
    /// </summary>
    private void NotifyLengthPropertiesChanged()
    {
        OnPropertyChanged(nameof(TitleLength));
        OnPropertyChanged(nameof(DescriptionLength));
        OnPropertyChanged(nameof(TitleLengthText));
        OnPropertyChanged(nameof(DescriptionLengthText));
        OnPropertyChanged(nameof(TitleLengthSeverity));
        OnPropertyChanged(nameof(DescriptionLengthSeverity));
        OnPropertyChanged(nameof(TitleOverLimit));
        OnPropertyChanged(nameof(DescriptionOverLimit));
    }
}
