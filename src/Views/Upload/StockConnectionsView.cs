namespace Valdazo.Views.Upload
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Presenters;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using System;
    
    
    public partial class StockConnectionsView : UserControl
    {
        private class RootBuilder
        {
            /// <summary>
            /// TemplateBindings resolve against the templated parent, so this tree only picks up
            /// its colours, frame, corners, padding and content when applied as a
            /// TemplatedControl's template.
            /// </summary>
            public static object BuildContent(System.IServiceProvider _)
            {
                Border rootInstance = new Border();
                rootInstance.Name = "Root";
                AvaloniaObjectExtensions.Bind(rootInstance, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                AvaloniaObjectExtensions.Bind(rootInstance, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                AvaloniaObjectExtensions.Bind(rootInstance, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                AvaloniaObjectExtensions.Bind(rootInstance, Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                // Padding sits inside the border, so it insets the presenter, not the frame.
                AvaloniaObjectExtensions.Bind(rootInstance, Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                ContentPresenter contentPresenter = new ContentPresenter();
                rootInstance.Child = contentPresenter;
                // Template priority outranks style setters, but a local value on the presenter
                // still replaces this centring.
                contentPresenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                contentPresenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                return rootInstance;
            }
        }
    }
}
