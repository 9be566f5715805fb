using Avalonia.Controls;
using Valdazo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views.Controls;

public partial class StatusBar : UserControl
{
    public StatusBar()
    {
        InitializeComponent(true);

        if (Avalonia.Controls.Design.IsDesignMode)
            return;

        ConnectionPanel.DataContext = App.Services.GetRequiredService<ConnectivityService>();
    }
}
