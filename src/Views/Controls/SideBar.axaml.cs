/*
 * Builds the sidebar's navigation entries in code rather than markup. The template creates one
 * themed button per item, binding its tooltip and command parameter to the item's Path. The
 * command comes from an ancestor UserControl's DataContext. Inside the button, a grid shows the
 * display path beside a status text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Valdazo.Controls;

namespace Valdazo.Views.Controls
{
    public partial class SideBar : UserControl
    {
        private IDataTemplate navItemTemplate;

        public SideBar() { AvaloniaXamlLoader.Load(this); }

        /// <summary>
        /// The template is created on first access and reused; its factory ignores its arguments,
        /// so every item gets a fresh control whose bindings resolve against that item's
        /// DataContext.
        /// </summary>
        public IDataTemplate NavItemTemplate =>
            navItemTemplate ??= new FuncDataTemplate<object>((_, _) => BuildNavItem());

        private Control BuildNavItem()
        {
            var button = new Button
            {
                Theme = this.FindResource("NavItem") as ControlTheme,
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("compact");
            button.Bind(ToolTip.TipProperty, new Binding("Path"));
            // Searches upward for the nearest UserControl ancestor, since the item's own
            // DataContext holds only the item and not the command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.Queue.RecentFolders.OpenCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Path"));

            // With "*,Auto", the status column takes only its needed width and the label absorbs
            // the rest, trimming from the left.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            button.Content = grid;

            var label = new LeadingEllipsisTextBlock();
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("DisplayPath"));
            // The as cast leaves null if the resource is missing or of another type.
            label.FontFamily = this.FindResource("JetBrainsMono") as FontFamily;
            label.FontSize = 11;
            label.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(label);

            var detail = new TextBlock();
            Grid.SetColumn(detail, 1);
            detail.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            detail.Margin = new Thickness(6, 0, 0, 0);
            detail.FontFamily = this.FindResource("JetBrainsMono") as FontFamily;
            detail.FontSize = 11;
            detail.Foreground = this.FindResource("Ink3Brush") as IBrush;
            detail.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(detail);

            return button;
        }
    }
}
