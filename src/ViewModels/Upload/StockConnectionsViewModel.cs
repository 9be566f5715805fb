/*
 * Builds the Stocks page's two row lists from the store's current connections and the preset
 * catalog, and keeps one form view model for the selected row. Refresh reuses row objects across
 * calls: connection rows are kept by connection id, and presets without a connection get
 * placeholder rows kept by preset id. A placeholder becomes the connection's row when a non-copy
 * connection for that preset appears. Attach subscribes to store and credential-queue events,
 * which are passed through _postToUi and ignored once detached. Detach commits and drops the form.
 * A selection requested before Attach is held and applied on Attach, and while detached Show moves
 * the selection but builds no form.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Valdazo.Services;
using Valdazo.Services.Upload;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// The Stocks page: the recommended services and the customized servers as two lists on one
/// selection, with the form for the selected row beside them.
/// </summary>
public sealed partial class StockConnectionsViewModel : ObservableObject
{
    private readonly StockConnectionStore _store;
    private readonly StockPresetCatalog _catalog;
    private readonly StockConnectionEditor _editor;
    private readonly StockCredentialQueue _queue;
    private readonly IStockConnectionTester _tester;
    private readonly ILogger<StockConnectionsViewModel> _logger;
    private readonly Action<Action> _postToUi;
    private readonly INotificationService? _notifications;
    /// <summary>
    /// Rows of connections that still exist; Refresh removes entries whose ids are no longer in the
    /// store.
    /// </summary>
    private readonly Dictionary<Guid, StockConnectionListItem> _rowsById = new();
    /// <summary>
    /// Placeholder rows for presets with no connection, keyed by preset id with ordinal comparison;
    /// an entry leaves this map when it is promoted to a connection row.
    /// </summary>
    private readonly Dictionary<string, StockConnectionListItem> _virtualRows = new(StringComparer.Ordinal);
    /// <summary>
    /// True between Attach and Detach; it gates event handling and form creation.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Set by Select while detached and consumed once by the next Attach.
    /// </summary>
    private Guid? _pendingConnectionId;

    [ObservableProperty]
    private StockConnectionFormViewModel? _form;

    /// <summary>
    /// Design-time constructor: a store under the temp folder, a design-time queue and a tester
    /// whose every test fails.
    /// </summary>
    public StockConnectionsViewModel()
        : this(
            new StockConnectionStore(
                NullLogger<StockConnectionStore>.Instance,
                StockPresetCatalog.Shipped,
                Path.Combine(Path.GetTempPath(), "valdazo-design-time"))) { }

    private StockConnectionsViewModel(StockConnectionStore store)
        : this(
            store, StockPresetCatalog.Shipped, new StockConnectionEditor(store, StockPresetCatalog.Shipped),
            DesignTimeCredentialQueue.Create(store), new DesignTimeTester(),
            NullLogger<StockConnectionsViewModel>.Instance, UiThread.Run, notifications: null) { }

    public StockConnectionsViewModel(
        StockConnectionStore store, StockPresetCatalog catalog, StockConnectionEditor editor,
        StockCredentialQueue queue, IStockConnectionTester tester,
        ILogger<StockConnectionsViewModel> logger, INotificationService notifications)
        : this(store, catalog, editor, queue, tester, logger, UiThread.Run, notifications) { }

    internal StockConnectionsViewModel(
        StockConnectionStore store, StockPresetCatalog catalog, StockConnectionEditor editor,
        StockCredentialQueue queue, IStockConnectionTester tester,
        ILogger<StockConnectionsViewModel> logger, Action<Action> postToUi,
        INotificationService? notifications = null)
    {
        _store = store;
        _catalog = catalog;
        _editor = editor;
        _queue = queue;
        _tester = tester;
        _logger = logger;
        _postToUi = postToUi;
        _notifications = notifications;
        // Fills the lists at construction; no form is built yet because _attached is still false.
        Refresh();
    }

    /// <summary>The rows of the recommended services.</summary>
    public ObservableCollection<StockConnectionListItem> PresetItems { get; } = new();

    /// <summary>The customized servers.</summary>
    public ObservableCollection<StockConnectionListItem> CustomItems { get; } = new();

    /// <summary>The row the form is showing, or null.</summary>
    public StockConnectionListItem? SelectedItem { get; private set; }

    /// <summary>The highlighted row when the selection is a recommended service, or null.</summary>
    public StockConnectionListItem? SelectedPresetItem => SelectedItem is { IsCustom: false } ? SelectedItem : null;

    /// <summary>The highlighted row when the selection is a customized server, or null.</summary>
    public StockConnectionListItem? SelectedCustomItem => SelectedItem is { IsCustom: true } ? SelectedItem : null;

    public void Attach()
    {
        // Guard so a second Attach does not subscribe the handlers twice.
        if (_attached)
        {
            return;
        }

        _attached = true;
        _store.Changed += OnStoreChanged;
        _queue.CredentialStateChanged += OnCredentialStateChanged;
        // Refresh after subscribing picks up store changes made while detached.
        Refresh();
        if (_pendingConnectionId is { } id)
        {
            _pendingConnectionId = null;
            ApplySelection(id);
            return;
        }

        // If SelectedItem was already set while detached, Show still builds a form, because Form
        // is null and so the row counts as unbound.
        Show(SelectedItem ?? PresetItems.FirstOrDefault());
    }

    public void Detach()
    {
        if (!_attached)
        {
            return;
        }

        // The form is committed before it is cleared so pending edits reach the editor.
        CommitForm();
        _attached = false;
        _store.Changed -= OnStoreChanged;
        _queue.CredentialStateChanged -= OnCredentialStateChanged;
        Form = null;
    }

    public void CommitForm() => Form?.CommitAsync();

    [RelayCommand]
    private void SelectRow(StockConnectionListItem? row)
    {
        if (row is not null)
        {
            Show(row);
        }
    }

    /// <summary>
    /// This method is also handed to every form as its callback for changing the selection.
    /// </summary>
    public void Select(Guid connectionId)
    {
        if (!_attached)
        {
            _pendingConnectionId = connectionId;
            return;
        }

        ApplySelection(connectionId);
    }

    [RelayCommand]
    private void AddCustomServer()
    {
        var id = _editor.AddCustomServer();
        ApplySelection(id);
    }

    /// <summary>
    /// Store events may arrive off the UI thread; _attached is checked again inside the posted
    /// action because Detach can run between posting and execution.
    /// </summary>
    private void OnStoreChanged(object? sender, UploadSettingsChange change)
        => _postToUi(
            () =>
            {
                if (!_attached)
                {
                    return;
                }

                Refresh();
                Form?.OnStoreChanged(change);
            });

    private void OnCredentialStateChanged(object? sender, CredentialStateChange change)
        => _postToUi(
            () =>
            {
                if (_attached)
                {
                    Form?.OnCredentialStateChanged(change);
                }
            });

    private void Show(StockConnectionListItem? row)
    {
        // While detached the row counts as bound, since no form is wanted then; while attached it
        // is bound only when the current form belongs to this row. Example: same row, attached,
        // Form null gives false, so a form is created.
        var boundToRow = !_attached || ReferenceEquals(Form?.Row, row);
        if (ReferenceEquals(row, SelectedItem) && boundToRow)
        {
            return;
        }

        // Pending edits of the outgoing form are committed before it is replaced.
        CommitForm();
        if (!ReferenceEquals(row, SelectedItem))
        {
            // The derived selections are captured first so a change is raised only for those whose
            // value changes; moving between two preset rows raises SelectedPresetItem but not
            // SelectedCustomItem, which stays null.
            var oldPreset = SelectedPresetItem;
            var oldCustom = SelectedCustomItem;
            SelectedItem = row;
            OnPropertyChanged(nameof(SelectedItem));
            if (!ReferenceEquals(oldPreset, SelectedPresetItem))
            {
                OnPropertyChanged(nameof(SelectedPresetItem));
            }

            if (!ReferenceEquals(oldCustom, SelectedCustomItem))
            {
                OnPropertyChanged(nameof(SelectedCustomItem));
            }
        }

        if (!_attached)
        {
            return;
        }

        // Each Show builds a new form; loading is started without being awaited before the form is
        // published.
        StockConnectionFormViewModel? next = row is null
            ? null
            : new StockConnectionFormViewModel(
                row, _store, _catalog, _editor, _queue, _tester, _logger, Select, _notifications);
        next?.LoadAsync();
        Form = next;
    }

    private void ApplySelection(Guid connectionId)
    {
        Refresh();
        // If the id matches no row, the first preset row is shown, or nothing when the preset list
        // is empty.
        var row = PresetItems.Concat(CustomItems).FirstOrDefault(i => i.ConnectionId == connectionId);
        Show(row ?? PresetItems.FirstOrDefault());
    }

    private void Refresh()
    {
        var current = _store.Current;
        var presets = new List<StockConnectionListItem>();
        var customs = new List<StockConnectionListItem>();
        // Preset rows follow catalog order, and a preset with several connections gets one row for
        // each.
        foreach (var preset in _catalog.All)
        {
            var entries = current.Connections.Where(c => c.PresetId == preset.Id).ToList();
            if (entries.Count == 0)
            {
                // A retired preset without connections gets no row; a retired preset with
                // connections is still listed.
                if (!preset.Retired)
                {
                    presets.Add(VirtualRow(preset));
                }

                continue;
            }

            foreach (var connection in entries)
            {
                var isCopy = StockConnectionOrdering.IsCopy(current, connection);
                var row = RowFor(connection, preset, isCopy);
                Fill(row, connection, isCopy);
                presets.Add(row);
            }
        }

        // Connections without a preset id form the custom list; a connection whose preset id is
        // not in the catalog gets no row in either list.
        foreach (var connection in current.Connections.Where(c => c.PresetId is null))
        {
            var row = RowFor(connection, preset: null, isCopy: false);
            Fill(row, connection);
            customs.Add(row);
        }

        var live = current.Connections.Select(c => c.Id).ToHashSet();
        foreach (var id in _rowsById.Keys.Where(id => !live.Contains(id)).ToList())
        {
            _rowsById.Remove(id);
        }

        CollectionSync.Apply(PresetItems, presets, SelectedItem);
        CollectionSync.Apply(CustomItems, customs, SelectedItem);
        var selected = SelectedItem;
        // When the selected row is gone (for example its connection was deleted), the non-copy row
        // of the same preset is shown, usually a fresh placeholder, and otherwise the first preset
        // row.
        if (selected is not null && !presets.Contains(selected) && !customs.Contains(selected))
        {
            var presetId = selected.PresetId;
            var original = presetId is null
                ? null
                : presets.FirstOrDefault(r => r.PresetId == presetId && !r.IsCopy);
            Show(original ?? PresetItems.FirstOrDefault());
        }
    }

    /// <summary>The one row for this connection, reused across refreshes.</summary>
    /// <remarks>
    /// When a recommended service gets a connection that is not a copy, the placeholder row of
    /// that service becomes the connection's row.
    /// </remarks>
    private StockConnectionListItem RowFor(
        StockConnection connection, StockPreset? preset, bool isCopy)
    {
        if (_rowsById.TryGetValue(connection.Id, out var row))
        {
            return row;
        }

        // Only a non-copy connection takes over the placeholder, so a selected placeholder keeps
        // its identity after a connection is created for it; copies always get new rows.
        if (!isCopy && preset is not null && _virtualRows.Remove(preset.Id, out var promoted))
        {
            promoted.ConnectionId = connection.Id;
            _rowsById[connection.Id] = promoted;
            return promoted;
        }

        row = new StockConnectionListItem(preset) { ConnectionId = connection.Id };
        _rowsById[connection.Id] = row;
        return row;
    }

    private StockConnectionListItem VirtualRow(StockPreset preset)
    {
        // Placeholders are created once per preset and refilled on every refresh.
        if (!_virtualRows.TryGetValue(preset.Id, out var row))
        {
            row = new StockConnectionListItem(preset);
            _virtualRows[preset.Id] = row;
        }

        Fill(row, connection: null);
        return row;
    }

    /// <summary>
    /// Writes every displayed property from the presentation and status rules, so a reused row
    /// always reflects the latest connection.
    /// </summary>
    private static void Fill(StockConnectionListItem row, StockConnection? connection, bool isCopy = false)
    {
        var text = LocalizationService.Instance.Text;
        var look = ConnectionPresentation.Describe(connection, row.Preset, isCopy, text);
        var status = ConnectionStatusRules.For(connection, row.Preset);
        row.IsCopy = isCopy;
        row.AccountTag = look.ListAccountTag;
        row.Title = look.Title;
        row.HostLine = look.HostLine;
        row.IsEdited = look.IsEdited;
        row.Status = status;
        // The localization key is the fixed prefix followed by the status value's name.
        row.StatusText = text["Stocks_Status_" + status];
    }

    private sealed class DesignTimeTester : IStockConnectionTester
    {
        /// <summary>
        /// Design-time tests always fail at the configuration step with no further detail.
        /// </summary>
        public Task<ConnectionTestResult> TestAsync(Guid connectionId, CancellationToken ct = default)
            => Task.FromResult(
                new ConnectionTestResult(
                    ConnectionTestOutcome.Failed, ConnectionTestStep.Configuration, null, null));
    }
}
