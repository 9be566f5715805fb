using Avalonia.Threading;

namespace Valdazo.Services;

/// <summary>
/// Runs work on the Avalonia UI thread.
/// </summary>
public static class UiThread
{
    public static void Run(Action action)
    {
        // On the UI thread the action runs at once; elsewhere it is posted and runs later.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.UIThread.Post(action);
    }
}
