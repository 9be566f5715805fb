using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.ViewModels;

/// <summary>
/// The signed-in account as the side bar shows it: who is signed in, the plan, and how many of the
/// period's generations are used. It is the one sink for the balance that status polls carry.
/// </summary>
public sealed class AccountViewModel : ObservableObject, IAccountBalanceSink
{
    /// <summary>Share of the period's generations used from which the usage bar warns.</summary>
    private const double WarningShare = 0.8;
    /// <summary>Share used from which the usage bar shows as critical.</summary>
    private const double CriticalShare = 0.95;

    /// <summary>Everything derived from the snapshot, raised together whenever it changes.</summary>
    private static readonly string[] SnapshotProperties =
    [
        nameof(IsAccountLoaded), nameof(AccountPlanLabel), nameof(AccountGenerationsVisible),
        nameof(AccountGenerationsUsed), nameof(AccountGenerationsLimit), nameof(AccountGenerationsMaximum),
        nameof(AccountGenerationsValue), nameof(AccountUsageWarning), nameof(AccountUsageCritical),
        nameof(AccountPeriodLabel), nameof(AccountRenewalVisible), nameof(AccountRenewalLabel),
    ];

    private readonly IAccountApiClient? _api;
    private readonly IUiTextSource _texts;
    private readonly ILogger<AccountViewModel> _logger;
    private readonly IAuthService? _auth;

    /// <summary>Null until the first refresh and again after Reset.</summary>
    private AccountSnapshotResponse? _snapshot;

    /// <summary>
    /// Parameterless path for design-time previews: no account is signed in or loaded.
    /// </summary>
    public AccountViewModel()
        : this(null, LocalizationService.Instance, NullLogger<AccountViewModel>.Instance)
    {
    }

    public AccountViewModel(
        IAccountApiClient? api,
        IUiTextSource texts,
        ILogger<AccountViewModel> logger,
        IAuthService? auth = null)
    {
        _api = api;
        _texts = texts;
        _logger = logger;
        _auth = auth;
        // Dates are formatted in the UI language.
        texts.TextChanged += (_, _) => RaiseSnapshotProperties();
        if (auth is not null)
        {
            auth.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(IAuthService.User))
                {
                    UiThread.Run(() =>
                    {
                        OnPropertyChanged(nameof(AccountName));
                        OnPropertyChanged(nameof(AccountEmail));
                        OnPropertyChanged(nameof(UserInitial));
                    });
                }
            };
        }
    }

    public string AccountName => _auth?.User?.DisplayName ?? "";
    public string AccountEmail => _auth?.User?.Email ?? "";
    public string UserInitial => _auth?.User?.Initials ?? "";

    public bool IsAccountLoaded => _snapshot is not null;
    public string AccountPlanLabel => _snapshot?.PlanName ?? _snapshot?.PlanCode ?? "";

    /// <summary>A plan without a generation limit shows no count and no usage bar.</summary>
    public bool AccountGenerationsVisible => _snapshot is { Total: > 0 };
    /// <summary>The balance is what is left of the period's total.</summary>
    public int AccountGenerationsUsed => _snapshot is { } s ? Math.Max(0, s.Total - s.Balance) : 0;
    public int AccountGenerationsLimit => _snapshot?.Total ?? 0;
    public double AccountGenerationsMaximum => AccountGenerationsLimit;
    public double AccountGenerationsValue => AccountGenerationsUsed;
    public bool AccountUsageWarning => UsedShare is >= WarningShare and < CriticalShare;
    public bool AccountUsageCritical => UsedShare >= CriticalShare;

    /// <summary>
    /// A subscription renews at the end of the period; the date then shows as the renewal, not as
    /// the period's end.
    /// </summary>
    public bool AccountRenewalVisible => _snapshot?.Subscription is not null && PeriodEnd is not null;
    public string AccountRenewalLabel => AccountRenewalVisible ? PeriodEnd! : "";
    public string AccountPeriodLabel => AccountRenewalVisible ? "" : PeriodEnd ?? "";

    private double UsedShare => AccountGenerationsLimit > 0 ? (double)AccountGenerationsUsed / AccountGenerationsLimit : 0;

    private string? PeriodEnd => _snapshot?.PeriodEndsAt?.ToLocalTime().ToString("d", _texts.Text.Language);

    /// <summary>
    /// Loads the plan and balance; a failure is logged and the values shown so far stay.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_api is null) return;
        try
        {
            var snapshot = await _api.GetSubscriptionAsync();
            UiThread.Run(() => SetSnapshot(snapshot));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Account refresh failed");
        }
    }

    /// <summary>Forgets the loaded account, on sign-out.</summary>
    public void Reset() => UiThread.Run(() => SetSnapshot(null));

    /// <summary>
    /// Called from the status poll's thread; the balance replaces the loaded one and is dropped
    /// while nothing is loaded.
    /// </summary>
    public void UpdateBalance(int balance) => UiThread.Run(() =>
    {
        if (_snapshot is { } s) SetSnapshot(s with { Balance = balance });
    });

    private void SetSnapshot(AccountSnapshotResponse? snapshot)
    {
        _snapshot = snapshot;
        RaiseSnapshotProperties();
    }

    private void RaiseSnapshotProperties()
    {
        foreach (var name in SnapshotProperties)
            OnPropertyChanged(name);
    }
}
