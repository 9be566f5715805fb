using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Valdazo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views.Controls;

public class StatusBar : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Avalonia.Controls.StackPanel ConnectionPanel;

    public StatusBar()
    {
        InitializeComponent(true);

        if (Avalonia.Controls.Design.IsDesignMode)
            return;

        ConnectionPanel.DataContext = App.Services.GetRequiredService<ConnectivityService>();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        // Assign fields.
        ConnectionPanel = this.FindNameScope()?.Find<Avalonia.Controls.StackPanel>("ConnectionPanel"); 
    }
}
