using Valdazo.Services;
using Valdazo.Services.Navigation;
using Valdazo.ViewModels;
using Valdazo.ViewModels.NewBadges;
using Valdazo.ViewModels.Queue;
using Valdazo.ViewModels.Upload;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Composition;

internal static class ViewModelRegistrations
{
    internal static IServiceCollection AddViewModels(this IServiceCollection services)
    {
        // Both interfaces map onto the one static LocalizationService instance, so text lookup and
        // language switching share state.
        services.AddSingleton<IUiTextSource>(LocalizationService.Instance);
        services.AddSingleton<ILanguageSwitcher>(LocalizationService.Instance);

        services.AddSingleton<SelectedFileViewModel>();
        services.AddSingleton<FolderUploadViewModel>();
        services.AddSingleton<NewBadgesViewModel>();
        services.AddSingleton<QueueViewModel>();
        // Forwards to the QueueViewModel singleton, so the workspace and the queue view are the
        // same object.
        services.AddSingleton<IFolderWorkspace>(sp => sp.GetRequiredService<QueueViewModel>());

        services.AddSingleton<UploadsViewModel>();

        // The account view model is the single sink for the account balance
        // (the Settings window view model is transient, so it can't carry shell state).
        services.AddSingleton<AccountViewModel>();
        // Forwarding keeps one AccountViewModel; registering the sink separately would split the
        // balance across two objects.
        services.AddSingleton<IAccountBalanceSink>(sp => sp.GetRequiredService<AccountViewModel>());

        services.AddSingleton<MainShellViewModel>();
        services.AddSingleton<RootViewModel>();

        // A new settings view model is built on every resolve, so its state lasts only as long as
        // one window.
        services.AddTransient<SettingsWindowViewModel>();
        services.AddTransient<PixtaMatchViewModel>();

        // Transient so each Settings window open gets a fresh dialog over the
        // shared (singleton) connection store.
        services.AddTransient<StockConnectionsViewModel>();

        return services;
    }
}
