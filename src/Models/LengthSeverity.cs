/*
 * Three grades for a length: ok, warning, or exceeded.
 */
namespace Valdazo.Models;

public enum LengthSeverity { Ok, Warning, Exceeded }
