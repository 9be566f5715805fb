using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Valdazo.Markup;

namespace Valdazo.Views.Upload;

public partial class UploadsView : UserControl
{
    private class UploadsViewMarkup
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 10, 0, 0)
            };
            BindResource(border, Border.BackgroundProperty, "SideBrush");
            BindResource(border, Border.BorderBrushProperty, "LineBrush");
            BindResource(border, Border.CornerRadiusProperty, "RadiusSm");

            // The star column takes the remaining width, so the message wraps while the buttons
            // keep their natural width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12
            };
            border.Child = grid;

            var textPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 0);
            grid.Children.Add(textPanel);

            var messageText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            messageText.Bind(TextBlock.TextProperty, new Binding("RelinkMessage"));
            BindResource(messageText, TextBlock.ForegroundProperty, "Ink2Brush");
            textPanel.Children.Add(messageText);

            var errorText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            errorText.Bind(TextBlock.TextProperty, new Binding("RelinkError"));
            BindResource(errorText, TextBlock.ForegroundProperty, "DangerBrush");
            // The error line is hidden when RelinkError is null or empty, so no blank line takes
            // space under the message.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("RelinkError")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            textPanel.Children.Add(errorText);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(buttonPanel, 1);
            grid.Children.Add(buttonPanel);

            // RelinkMismatch picks which buttons show. Without a mismatch only this one appears.
            // With a mismatch, the next two appear instead, and both the first and third run
            // ChooseRelinkFolderCommand. Cancel has no visibility path, so it is always shown.
            buttonPanel.Children.Add(CreateButton(serviceProvider, "Uploads_ChooseFolder",
                "!RelinkMismatch", "ChooseRelinkFolderCommand", "primary", "sm"));
            buttonPanel.Children.Add(CreateButton(serviceProvider, "Uploads_RelinkAnyway",
                "RelinkMismatch", "RelinkAnywayCommand", "primary", "sm"));
            buttonPanel.Children.Add(CreateButton(serviceProvider, "Uploads_ChooseAnotherFolder",
                "RelinkMismatch", "ChooseRelinkFolderCommand", "sm"));
            buttonPanel.Children.Add(CreateButton(serviceProvider, "Common_Cancel",
                null, "CancelRelinkCommand", "ghost", "sm"));

            return border;
        }

        private static Button CreateButton(IServiceProvider serviceProvider, string contentKey,
            string? visibilityPath, string commandName, params string[] classes)
        {
            var button = new Button();
            BindResource(button, StyledElement.ThemeProperty, "Btn");
            foreach (var className in classes)
            {
                button.Classes.Add(className);
            }

            SetMarkupValue(button, ContentControl.ContentProperty,
                new LocalizeExtension(contentKey).ProvideValue(serviceProvider));

            if (visibilityPath != null)
            {
                button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            }

            // The button's own DataContext is the current item, so the command is read from the
            // DataContext of the nearest UserControl ancestor, which is the screen's view model.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty binding passes the button's DataContext, which is the current item, as the
            // command argument.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // The observable tracks the resource lookup, so the value follows later changes to the
            // resource.
            target.Bind(property, target.GetResourceObservable(key));
        }

        private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // The localized content may come back as a binding rather than a plain value, and a
            // binding has to be attached with Bind.
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
