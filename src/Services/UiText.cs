using System.Globalization;
using System.Resources;

namespace Valdazo.Services;

/// <summary>
/// The UI strings of one language. Immutable: a language switch makes a new instance.
/// A plural string holds its forms separated by '|', in the order of the language's plural
/// categories: one|other in English and German, one|few|many in Russian, Ukrainian and Polish.
/// </summary>
public sealed class UiText
{
    private readonly ResourceManager _resources;

    public UiText(CultureInfo language, ResourceManager resources)
    {
        Language = language;
        _resources = resources;
    }

    public CultureInfo Language { get; }

    public string LanguageCode => Language.Name;

    /// <summary>
    /// The string for the key; a key with no string comes back as itself.
    /// </summary>
    public string this[string key] => _resources.GetString(key, Language) ?? key;

    /// <summary>
    /// Fills the composite placeholders {0}, {1}, … of the string, formatted for the language.
    /// </summary>
    public string Format(string key, params object?[] args) => string.Format(Language, this[key], args);

    /// <summary>
    /// Picks the plural form for the "count" argument and fills the named placeholders ({count},
    /// {total}, …) of that form.
    /// </summary>
    public string Plural(string key, params (string Name, object Value)[] args)
    {
        var count = Convert.ToInt64(args.First(a => a.Name == "count").Value, Language);
        var forms = this[key].Split('|');
        var text = forms[Math.Min(FormIndex(count), forms.Length - 1)];
        foreach (var (name, value) in args)
        {
            text = text.Replace("{" + name + "}", Convert.ToString(value, Language));
        }
        return text;
    }

    private int FormIndex(long n)
    {
        bool few = n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14;
        return Language.TwoLetterISOLanguageName switch
        {
            "ru" or "uk" => n % 10 == 1 && n % 100 != 11 ? 0 : few ? 1 : 2,
            "pl" => n == 1 ? 0 : few ? 1 : 2,
            _ => n == 1 ? 0 : 1,
        };
    }
}
