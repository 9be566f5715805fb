/*
 * Resolves a view for any ObservableObject view model by rewriting its type name, and falls back
 * to a text placeholder when no matching type exists.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo;

public class ViewLocator : IDataTemplate
{

    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        // Example: Valdazo.ViewModels.MainWindowViewModel becomes
        // Valdazo.Views.MainWindowViewModel, then Valdazo.Views.MainView, because WindowViewModel
        // is replaced before ViewModel.
        var name = data.GetType().FullName!
            .Replace(".ViewModels.", ".Views.")
            .Replace("WindowViewModel", "View")
            .Replace("ViewModel", "View");
        // A name without an assembly is only looked up in the calling assembly and the core
        // library.
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view type needs a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }
        return new TextBlock { Text = "View not found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ObservableObject;
    }
}
