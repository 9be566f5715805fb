using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Valdazo.Controls;

/// <summary>
/// Attached host for a control's normal and active icon geometries, so a button
/// template can bind one icon for the resting state and another for the active state.
/// </summary>
public abstract class ButtonIcon
{
    /// <summary>
    /// Attached icon geometry shown in the normal state.
    /// </summary>
    public static readonly AttachedProperty<Geometry?> IconProperty =
        AvaloniaProperty.RegisterAttached<Control, Geometry?>(
            "Icon", typeof(ButtonIcon), defaultValue: null, inherits: false);

    /// <summary>
    /// Static Get and Set pair lets XAML set ButtonIcon.Icon on any Control.
    /// </summary>
    public static Geometry? GetIcon(Control control)
        => control.GetValue(IconProperty);

    /// <summary>
    /// Setting null leaves the control with no normal icon, the registered default.
    /// </summary>
    public static void SetIcon(Control control, Geometry? value)
        => control.SetValue(IconProperty, value);

    /// <summary>
    /// Attached icon geometry shown in the active state.
    /// </summary>
    public static readonly AttachedProperty<Geometry?> ActiveIconProperty =
        AvaloniaProperty.RegisterAttached<Control, Geometry?>(
            "ActiveIcon", typeof(ButtonIcon), defaultValue: null, inherits: false);

    /// <summary>
    /// Read separately from Icon; the active state does not fall back to Icon when this is null.
    /// </summary>
    public static Geometry? GetActiveIcon(Control control)
        => control.GetValue(ActiveIconProperty);

    /// <summary>
    /// Registered without inheritance, so the value applies only to the control it is set on, not
    /// its children.
    /// </summary>
    public static void SetActiveIcon(Control control, Geometry? value)
        => control.SetValue(ActiveIconProperty, value);
}
