/*
 * View model for an export dialog. It builds one selectable row per CSV export format, skipping
 * the "pixta" id and sorting by display name in the given culture, and keeps a tri-state
 * select-all checkbox in step with those rows. It also holds Dreamstime license options, whose SR
 * price text is kept to digits and bounded by MinSrPrice and MaxSrPrice. BuildSelectedFormats
 * turns the selected rows into formats, with the Dreamstime one rebuilt from the current options.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Models;
using Valdazo.Services.Export;

namespace Valdazo.ViewModels;

public partial class ExportDialogViewModel : ObservableObject {
    public ObservableCollection<ExportFormatOption> Formats { get; } = new();

    private readonly ExportFormatOption? _dreamstime;
    /// <summary>
    /// Set while select-all pushes its value onto every row, so each row change does not recompute
    /// AllSelected while the loop is only partway through.
    /// </summary>
    private bool _suppressChildSync;
    /// <summary>
    /// Set while RecomputeAllSelected writes AllSelected, so OnAllSelectedChanged does not push a
    /// derived value back onto the rows; without it, a null would clear every row.
    /// </summary>
    private bool _syncingFromChildren;

    [ObservableProperty]
    private bool _free;

    [ObservableProperty]
    private bool _webEl;

    [ObservableProperty]
    private bool _printEl;

    [ObservableProperty]
    private bool _srEl;

    /// <summary>
    /// &quot;Select all&quot; checkbox state: true = all on, false = all off,
    /// null = indeterminate (partial subset selected).
    /// </summary>
    [ObservableProperty]
    private bool? _allSelected = false;

    [ObservableProperty]
    private string _srPriceText = "";
    public const int MinSrPrice = 300;
    public const int MaxSrPrice = 25000;

    public ExportDialogViewModel(
        IEnumerable<ICsvExportFormat> formats,
        DreamstimeExportOptions initial,
        System.Globalization.CultureInfo language) {
        foreach (var format in formats
                     .Where(f => f.Id != "pixta")
                     .OrderBy(f => f.DisplayName, StringComparer.Create(language, ignoreCase: true))) {
            var option = new ExportFormatOption(format);
            option.PropertyChanged += OnOptionChanged;
            Formats.Add(option);
            if (format.Id == "dreamstime") _dreamstime = option;
        }

        // Backing fields are assigned directly, so no change notifications or partial On...Changed
        // handlers run here, and the initial price text is neither filtered nor clamped.
        _free = initial.Free;
        _webEl = initial.WebEl;
        _printEl = initial.PrintEl;
        _srEl = initial.SrEl;
        _srPriceText = initial.SrPrice?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    public bool IsDreamstimeSelected => _dreamstime?.IsSelected ?? false;

    public bool IsPriceEnabled => SrEl;

    /// <summary>
    /// True when at least one format is selected.
    /// </summary>
    public bool HasSelection => Formats.Any(o => o.IsSelected);

    /// <summary>
    /// Fires when leaving the SR price field: emits the minimum if the text dropped below it.
    /// Above the maximum is handled by OnSrPriceTextChanged (clamps while typing).
    /// </summary>
    public void CommitSrPrice() {
        // Text that fails to parse is left as it is; for example, "120" becomes "300" when the
        // field loses focus.
        if (!SrEl || string.IsNullOrEmpty(SrPriceText)) return;
        if (int.TryParse(SrPriceText, out var value) && value < MinSrPrice)
            SrPriceText = MinSrPrice.ToString(CultureInfo.InvariantCulture);
    }

    private void OnOptionChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName != nameof(ExportFormatOption.IsSelected)) return;
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsDreamstimeSelected));
        if (_suppressChildSync) return;
        RecomputeAllSelected();
    }

    private void RecomputeAllSelected() {
        var selected = Formats.Count(o => o.IsSelected);
        // For example, 0 of 5 selected gives false, 5 of 5 gives true, and 2 of 5 gives null; an
        // empty list gives false.
        bool? next = selected == 0 ? false
            : selected == Formats.Count ? true
            : (bool?)null;
        _syncingFromChildren = true;
        AllSelected = next;
        _syncingFromChildren = false;
    }

    partial void OnAllSelectedChanged(bool? value) {
        if (_syncingFromChildren) return; // a checkbox is just reflecting a row state
        // An indeterminate value coming from the user is treated as clearing every row.
        var target = value ?? false;
        _suppressChildSync = true;
        try {
            foreach (var o in Formats) o.IsSelected = target;
        } finally {
            _suppressChildSync = false;
        }
    }

    partial void OnSrElChanged(bool value) {
        OnPropertyChanged(nameof(IsPriceEnabled));
        if (!value) SrPriceText = "";
    }

    partial void OnSrPriceTextChanged(string value) {
        // Keep digits only; clamp while typing above the ceiling (can't go below it — too slow to retype).
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        // For example, "30 000" is reduced to "30000" and then to "25000"; a digit string too long
        // for int fails TryParse and is kept unclamped.
        if (int.TryParse(digits, out var number) && number > MaxSrPrice)
            digits = MaxSrPrice.ToString(CultureInfo.InvariantCulture);
        // The reassignment re-enters this handler once with the cleaned text, which then matches
        // and stops the cycle.
        if (digits != value) SrPriceText = digits;
    }

    /// <summary>
    /// A price below the minimum that was never committed, such as 120, is still sent as 300, and
    /// no price is sent while SR is off.
    /// </summary>
    public DreamstimeExportOptions ToDreamstimeOptions() => new() {
        Free = Free,
        WebEl = WebEl,
        PrintEl = PrintEl,
        SrEl = SrEl,
        SrPrice = SrEl && int.TryParse(SrPriceText, out var p) ? Math.Clamp(p, MinSrPrice, MaxSrPrice) : null
    };

    /// <summary>Selected formats with the Dreamstime instance built from current options.</summary>
    public IReadOnlyList<ICsvExportFormat> BuildSelectedFormats() {
        // The options are built once here and passed into the new Dreamstime format, replacing
        // that row's stored format.
        var ds = ToDreamstimeOptions();
        return Formats
            .Where(o => o.IsSelected)
            .Select(o => o.Format.Id == "dreamstime"
                ? new DreamstimeCsvExportFormat(ds)
                : o.Format)
            .ToList();
    }
}

public sealed partial class ExportFormatOption : ObservableObject {
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLicensePanel))]
    private bool _isSelected;

    /// <summary>
    /// IsDreamstime is fixed from the format id; ShowLicensePanel is re-notified whenever
    /// IsSelected changes.
    /// </summary>
    public ExportFormatOption(ICsvExportFormat format) {
        Format = format;
        IsDreamstime = format.Id == "dreamstime";
    }

    public ICsvExportFormat Format { get; }
    public string DisplayName => Format.DisplayName;
    public bool IsDreamstime { get; }
    public bool ShowLicensePanel => IsDreamstime && IsSelected;
}
