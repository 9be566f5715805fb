using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload;

// Карточка «Цели загрузки»: список выбранных стоков с чекбоксами, статусами и
// кнопкой настроек. Здесь редактируем уже наполненный список, чтобы было видно,
// куда именно улетит файл, и иметь возможность снять стоки с отметки перед стартом.
public partial class UploadDestinationsCard : Avalonia.Controls.UserControl
{
	public UploadDestinationsCard()
	{
		// Must run before Attach, because DestinationsList exists only after the XAML is loaded.
		InitializeComponent();
		// Выделение строки в списке держим по HighlightedDestination модели.
		Controls.ListSelectionKeeper.Attach(
			DestinationsList,
			() => (DataContext as FolderUploadViewModel)?.HighlightedDestination);
	}

	// Переключает подсветку строки по нажатию левой кнопки. Нажатие помечается
	// обработанным, чтобы ListBox не менял выделение сам.
	private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// Кнопки и чекбокс остаются обычными контролами: их клики не «выбирают»
		// строку – у них свои команды с CommandParameter.
		if (IsInsideControl(e.Source))
			return;

		// Marked handled before the button check, so right and middle presses are also kept from
		// the ListBox and never change selection.
		e.Handled = true;

		if (!e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed)
			return;

		if (sender is not Avalonia.Controls.Control row || row.DataContext is not DestinationRowItem item)
			return;

		if (DataContext is not FolderUploadViewModel vm)
			return;

		// Checking CanExecute first means a disabled command leaves the highlight unchanged
		// instead of throwing.
		if (vm.ToggleHighlightCommand.CanExecute(item))
			vm.ToggleHighlightCommand.Execute(item);
	}

	private static bool IsInsideControl(object? source)
	{
		// Поднимаемся по визуальному дереву до ближайшего ListBoxItem: если по пути
		// встретился чекбокс или кнопка, нажатие пришло во внутренний контрол строки.
		Visual? cur = source as Visual;
		while (cur is not null)
		{
			if (cur is Avalonia.Controls.CheckBox or Avalonia.Controls.Button)
				return true;
			// Stop at the row container, so a button or checkbox further up the tree doesn't turn
			// a plain row click into a control click.
			if (cur is Avalonia.Controls.ListBoxItem)
				return false;
			cur = cur.GetVisualParent();
		}
		// With no row found on the way up, the press counts as a row click.
		return false;
	}
}
