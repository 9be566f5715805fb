/*
 * Holds the currently displayed view model, starting with the main shell.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.ViewModels;

public partial class RootViewModel : ObservableObject
{
    [ObservableProperty]
    private ObservableObject _current;

    public MainShellViewModel Shell { get; }

    public RootViewModel()
        : this(new MainShellViewModel())
    {
    }

    public RootViewModel(MainShellViewModel shell)
    {
        Shell = shell;
        // The backing field is set directly, so no change notification is raised during
        // construction.
        _current = shell;
    }
}
