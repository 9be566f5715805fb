using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace Valdazo.Controls;

/// <summary>
/// Date picker based on Avalonia's <see cref="CalendarDatePicker"/> that keeps the stock
/// control's styling and does not react to the mouse wheel.
/// </summary>
public class DateField : CalendarDatePicker
{
    // Style lookup uses the stock CalendarDatePicker key so the stock theme applies.
    protected override Type StyleKeyOverride => typeof(CalendarDatePicker);

    // Drop the wheel handler so scrolling over the picker never changes the selected date.
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) { }
}
