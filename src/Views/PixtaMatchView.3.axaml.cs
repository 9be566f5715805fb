using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Valdazo.Views;

public partial class PixtaMatchView
{
    // Modèle d'une option de filtre : radio groupé + code, titre et description
    private class ContentBuilder
    {
        /// <summary>
        /// Bindings resolve by name against the radio's inherited data context, so renaming
        /// GroupName, IsSelected, Code, Title or Description on the option model breaks them
        /// silently.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var radio = new RadioButton
            {
                Classes = { "option" },
            };
            // Options sharing a GroupName uncheck each other when one is picked.
            radio.Bind(RadioButton.GroupNameProperty, new Binding("GroupName"));
            // TwoWay writes the user's pick back to IsSelected.
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            radio.Margin = new Thickness(0, 0, 0, 8);

            var panel = new StackPanel { Spacing = 3 };
            radio.Content = panel;

            var code = new TextBlock();
            panel.Children.Add(code);
            code.Bind(TextBlock.TextProperty, new Binding("Code"));
            // Without a current application or a FontFamily resource under that key, the default
            // font stays.
            if (Application.Current?.TryFindResource("JetBrainsMono", out var font) == true && font is FontFamily mono)
                code.FontFamily = mono;
            code.FontSize     = 11;
            code.Foreground   = new ImmutableSolidColorBrush(0xFF6B6F7A);
            code.TextTrimming = TextTrimming.CharacterEllipsis;

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize     = 13;
            title.Foreground   = new ImmutableSolidColorBrush(0xFF0E0F12);
            title.TextWrapping = TextWrapping.Wrap;

            var description = new TextBlock();
            panel.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize     = 11;
            description.Foreground   = new ImmutableSolidColorBrush(0xFF9BA0AF);
            description.TextTrimming = TextTrimming.CharacterEllipsis;

            return radio;
        }
    }
}
