using Avalonia.Controls;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload;

public partial class StockConnectionsView : UserControl
{
    private StockConnectionsViewModel? _viewModel;
    private bool _onScreen;
    private Window? _window;

    public StockConnectionsView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }

        _onScreen = true;
        _window = TopLevel.GetTopLevel(this) as Window;
        if (_window is not null)
        {
            _window.Closing += OnWindowClosing;
        }
        Connect(DataContext as StockConnectionsViewModel);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }

        _onScreen = false;
        // Unsubscribes from the same window captured on attach, since the top level may no longer
        // be reachable once detached.
        if (_window is not null)
        {
            _window.Closing -= OnWindowClosing;
        }
        _window = null;
        Connect(null);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Before the control is on screen, only attaching to the visual tree may link the view
        // model; this keeps a data context set early from being attached while hidden.
        if (Avalonia.Controls.Design.IsDesignMode || !_onScreen)
        {
            return;
        }

        Connect(DataContext as StockConnectionsViewModel);
    }

    /// <summary>
    /// Pairs Detach on the previous view model with Attach on the new one, so at most one view
    /// model is linked at a time; passing the same instance again is a no-op, so repeated attach or
    /// data-context events never attach twice.
    /// </summary>
    private void Connect(StockConnectionsViewModel? viewModel)
    {
        if (ReferenceEquals(viewModel, _viewModel))
        {
            return;
        }

        _viewModel?.Detach();
        _viewModel = viewModel;
        viewModel?.Attach();
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Saves the open form before the window goes away, because detaching alone does not commit
        // it.
        _viewModel?.CommitForm();
    }

    private void OnListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel is not { } viewModel || sender is not ListBox list)
        {
            return;
        }

        if (list.SelectedItem is StockConnectionListItem choice)
        {
            // Skips rows that are already selected, so setting the selection from the view model
            // does not run the command again.
            if (choice != viewModel.SelectedItem)
            {
                viewModel.SelectRowCommand.Execute(choice);
            }

            return;
        }

        // When a list loses its selection, the connection remembered for that list is put back if
        // it is still one of its rows, so each list keeps showing its own chosen connection.
        var carried = ReferenceEquals(list, PresetList) ? viewModel.SelectedPresetItem : viewModel.SelectedCustomItem;
        var rows = ReferenceEquals(list, PresetList) ? viewModel.PresetItems : viewModel.CustomItems;
        if (carried is not null && rows.Contains(carried))
        {
            list.SelectedItem = carried;
        }
    }
}
