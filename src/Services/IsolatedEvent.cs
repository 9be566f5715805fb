/*
 * Invokes each subscriber of an event one at a time, so a handler that throws is logged and
 * skipped while the rest still run. One overload serves EventHandler<TArgs> events and the other
 * PropertyChanged. Both give RaiseEach a delegate that casts and calls each handler.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public static class IsolatedEvent
{
    public static void Raise<TArgs>(
        EventHandler<TArgs>? handlers,
        object? sender,
        TArgs args,
        ILogger logger,
        string eventName)
    {
        RaiseEach(
            handlers,
            handler => ((EventHandler<TArgs>)handler)(sender, args),
            logger,
            eventName,
            propertyName: null);
    }

    public static void Raise(
        PropertyChangedEventHandler? handlers,
        object? sender,
        PropertyChangedEventArgs args,
        ILogger logger)
    {
        RaiseEach(
            handlers,
            handler => ((PropertyChangedEventHandler)handler)(sender, args),
            logger,
            "PropertyChanged",
            args.PropertyName);
    }

    private static void RaiseEach(
        Delegate? handlers,
        Action<Delegate> invoke,
        ILogger logger,
        string eventName,
        string? propertyName)
    {
        if (handlers is null) return;

        // Walking the invocation list, rather than calling the multicast delegate, is what lets
        // later handlers run after an earlier one throws.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                invoke(handler);
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message; PropertyChanged
                // entries read, for example, PropertyChanged(Title).
                logger.LogWarning(
                    "A {Event} handler failed ({ExceptionType}).",
                    propertyName is { } p ? $"{eventName}({p})" : eventName,
                    ex.GetType().Name);
            }
        }
    }
}
