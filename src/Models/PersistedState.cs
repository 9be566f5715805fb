namespace Valdazo.Models;

/// <summary>Window and layout state kept between sessions.</summary>
public record PersistedState
{
    public PersistedWindow? Window { get; set; }
    public PersistedLayout? Layout { get; set; }
}
