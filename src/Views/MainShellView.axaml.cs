using Avalonia;
using Avalonia.Controls;
using Valdazo.Services;
using Valdazo.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views;

public partial class MainShellView : UserControl
{
    /// <summary>
    /// Set only when the top level is a Window and the DataContext is a MainShellViewModel; both
    /// stay null otherwise, so detaching has nothing to unhook.
    /// </summary>
    private MainShellViewModel? _activatedVm;
    private Window? _activatedWindow;

    public MainShellView() => InitializeComponent();

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Hand the top level to the services that need it (notifications, clipboard, folder picker).
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        if (DataContext is MainShellViewModel vm)
        {
            (vm.Notifications as NotificationService)?.Attach(top);
            (vm.Clipboard as ClipboardService)?.Attach(top);
            (vm.FolderPicker as FolderPicker)?.Attach(top);

            // Watch window activation so the account state and the update
            // check refresh whenever the app returns to the foreground.
            if (top is Window w)
            {
                _activatedVm = vm;
                _activatedWindow = w;
                w.Activated += OnWindowActivated;
            }
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribe so the window's Activated event stops reaching this view after it leaves the
        // tree; clearing both fields lets a later attach subscribe again.
        if (_activatedWindow is not null)
        {
            _activatedWindow.Activated -= OnWindowActivated;
            _activatedWindow = null;
            _activatedVm = null;
        }
        base.OnDetachedFromVisualTree(e);
    }

    private void OnWindowActivated(object? sender, System.EventArgs e)
    {
        // Read once into a local so the null check and the call use the same instance.
        var vm = _activatedVm;
        if (vm is { IsLoggedIn: true })
            _ = vm.RefreshAccountAsync();

        // Check for updates whenever the app regains focus.
        // Skipped in design mode: no app services exist.
        if (!Avalonia.Controls.Design.IsDesignMode)
            App.Services.GetRequiredService<UpdateService>().CheckOnFocusAsync();
    }

}
