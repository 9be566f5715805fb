using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Valdazo.Services;

namespace Valdazo.Markup;

/// <summary>
/// <c>{m:Localize Key}</c>: a binding to the key's string that follows language switches.
/// Never touches the service provider, so code may pass null.
/// </summary>
public sealed class LocalizeExtension : MarkupExtension
{
    public LocalizeExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"Text[{Key}]") { Source = LocalizationService.Instance, Mode = BindingMode.OneWay };
}
