using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
using Valdazo.Converters;
using Valdazo.Markup;
using Valdazo.ViewModels.Upload;
using XamlBindingIn = global::Avalonia.Data.BindingBase; namespace Valdazo.Views.Upload
{
    public partial class UploadsView : UserControl
    {
        private Control BuildFolderRow(IServiceProvider services)
        {
            var row = new Border();
            row.Classes.Add("folder-row");

            var layout = new StackPanel();
            row.Child = layout;

            var header = new Grid { ColumnSpacing = 16 };
            layout.Children.Add(header);
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // A fixed 300 pixel column keeps the target badges aligned from row to row, whatever
            // the length of the folder name.
            header.ColumnDefinitions.Add(new ColumnDefinition(300, GridUnitType.Pixel));
            // The actions column shares its width with every other row through the
            // "AttentionActions" group, so button stacks line up across rows. This only takes
            // effect when an ancestor sets Grid.IsSharedSizeScope. MinWidth 150 keeps the column
            // from collapsing when a row shows few buttons.
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
                MinWidth = 150,
                SharedSizeGroup = "AttentionActions"
            });

            // Folder name and status
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(info, 0);
            header.Children.Add(info);

            var name = new TextBlock();
            name.Classes.Add("folder-name");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(ToolTip.TipProperty, new Binding("FullPath"));
            info.Children.Add(name);

            var meta = new TextBlock();
            meta.Classes.Add("folder-meta");
            // Severity is compared against "Warn" and "Danger", so at most one of these two
            // classes applies. Any other value leaves the plain meta style in place.
            meta.BindClass("warn", new Binding("Severity")
            {
                Converter = ValueEqualsConverter.Instance,
                ConverterParameter = "Warn"
            }, null);
            meta.BindClass("danger", new Binding("Severity")
            {
                Converter = ValueEqualsConverter.Instance,
                ConverterParameter = "Danger"
            }, null);
            meta.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // Status text can be cut off in the narrow star column, so the tooltip repeats it in
            // full.
            meta.Bind(ToolTip.TipProperty, new Binding("StatusText"));
            info.Children.Add(meta);

            // Upload targets
            var targets = new ItemsControl { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(targets, 1);
            targets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Targets"));
            // Each items control gets its own panel instance from the template, so a panel is
            // never shared between rows.
            targets.ItemsPanel = new FuncTemplate<Panel?>(() => BuildTargetBarPanel(services));
            targets.ItemTemplate = new FuncDataTemplate<TargetBarItem>((_, _) => BuildTargetBarItem(services));
            header.Children.Add(targets);

            // Actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 2);
            header.Children.Add(actions);

            var primary = CreateActionButton("sm");
            primary.Bind(ContentControl.ContentProperty, new Binding("PrimaryActionLabel"));
            // Visibility depends on whether an action exists at all, while enablement is bound
            // separately. This lets a known action stay visible but greyed out when it cannot run
            // yet.
            primary.Bind(Visual.IsVisibleProperty, new Binding("PrimaryAction") { Converter = ObjectConverters.IsNotNull });
            primary.Bind(InputElement.IsEnabledProperty, new Binding("CanRunPrimaryAction"));
            primary.Bind(Button.CommandProperty, ViewModelBinding("RunPrimaryActionCommand"));
            // An empty binding passes the row's own item as the parameter, so the shared command
            // knows which folder was clicked. The same applies to the other action buttons.
            primary.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(primary);

            var secondary = CreateActionButton("sm");
            secondary.Bind(ContentControl.ContentProperty, new Binding("SecondaryActionLabel"));
            secondary.Bind(Visual.IsVisibleProperty, new Binding("HasSecondaryAction"));
            secondary.Bind(Button.CommandProperty, ViewModelBinding("RunSecondaryActionCommand"));
            secondary.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(secondary);

            var dismiss = CreateActionButton("ghost", "sm");
            SetDynamic(dismiss, ContentControl.ContentProperty, new LocalizeExtension("Uploads_Dismiss").ProvideValue(services));
            SetDynamic(dismiss, ToolTip.TipProperty, new LocalizeExtension("Uploads_DismissTooltip").ProvideValue(services));
            dismiss.Bind(Visual.IsVisibleProperty, new Binding("CanDismiss"));
            dismiss.Bind(Button.CommandProperty, ViewModelBinding("DismissCommand"));
            dismiss.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(dismiss);

            var open = CreateActionButton("primary", "sm");
            SetDynamic(open, ContentControl.ContentProperty, new LocalizeExtension("Uploads_Open").ProvideValue(services));
            open.Bind(Button.CommandProperty, ViewModelBinding("OpenFolderCommand"));
            open.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(open);

            // Relocation strip
            var relocate = new ContentControl();
            relocate.Bind(ContentControl.ContentProperty, new Binding());
            // If the "RelocateStrip" resource cannot be found, the template is null and the strip
            // shows the item with the default presentation instead.
            relocate.ContentTemplate = this.FindResource("RelocateStrip") as IDataTemplate;
            relocate.Bind(Visual.IsVisibleProperty, new Binding("IsRelocating"));
            layout.Children.Add(relocate);

            return row;
        }

        private Button CreateActionButton(params string[] classes)
        {
            var button = new Button { Theme = this.FindResource("Btn") as ControlTheme };
            foreach (var cls in classes)
                button.Classes.Add(cls);
            return button;
        }

        /// <summary>
        /// Commands live on the view's own view model, not on the row item, so the binding climbs
        /// to the nearest UserControl ancestor and reads its DataContext. If a row is ever hosted
        /// inside another UserControl, this finds that one instead.
        /// </summary>
        private static Binding ViewModelBinding(string path) => new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        /// <summary>
        /// A localized value may arrive either as a binding, which keeps the text in step with the
        /// current language, or as a plain value. Binding covers the first case and SetValue the
        /// second, so both shapes work here.
        /// </summary>
        private static void SetDynamic(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
