using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Valdazo.Markup;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload;

public partial class UploadsView : UserControl
{
    private partial class UploadsViewMarkup
    {
        /// <summary>
        /// Builds one folder row: name and meta, archive chips, the open button
        /// and the relocate strip below.
        /// </summary>
        public static object BuildFolderRow(IServiceProvider serviceProvider)
        {
            // The name column takes the remaining width, the chips get a fixed 440, and the open
            // button gets 70.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,440,70"),
                ColumnSpacing = 16,
            };

            // ----- Column 0: Name + meta -----
            var nameText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Name" },
                [!ToolTip.TipProperty] = new Avalonia.Data.Binding { Path = "Name" }
            };
            nameText.Classes.Add("folder-name");

            var metaText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Meta" }
            };
            metaText.Classes.Add("folder-meta");

            var nameStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    nameText,
                    metaText
                }
            };
            Grid.SetColumn(nameStack, 0);
            grid.Children.Add(nameStack);

            // ----- Column 1: Archive chips -----
            var archivesControl = new ItemsControl
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding { Path = "Archives" },
                ItemsPanel = new FuncTemplate<Panel?>(BuildItemsPanel),
                ItemTemplate = new FuncDataTemplate<ArchiveChipItem>((_, _) => BuildArchiveChip())
            };

            Grid.SetColumn(archivesControl, 1);
            grid.Children.Add(archivesControl);

            // ----- Column 2: Open button -----
            var openButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The theme is applied only when the "Btn" resource resolves to a ControlTheme.
            // Otherwise the button keeps its default theme.
            if (new StaticResourceExtension("Btn").ProvideValue(serviceProvider) is ControlTheme buttonTheme)
                openButton.Theme = buttonTheme;
            openButton.Classes.Add("sm");

            // The localize extension may return a binding, which keeps the text in step with
            // language changes, or a plain value. Both cases are handled.
            var openText = new LocalizeExtension("Uploads_Open").ProvideValue(serviceProvider);
            if (openText is IBinding openTextBinding)
                openButton.Bind(ContentControl.ContentProperty, openTextBinding);
            else
                openButton.Content = openText;

            // The row's DataContext is the folder item, so the command is looked up on the nearest
            // UserControl's DataContext instead. An empty binding passes the folder item itself as
            // the parameter.
            openButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                },
                Path = "DataContext.OpenFolderCommand"
            });
            openButton.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding());

            Grid.SetColumn(openButton, 2);
            grid.Children.Add(openButton);

            // The content is bound to the folder item itself, so the RelocateStrip template
            // receives the folder. The strip is shown only while IsExpandedFromVM is true.
            var expander = new ContentControl
            {
                [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(),
                [!IsVisibleProperty] = new Avalonia.Data.Binding { Path = "IsExpandedFromVM" }
            };
            // The template is set only when "RelocateStrip" resolves to an IDataTemplate.
            if (new StaticResourceExtension("RelocateStrip").ProvideValue(serviceProvider) is IDataTemplate relocateTemplate)
                expander.ContentTemplate = relocateTemplate;

            var row = new Border
            {
                Child = new StackPanel
                {
                    Children =
                    {
                        grid,
                        expander
                    }
                }
            };
            row.Classes.Add("folder-row");
            return row;
        }

        /// <summary>
        /// A horizontal WrapPanel moves chips onto further lines when they exceed the 440-wide
        /// column.
        /// </summary>
        public static Panel BuildItemsPanel()
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static Control BuildArchiveChip()
        {
            var chip = new Border
            {
                [!ToolTip.TipProperty] = new Avalonia.Data.Binding { Path = "MessageId" },
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Name" }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "SizeText" },
                            Opacity = 0.75
                        }
                    }
                }
            };
            chip.Classes.Add("chip");
            // The path "!IsCompact" negates the value, so the "part" class is applied only when
            // IsCompact is false.
            chip.BindClass("part", new Avalonia.Data.Binding { Path = "!IsCompact" }, null);
            return chip;
        }
    }
}
