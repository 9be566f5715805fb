using System;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Valdazo.Data;

// Stored as string but parsed tolerantly: a value this build doesn't know
// falls back to `fallback` instead of throwing inside EF's materializer.
public static class TolerantEnumConverter
{
    /// <summary>
    /// Writes use ToString, so renaming an enum member breaks existing rows: they will read back as
    /// the fallback.
    /// </summary>
    public static ValueConverter<TEnum, string> Create<TEnum>(TEnum fallback) where TEnum : struct, Enum =>
        new(
            v => v.ToString(),
            v => Parse(v, fallback));

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so "7" parses even if no member has value 7. A
    /// null value yields the fallback.
    /// </summary>
    public static TEnum Parse<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum =>
        Enum.TryParse(value, out TEnum parsed) ? parsed : fallback;
}
