using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.ViewModels;

/// <summary>The status bar under the shell: the message at its right end.</summary>
public partial class StatusBarViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusMessage = "";
}
