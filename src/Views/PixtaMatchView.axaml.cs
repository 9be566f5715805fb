#pragma warning disable CA1416
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Valdazo.Markup;
using Valdazo.ViewModels;

namespace Valdazo.Views;

public partial class PixtaMatchView : UserControl
{
    public PixtaMatchView()
    {
        InitializeComponent();
        // Each ambiguity is drawn by the code-built card below; the cards' builders read no service.
        AmbiguityList.ItemTemplate = new FuncDataTemplate<PixtaAmbiguityViewModel>(
            (_, _) => (Control)AmbiguityCardBuilder.Build(null!));
    }

    /// <summary>
    /// async void is required by the Click event signature; a cancelled picker loads nothing.
    /// </summary>
    private async void OnOpenCsvClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider ||
            DataContext is not PixtaMatchViewModel vm)
        {
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await vm.LoadAsync(path);
        }
    }

    private class AmbiguityCardBuilder
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(Colors.White),
                Padding = new Thickness(14.0, 12.0, 14.0, 4.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            };
            // The corner radius comes from the RadiusMd resource as an observable, so it follows
            // theme changes after the card is created.
            card.Bind(Border.CornerRadiusProperty, card.GetResourceObservable("RadiusMd"));

            var content = new StackPanel { Spacing = 10.0 };
            card.Child = content;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(12.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                }
            };
            content.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 12.0,
                Foreground = new ImmutableSolidColorBrush(4279111442u),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("FileName"));
            title.Bind(TextBlock.FontFamilyProperty, title.GetResourceObservable("JetBrainsMono"));
            header.Children.Add(title);

            var todoBadge = new Border();
            Grid.SetColumn(todoBadge, 2);
            todoBadge.Classes.Add("badge");
            todoBadge.Classes.Add("badge-todo");
            // Exactly one badge shows at a time: this one binds to the negation of the same
            // property the done badge uses, so both share grid column 2 without overlapping.
            todoBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsResolved"));
            header.Children.Add(todoBadge);

            var todoText = new TextBlock
            {
                FontSize = 11.0,
                Foreground = new ImmutableSolidColorBrush(4287258402u)
            };
            SetLocalizedText(todoText, "PixtaMatch_ResolveChooseOne", serviceProvider);
            todoBadge.Child = todoText;

            var doneBadge = new Border();
            Grid.SetColumn(doneBadge, 2);
            doneBadge.Classes.Add("badge");
            doneBadge.Classes.Add("badge-done");
            doneBadge.Bind(Visual.IsVisibleProperty, new Binding("IsResolved"));
            header.Children.Add(doneBadge);

            var doneContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5.0
            };
            doneBadge.Child = doneContent;

            var doneIcon = new PathIcon { VerticalAlignment = VerticalAlignment.Center };
            doneIcon.Bind(PathIcon.DataProperty, doneIcon.GetResourceObservable("IconSuccess"));
            doneIcon.Classes.Add("sm");
            doneIcon.Bind(TemplatedControl.ForegroundProperty, doneIcon.GetResourceObservable("AccentInkBrush"));
            doneContent.Children.Add(doneIcon);

            var doneText = new TextBlock
            {
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            SetLocalizedText(doneText, "PixtaMatch_ResolveResolved", serviceProvider);
            doneText.Bind(TextBlock.ForegroundProperty, doneText.GetResourceObservable("AccentInkBrush"));
            doneContent.Children.Add(doneText);

            var candidates = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<PixtaCandidateViewModel>(
                    (_, _) => (Control)CandidateOptionBuilder.Build(serviceProvider))
            };
            candidates.Bind(ItemsControl.ItemsSourceProperty, new Binding("Candidates"));
            content.Children.Add(candidates);

            return card;
        }

        private static void SetLocalizedText(TextBlock target, string key, IServiceProvider serviceProvider)
        {
            // The markup extension may return a live binding that follows language changes, or a
            // plain value; only the binding form updates after the card is built.
            var value = new LocalizeExtension(key).ProvideValue(serviceProvider);
            if (value is IBinding binding)
                target.Bind(TextBlock.TextProperty, binding);
            else
                target.Text = value?.ToString();
        }
    }

    // Modèle d'une option de filtre : radio groupé + code, titre et description
    private class CandidateOptionBuilder
    {
        /// <summary>
        /// Bindings resolve by name against the radio's inherited data context, so renaming
        /// GroupName, IsChosen, SourcePath, Title or KeywordsPreview on the candidate model breaks them
        /// silently.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var radio = new RadioButton
            {
                Classes = { "option" },
            };
            // Options sharing a GroupName uncheck each other when one is picked.
            radio.Bind(RadioButton.GroupNameProperty, new Binding("GroupName"));
            // TwoWay writes the user's pick back to IsChosen.
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChosen") { Mode = BindingMode.TwoWay });
            radio.Margin = new Thickness(0, 0, 0, 8);

            var panel = new StackPanel { Spacing = 3 };
            radio.Content = panel;

            var sourcePath = new TextBlock();
            panel.Children.Add(sourcePath);
            sourcePath.Bind(TextBlock.TextProperty, new Binding("SourcePath"));
            // Without a current application or a FontFamily resource under that key, the default
            // font stays.
            if (Application.Current?.TryFindResource("JetBrainsMono", out var font) == true && font is FontFamily mono)
                sourcePath.FontFamily = mono;
            sourcePath.FontSize     = 11;
            sourcePath.Foreground   = new ImmutableSolidColorBrush(0xFF6B6F7A);
            sourcePath.TextTrimming = TextTrimming.CharacterEllipsis;

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize     = 13;
            title.Foreground   = new ImmutableSolidColorBrush(0xFF0E0F12);
            title.TextWrapping = TextWrapping.Wrap;

            var keywordsPreview = new TextBlock();
            panel.Children.Add(keywordsPreview);
            keywordsPreview.Bind(TextBlock.TextProperty, new Binding("KeywordsPreview"));
            keywordsPreview.FontSize     = 11;
            keywordsPreview.Foreground   = new ImmutableSolidColorBrush(0xFF9BA0AF);
            keywordsPreview.TextTrimming = TextTrimming.CharacterEllipsis;

            return radio;
        }
    }
}
