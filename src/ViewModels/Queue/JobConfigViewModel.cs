/*
 * Holds the editable settings of one queued job for binding, checks them and reports errors
 * through INotifyDataErrorInfo. A change to Country, City, ShootingDate, AdditionalKeywordsText or
 * IsEditorial runs Validate, which rebuilds the error map and raises ErrorsChanged and the three
 * error flags for all four paths. Error texts and Summary are read from IUiTextSource on each
 * request, and its TextChanged event re-raises them so they follow a language switch. ToJobConfig
 * copies the state into a JobConfig; Apply loads one back, clamping the numbers, and ends with a
 * full Validate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Models;
using Valdazo.Services;

namespace Valdazo.ViewModels.Queue;

// INotifyDataErrorInfo по путям Country, City, ShootingDate, AdditionalKeywordsText.
// HasEditorialErrors — отдельный флаг, чтобы редакционная сводка не загоралась
// от ошибки ключевых слов. При IsEditorial = false редакционных ошибок нет:
// в Validate они не попадают в _errors.
public partial class JobConfigViewModel : ObservableObject, INotifyDataErrorInfo
{
    private readonly IUiTextSource _texts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private bool _isEditorial;

    [ObservableProperty]
    private bool _isCollapsed;

    /// <summary>
    /// Keyed by property name, at most one error per key; only the four validated names ever
    /// appear, and Validate is the only place that fills it.
    /// </summary>
    private readonly Dictionary<string, JobConfigError> _errors = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private int _titleLength = 150;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private int _descriptionLength = 150;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private int _keywordsCount = 50;

    /// <summary>
    /// Kept as a string for binding; ToJobConfig turns it into the enum through
    /// ParseKeywordsPosition.
    /// </summary>
    [ObservableProperty]
    private string _keywordsPosition = "End";

    [ObservableProperty]
    private string _country = "";

    [ObservableProperty]
    private string _city = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShootingDateValue))]
    private string _shootingDate = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _clarification = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _additionalKeywordsText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _appendToDescription = "";

    private static readonly Regex KeywordTokenPattern = new(@"^[\p{L}\p{N} -]+$", RegexOptions.Compiled);

    public JobConfigViewModel(IUiTextSource texts)
    {
        _texts = texts;
        texts.TextChanged += OnTextChanged;
    }

    // Смена языка: тексты активных ошибок и сводка перечитываются.
    private void OnTextChanged(object? sender, UiTextChange change)
    {
        // The keys are copied first, so a handler that re-runs Validate during the event cannot
        // change the dictionary under the loop.
        foreach (string key in _errors.Keys.ToList())
        {
            InvokeErrorsChanged(key);
        }
        OnPropertyChanged(nameof(Summary));
    }

    public bool HasErrors => _errors.Count > 0;

    public bool HasEditorialErrors =>
        _errors.ContainsKey(nameof(Country)) ||
        _errors.ContainsKey(nameof(City)) ||
        _errors.ContainsKey(nameof(ShootingDate));

    public bool HasKeywordsError => _errors.ContainsKey(nameof(AdditionalKeywordsText));

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
    {
        // A null or empty name asks for object-level errors, answered with every current error,
        // each in the current language.
        if (string.IsNullOrEmpty(propertyName))
        {
            return _errors.Values.Select(ErrorText).ToList();
        }
        if (!_errors.TryGetValue(ErrorKey(propertyName), out var error))
        {
            return Array.Empty<string>();
        }
        return new[] { ErrorText(error) };
    }

    // ShootingDateValue делит ошибку с ShootingDate.
    private static string ErrorKey(string propertyName) =>
        propertyName == nameof(ShootingDateValue) ? nameof(ShootingDate) : propertyName;

    /// <summary>
    /// A control bound to ShootingDateValue looks up errors under that name, so both names must be
    /// notified for it to refresh.
    /// </summary>
    private void InvokeErrorsChanged(string propertyName)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        if (propertyName == nameof(ShootingDate))
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(ShootingDateValue)));
        }
    }

    /// <summary>
    /// Texts are looked up on every call instead of being stored, which is why OnTextChanged only
    /// has to re-raise events; an enum value not listed here throws.
    /// </summary>
    private string ErrorText(JobConfigError error) => error switch
    {
        JobConfigError.CountryRequired => _texts.Text["JobConfig_ValidationError_CountryRequired"],
        JobConfigError.CityRequired => _texts.Text["JobConfig_ValidationError_CityRequired"],
        JobConfigError.DateRequired => _texts.Text["JobConfig_ValidationError_DateRequired"],
        JobConfigError.KeywordsInvalid => _texts.Text["JobConfig_ValidationError_KeywordsInvalid"],
        _ => throw new ArgumentOutOfRangeException(nameof(error), error, null),
    };

    /// <summary>
    /// The three flags are raised on every call, whether or not they changed, because they are
    /// computed from _errors and have no stored value to compare.
    /// </summary>
    private void RaiseErrorsChanged(string propertyName)
    {
        InvokeErrorsChanged(propertyName);
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasEditorialErrors));
        OnPropertyChanged(nameof(HasKeywordsError));
    }

    // Дополнительные ключевые слова — классы юникода букв и цифр, дефис и
    // пробел.
    public static bool AreAdditionalKeywordsValid(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Tokens are comma-separated and trimmed, and empty ones are skipped: "red car,
        // sky-blue,," passes, "car!" fails on the exclamation mark. Blank or null text counts as
        // valid.
        return text.Split(',')
            .Select(token => token.Trim())
            .Where(token => token.Length > 0)
            .All(token => KeywordTokenPattern.IsMatch(token));
    }

    private void Validate()
    {
        // All four keys are cleared and re-derived each time, so an error disappears as soon as
        // its condition no longer holds, for example when IsEditorial becomes false.
        _errors.Remove(nameof(Country));
        _errors.Remove(nameof(City));
        _errors.Remove(nameof(ShootingDate));
        _errors.Remove(nameof(AdditionalKeywordsText));

        if (IsEditorial)
        {
            if (string.IsNullOrWhiteSpace(Country))
            {
                _errors[nameof(Country)] = JobConfigError.CountryRequired;
            }
            if (string.IsNullOrWhiteSpace(City))
            {
                _errors[nameof(City)] = JobConfigError.CityRequired;
            }
            if (string.IsNullOrWhiteSpace(ShootingDate))
            {
                _errors[nameof(ShootingDate)] = JobConfigError.DateRequired;
            }
        }

        if (!AreAdditionalKeywordsValid(AdditionalKeywordsText))
        {
            _errors[nameof(AdditionalKeywordsText)] = JobConfigError.KeywordsInvalid;
        }

        // All four paths are raised even when only one input changed, since a change to
        // IsEditorial can add or remove three errors at once.
        RaiseErrorsChanged(nameof(Country));
        RaiseErrorsChanged(nameof(City));
        RaiseErrorsChanged(nameof(ShootingDate));
        RaiseErrorsChanged(nameof(AdditionalKeywordsText));
    }

    /// <summary>
    /// Null when ShootingDate is empty or does not parse; ShootingDate raises the change
    /// notification for this property as well.
    /// </summary>
    public DateTime? ShootingDateValue
    {
        get => TryParseShootingDate(ShootingDate);
        // Writes a yyyy-MM-dd string that TryParseShootingDate reads back unchanged; clearing the
        // date writes "", which counts as a missing date when editorial.
        set => ShootingDate = value is { } specified
            ? specified.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// Parsed with the invariant culture and cut to the date part, so any time of day in the text
    /// is dropped.
    /// </summary>
    public static DateTime? TryParseShootingDate(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : null;

    // Свёрнутая однострочная сводка конфигурации.
    public string Summary
    {
        get
        {
            var text = _texts.Text;
            // With the defaults 150, 150 and 50 and nothing else set, the result has exactly three
            // parts; each of the four conditions below adds one more, in this order.
            var parts = new List<string>
            {
                text.Format("JobConfig_SummaryTitleFormat", TitleLength),
                text.Format("JobConfig_SummaryDescriptionFormat", DescriptionLength),
                text.Plural("JobConfig_SummaryKeywords", ("count", KeywordsCount)),
            };
            if (IsEditorial)
            {
                parts.Add(text["JobConfig_SummaryEditorial"]);
            }
            if (!string.IsNullOrWhiteSpace(Clarification))
            {
                parts.Add(text["JobConfig_SummaryClarification"]);
            }
            if (!string.IsNullOrWhiteSpace(AdditionalKeywordsText))
            {
                parts.Add(text["JobConfig_SummaryExtraKeywords"]);
            }
            if (!string.IsNullOrWhiteSpace(AppendToDescription))
            {
                // Unlike the other parts, this one shows the user's own text, not a localized
                // label.
                parts.Add("+ " + AppendToDescription);
            }
            return string.Join(" · ", parts);
        }
    }

    [RelayCommand]
    private void ToggleCollapsed() => IsCollapsed = !IsCollapsed;

    [RelayCommand]
    private void ClearClarification() => Clarification = "";

    /// <summary>
    /// Like the other clear commands, this goes through the property setter, so clearing the
    /// keywords also runs Validate and drops any keyword error.
    /// </summary>
    [RelayCommand]
    private void ClearAdditionalKeywords() => AdditionalKeywordsText = "";

    [RelayCommand]
    private void ClearAppendToDescription() => AppendToDescription = "";

    /// <summary>
    /// Values are copied as they stand with no clamping; only KeywordsPosition is converted.
    /// </summary>
    public JobConfig ToJobConfig() => new()
    {
        TitleLength = TitleLength,
        DescriptionLength = DescriptionLength,
        KeywordsCount = KeywordsCount,
        Country = Country,
        City = City,
        ShootingDate = ShootingDate,
        KeywordsPosition = ParseKeywordsPosition(KeywordsPosition),
        AdditionalKeywordsText = AdditionalKeywordsText,
        AppendToDescription = AppendToDescription,
        Clarification = Clarification,
        IsEditorial = IsEditorial,
    };

    public void Apply(JobConfig config)
    {
        // Loaded values are forced into range: a TitleLength of 250 becomes 200, a KeywordsCount
        // of 3 becomes 5.
        TitleLength = Math.Clamp(config.TitleLength, 100, 200);
        DescriptionLength = Math.Clamp(config.DescriptionLength, 100, 200);
        KeywordsCount = Math.Clamp(config.KeywordsCount, 5, 50);
        KeywordsPosition = config.KeywordsPosition.ToString();
        Country = config.Country;
        City = config.City;
        ShootingDate = config.ShootingDate;
        Clarification = config.Clarification;
        AdditionalKeywordsText = config.AdditionalKeywordsText;
        AppendToDescription = config.AppendToDescription;
        IsEditorial = config.IsEditorial;
        // Each setter above already runs Validate when its value changes, but those runs may see
        // an IsEditorial that is not yet updated, and nothing runs when no validated value
        // changed; this final call makes the errors match the loaded state.
        Validate();
    }

    /// <summary>
    /// Matching ignores case; text that does not parse falls back to End.
    /// </summary>
    private static Valdazo.Models.KeywordsPosition ParseKeywordsPosition(string value) =>
        Enum.TryParse<Valdazo.Models.KeywordsPosition>(value, true, out var parsed)
            ? parsed
            : Valdazo.Models.KeywordsPosition.End;

    /// <summary>
    /// The toolkit calls these hooks only when the new value differs from the old one.
    /// </summary>
    partial void OnCountryChanged(string value) => Validate();

    partial void OnCityChanged(string value) => Validate();

    partial void OnShootingDateChanged(string value) => Validate();

    partial void OnAdditionalKeywordsTextChanged(string value) => Validate();

    partial void OnIsEditorialChanged(bool value) => Validate();
}
