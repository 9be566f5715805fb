using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload;

public partial class UploadsView : UserControl
{
    private partial class UploadsViewMarkup
    {
        public static object BuildColumnGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Template priority sits below a local value, so a column count set directly on the
            // grid overrides this six.
            grid.SetValue(UniformGrid.ColumnsProperty, 6, BindingPriority.Template);
            return grid;
        }

        public static object BuildProgressRowsPanel(IServiceProvider serviceProvider)
        {
            // A transparent brush, unlike no background, makes gaps between children hit-testable,
            // so the tooltip shows anywhere over the row.
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 2, 6, 2),
                Background = new ImmutableSolidColorBrush(Colors.Transparent)
            };
            panel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Classes.Add("bar-label");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var bar = new ProgressBar();
            panel.Children.Add(bar);
            // Fraction is read as 0 to 1, so 0.25 shows a quarter-filled bar.
            bar.Minimum = 0;
            bar.Maximum = 1;
            // RangeBase.Value binds two-way by default, so OneWay stops the bar writing values
            // back into Fraction.
            bar.Bind(RangeBase.ValueProperty, new Binding("Fraction") { Mode = BindingMode.OneWay });
            bar.Height = 4;
            bar.BindClass("error", new Binding("HasError"), null);

            return panel;
        }

        public static object BuildHorizontalStackPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildSegmentButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("seg");
            button.BindClass("seg-active", new Binding("IsActive"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // The item's DataContext is the segment, so the command is looked up on the nearest
            // enclosing UserControl's DataContext, which is the screen view model.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSegmentCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // The command receives the label text itself, so each segment's label must identify
            // it.
            button.Bind(Button.CommandParameterProperty, new Binding("Label"));
            return button;
        }

        public static object BuildSpacedStackPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        }

        public static object BuildFolderListPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Spacing = 10 };

            var header = new TextBlock();
            panel.Children.Add(header);
            header.Margin = new Thickness(2, 0, 2, 0);

            var title = new Run();
            title.Bind(Run.TextProperty, new Binding("Title"));
            title.FontSize = 13;
            title.FontWeight = FontWeight.SemiBold;
            // A resource observable keeps the brush following changes to InkBrush, such as a theme
            // switch.
            title.Bind(TextElement.ForegroundProperty, title.GetResourceObservable("InkBrush"));
            header.Inlines.Add(title);
            // One space, a two-space run and one space give a four-space gap between title and
            // summary.
            header.Inlines.Add(" ");
            header.Inlines.Add(new Run { Text = "  " });
            header.Inlines.Add(" ");

            var summary = new Run();
            summary.Bind(Run.TextProperty, new Binding("Summary"));
            summary.Bind(TextElement.FontFamilyProperty, summary.GetResourceObservable("JetBrainsMono"));
            summary.FontSize = 11;
            summary.Bind(TextElement.ForegroundProperty, summary.GetResourceObservable("Ink3Brush"));
            header.Inlines.Add(summary);

            var card = new Border();
            panel.Children.Add(card);
            card.Classes.Add("card");

            var rows = new ItemsControl();
            card.Child = rows;
            rows.Classes.Add("folder-rows");
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // The template only matches UploadFolderRowItem items and ignores the item argument,
            // so rows get their data through DataContext.
            rows.ItemTemplate = new FuncDataTemplate<UploadFolderRowItem>(
                (_, _) => (Control)BuildFolderRow(serviceProvider));

            return panel;
        }
    }
}
