using Avalonia.Controls;

namespace Valdazo.Views;

/// <summary>
/// The Settings page: the general settings, and the Stocks section hosting the stock connections.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
