using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Linq;

namespace Valdazo.Behaviors;

/// <summary>
/// Input-field guards for a <see cref="TextBox"/>.
/// </summary>
public static class InputRestrictions
{
    // Keeps the TextBox restricted to digits by intercepting typed characters
    // before they reach the control; deleting and backspacing are untouched.
    public static readonly AttachedProperty<bool> DigitsOnlyProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "DigitsOnly", typeof(InputRestrictions));

    public static bool GetDigitsOnly(TextBox element) =>
        element.GetValue(DigitsOnlyProperty);

    public static void SetDigitsOnly(TextBox element, bool value) =>
        element.SetValue(DigitsOnlyProperty, value);

    /// <summary>
    /// Runs once before first use, so the change handler is attached exactly once for every
    /// TextBox.
    /// </summary>
    static InputRestrictions()
    {
        DigitsOnlyProperty.Changed.AddClassHandler<TextBox>((box, e) =>
        {
            if (e.NewValue is true)
            {
                // Tunnel routing reaches this handler before the TextBox's own text handling, so
                // marking the event handled stops the character from being inserted.
                box.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
            }
            else
            {
                // Setting the property back to false detaches the filter, so the box accepts any
                // text again.
                box.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
            }
        });
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Only vet NEW text (typing / IME commit). Backspace and Delete don’t raise
        // TextInput — they’re KeyDown, which the box handles normally — so
        // removing characters is always allowed. Empty text also passes through.
        if (!string.IsNullOrEmpty(e.Text))
        {
            // char.IsDigit accepts any Unicode decimal digit, not only 0 to 9, and a pasted or
            // committed string is rejected whole if any character fails.
            if (!e.Text.All(char.IsDigit)) e.Handled = true;
        }
    }
}
