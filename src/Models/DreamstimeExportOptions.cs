/*
 * Mutable record of export flags and an optional price; flags default to false and the price to
 * null.
 */
namespace Valdazo.Models;

public record DreamstimeExportOptions
{
    public bool Free { get; set; }
    public bool WebEl { get; set; }
    public bool PrintEl { get; set; }
    public bool SrEl { get; set; }
    public int? SrPrice { get; set; }
}
