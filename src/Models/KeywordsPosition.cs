/*
 * Three positions, start, middle and end, for keywords.
 */
namespace Valdazo.Models;

public enum KeywordsPosition
{
    Start,
    Middle,
    End,
}
