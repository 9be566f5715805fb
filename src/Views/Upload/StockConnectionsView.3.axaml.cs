using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Valdazo.Converters;
using Valdazo.Markup;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload;

public partial class StockConnectionsView : UserControl
{
    public StockConnectionsView()
    {
        InitializeComponent();
    }

    private static EditorialSummaryToTextConverter CreateEditorialSummaryConverter()
    {
        return new EditorialSummaryToTextConverter();
    }

    private static IDataTemplate CreateConnectionItemTemplate()
    {
        // Both arguments are ignored, so every item gets a new row, and the row's bindings resolve
        // against the item it is given as data context.
        return new FuncDataTemplate<StockConnectionListItem>((_, _) => BuildConnectionRow());
    }

    private static Control BuildConnectionRow()
    {
        // The star column gives the name and login the spare width so their ellipsis trimming can
        // act, while the status in the Auto column keeps its full text.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Classes.Add("row");
        row.BindClass("copy", new Binding("IsCopy"), null!);

        var details = new StackPanel { Spacing = 1 };
        row.Children.Add(details);

        // LastChildFill is off so the edited tag docks left like the others and does not stretch
        // over the rest of the header.
        var header = new DockPanel { LastChildFill = false };
        details.Children.Add(header);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        DockPanel.SetDock(name, Dock.Left);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("InkBrush"));
        header.Children.Add(name);

        var label = new Border { Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(label, Dock.Left);
        label.Classes.Add("tag");
        label.Classes.Add("accent");
        // The label tag is hidden when Label is null or empty, so no empty accent pill shows.
        label.Bind(Visual.IsVisibleProperty, new Binding("Label") { Converter = StringConverters.IsNotNullOrEmpty });
        var labelText = new TextBlock();
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Child = labelText;
        header.Children.Add(label);

        var edited = new Border { Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(edited, Dock.Left);
        edited.Classes.Add("tag");
        edited.Bind(Visual.IsVisibleProperty, new Binding("IsEdited"));
        var editedText = new TextBlock();
        // ProvideValue gets a null service provider because no XAML parser is running here. The
        // tag text is the same on every row, so it is not bound to the item.
        ApplyValue(editedText, TextBlock.TextProperty, new LocalizeExtension("Stocks_TagEdited").ProvideValue(null!));
        edited.Child = editedText;
        header.Children.Add(edited);

        var login = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        login.Bind(TextBlock.TextProperty, new Binding("Login"));
        login.Bind(TextBlock.FontFamilyProperty, login.GetResourceObservable("JetBrainsMono"));
        login.Bind(TextBlock.ForegroundProperty, login.GetResourceObservable("Ink3Brush"));
        details.Children.Add(login);

        var status = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(status, 1);
        status.Classes.Add("status");
        status.BindClass("connected", StatusEquals("Connected"), null!);
        status.BindClass("login-failed", StatusEquals("LoginFailed"), null!);
        status.BindClass("failed", StatusEquals("Failed"), null!);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        row.Children.Add(status);

        return row;
    }

    /// <summary>
    /// Each call makes a separate binding on Status, so the three status classes switch on their
    /// own. At most one matches at a time, and a value matching none of the three leaves the text
    /// with only the "status" class.
    /// </summary>
    private static Binding StatusEquals(string value)
    {
        return new Binding("Status")
        {
            Converter = ValueEqualsConverter.Instance,
            ConverterParameter = value
        };
    }

    /// <summary>
    /// The localize markup extension may return either a binding or a plain value. A binding has to
    /// be attached with Bind, since passing it to SetValue would store the binding object itself as
    /// the text.
    /// </summary>
    private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static IControlTemplate CreateItemContainerTemplate()
    {
        return new FuncControlTemplate<ContentControl>((_, scope) =>
        {
            var root = new Border { Name = "Root" };
            // "Root" is registered in the name scope so styles and code can find the container's
            // border by that name.
            scope.Register("Root", root);
            root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            root.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var presenter = new ContentPresenter();
            root.Child = presenter;
            presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

            return root;
        });
    }
}
