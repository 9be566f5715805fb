namespace Valdazo.Services.Upload;

/// <summary>
/// The edits the settings screen makes to stock and custom server connections.
/// </summary>
public sealed class StockConnectionEditor
{
    private readonly StockConnectionStore _store;
    private readonly StockPresetCatalog _catalog;

    public StockConnectionEditor(StockConnectionStore store, StockPresetCatalog catalog)
    {
        _store = store;
        _catalog = catalog;
    }

    /// <summary>Adds an empty connection for a plain SFTP or FTP/FTPS server.</summary>
    public Guid AddCustomServer()
    {
        var id = Guid.NewGuid();
        _store.Update(s => s with
        {
            Connections = s.Connections.Concat([new StockConnection { Id = id }]).ToList()
        });
        return id;
    }

    /// <summary>
    /// Copies a connection for a second account on the same server. The copy keeps the source's settings, gets its
    /// own id and no credentials, is shown in the destinations, and takes the first account name that no connection
    /// of the same server uses yet; it is placed after the last connection of that server.
    /// </summary>
    public Guid Duplicate(Guid id, Func<int, string> accountName)
    {
        var copyId = Guid.NewGuid();
        _store.Update(s =>
        {
            var source = StockConnectionWrites.Find(s, id);
            var preset = _catalog.PresetOf(source);
            if (preset is { Retired: true })
                throw new InvalidOperationException($"Stock preset '{preset.Id}' is retired.");
            var connections = s.Connections.ToList();
            // The source itself is in the group, so this index is never -1 and the copy lands
            // directly after the group's last member.
            var insertAt = connections.FindLastIndex(c => SameGroup(c, source));
            // Numbering starts one past the group size: a server with two connections tries number
            // 3 first and moves up only while that name is already taken in the group.
            var number = connections.Count(c => SameGroup(c, source)) + 1;
            // accountName is called again on every pass, so it must return the same name for the
            // same number or this loop may not end.
            while (connections.Any(c => SameGroup(c, source) && c.AccountName == accountName(number)))
                number++;
            // HasCredentials is cleared because no credentials are copied, and a changed
            // HasCredentials also makes the store drop the copied last test.
            var copy = source with
            {
                Id = copyId,
                HasCredentials = false,
                ShowInDestinations = true,
                AccountName = accountName(number)
            };
            connections.Insert(insertAt + 1, copy);
            return s with { Connections = connections };
        });
        return copyId;
    }

    /// <summary>Names a custom server. Naming a stock preset must go through <see cref="SavePresetDraft"/>.</summary>
    public void SetName(Guid id, string? name)
    {
        // This reads Current outside the store's update, so the preset check applies to the
        // connection as it stood at that moment.
        if (StockConnectionWrites.Find(_store.Current, id).PresetId is not null)
            throw new InvalidOperationException("Only a custom server has a name of its own.");
        StockConnectionWrites.UpdateConnection(_store, id, c => c with { Name = BlankToNull(name) });
    }

    public void SetAccountName(Guid id, string? accountName)
        => StockConnectionWrites.UpdateConnection(_store, id, c => WithAccountName(c, accountName));

    public void SetShowInDestinations(Guid id, bool show)
        => StockConnectionWrites.UpdateConnection(_store, id, c => c with { ShowInDestinations = show });

    /// <summary>
    /// Validates the overrides and stores them normalized for the connection's preset.
    /// </summary>
    public void SetOverrides(Guid id, StockConnectionOverrides overrides)
    {
        ThrowIfInvalid(overrides);
        StockConnectionWrites.UpdateConnection(_store, id, c => WithOverrides(c, overrides));
    }

    /// <summary>
    /// Applies a draft of a stock preset's fields to that preset's main connection, creating it when there is none.
    /// </summary>
    /// <returns>
    /// The main connection's id; <c>null</c> only when there is no main connection and the draft asks for none
    /// (showing the preset with no login and no overrides saves nothing, not an empty connection).
    /// </returns>
    public Guid? SavePresetDraft(string presetId, PresetDraft draft)
    {
        var preset = _catalog.Find(presetId)
                     ?? throw new ArgumentException($"Unknown stock preset '{presetId}'.", nameof(presetId));
        if (preset.Retired)
            throw new InvalidOperationException($"Stock preset '{presetId}' is retired.");
        if (draft.Overrides is { } overrides) ThrowIfInvalid(overrides);
        // This lookup is only a first guess; the update below repeats it under the store's lock.
        var main = StockConnectionOrdering.MainConnection(_store.Current, presetId);
        if (main is not null)
        {
            StockConnectionWrites.UpdateConnection(_store, main.Id, c => Drafted(c, draft));
            return main.Id;
        }

        var fresh = new StockConnection { PresetId = presetId };
        // A draft with no login that changes nothing on a fresh connection would store an empty
        // connection, so nothing is saved and null is returned.
        if (!draft.HasLogin && Drafted(fresh, draft) == fresh) return null;
        var id = Guid.NewGuid();
        _store.Update(s =>
        {
            // The main connection may have been added since it was looked up; the draft then goes to that one.
            if (StockConnectionOrdering.MainConnection(s, presetId) is { } existing)
            {
                // The captured id is reassigned here so the method returns the connection the
                // draft actually reached.
                id = existing.Id;
                return s with
                {
                    Connections = s.Connections.Select(c => c.Id == existing.Id ? Drafted(c, draft) : c).ToList()
                };
            }

            return s with { Connections = s.Connections.Concat([Drafted(fresh with { Id = id }, draft)]).ToList() };
        });
        return id;
    }

    /// <summary>Refuses overrides that the validator reports as invalid.</summary>
    private static void ThrowIfInvalid(StockConnectionOverrides overrides)
    {
        if (OverridesValidator.FindInvalid(overrides) is { } field)
            throw new ArgumentOutOfRangeException(nameof(overrides), field.ToString());
    }

    /// <summary>Applies what a preset draft carries to a connection.</summary>
    private StockConnection Drafted(StockConnection connection, PresetDraft draft)
    {
        var drafted = WithAccountName(connection, draft.AccountName) with
        {
            ShowInDestinations = draft.ShowInDestinations
        };
        // Null overrides in a draft leave the existing overrides unchanged; they are not cleared.
        return draft.Overrides is { } overrides ? WithOverrides(drafted, overrides) : drafted;
    }

    private static StockConnection WithAccountName(StockConnection connection, string? accountName)
        => connection with { AccountName = BlankToNull(accountName) };

    private StockConnection WithOverrides(StockConnection connection, StockConnectionOverrides overrides)
    {
        var normalized = OverridesNormalizer.Normalize(_catalog.PresetOf(connection), overrides);
        // The same instance is returned when nothing changed, so the store sees equal overrides
        // and keeps the last test.
        return normalized == connection.Overrides ? connection : connection with
        {
            Overrides = normalized
        };
    }

    /// <summary>
    /// Connections that are the same server: the same stock preset, or, for a custom server, the same host.
    /// </summary>
    private static bool SameGroup(StockConnection a, StockConnection b)
    {
        if (a.PresetId != b.PresetId) return false;
        // Two custom servers with no host override both normalize the empty string and so count as
        // one group.
        return a.PresetId is not null ||
               ConnectionSettingsResolver.NormalizeHost(a.Overrides.Host ?? "") ==
               ConnectionSettingsResolver.NormalizeHost(b.Overrides.Host ?? "");
    }

    private static string? BlankToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
