using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdazo.ViewModels;

namespace Valdazo.Views.Controls
{
    public partial class JobConfigCard : UserControl
    {
        /// <summary>
        /// Kept so that detaching removes the handler from the same scroll viewer it was added to,
        /// even if the tree has changed since.
        /// </summary>
        private ScrollViewer? _ancestorScroll;

        public JobConfigCard()
        {
            InitializeComponent();
        }

        private async void OnExportClick(object? sender, RoutedEventArgs e)
        {
            // Only a QueueViewModel context can be exported; any other context makes the click do
            // nothing.
            if (DataContext is not QueueViewModel queue) return;
            var dialog = new ExportDialog(queue);
            // With a Window as top level the dialog is modal to it; otherwise it opens as a
            // separate, non-modal window.
            if (TopLevel.GetTopLevel(this) is Window owner)
                await dialog.ShowDialog(owner);
            else
                dialog.Show();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _ancestorScroll = this.FindAncestorOfType<ScrollViewer>();
            // Passing true for handledEventsToo means wheel events already handled by inner
            // controls still reach the handler.
            if (_ancestorScroll is not null)
                _ancestorScroll.AddHandler(InputElement.PointerWheelChangedEvent, OnAncestorPointerWheel, RoutingStrategies.Bubble, true);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (_ancestorScroll is not null)
            {
                _ancestorScroll.RemoveHandler(InputElement.PointerWheelChangedEvent, OnAncestorPointerWheel);
                _ancestorScroll = null;
            }
        }

        private void OnAncestorPointerWheel(object? sender, PointerWheelEventArgs e)
        {
            if (!CountryAutoComplete.IsDropDownOpen) return;
            // Wheel events whose source lies inside a PopupRoot are scrolling the dropdown list
            // itself, so it stays open.
            if (e.Source is Visual src && src.FindAncestorOfType<PopupRoot>(true) is not null) return;
            // Posted to the UI thread, so the dropdown closes after the current wheel event has
            // finished routing.
            Dispatcher.UIThread.Post(() => CountryAutoComplete.IsDropDownOpen = false);
        }
    }
}
