using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Assets.Localization;
using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// The one source of UI strings. Starts in English; SetLanguage swaps <see cref="Text"/> and
/// raises PropertyChanged and TextChanged, so bindings and subscribers follow the switch.
/// </summary>
public sealed class LocalizationService : ObservableObject, IUiTextSource, ILanguageSwitcher
{
    public static LocalizationService Instance { get; } = new();

    private LocalizationService()
    {
        Text = new UiText(new CultureInfo(CurrentLanguage), Resources.ResourceManager);
    }

    public UiText Text { get; private set; }

    public string CurrentLanguage { get; private set; } = "en";

    public event EventHandler<UiTextChange>? TextChanged;

    public void SetLanguage(string code)
    {
        if (code == CurrentLanguage)
        {
            return;
        }

        var before = Text;
        Text = new UiText(new CultureInfo(code), Resources.ResourceManager);
        CurrentLanguage = code;
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(CurrentLanguage));
        TextChanged?.Invoke(this, new UiTextChange(before, Text));
    }
}
