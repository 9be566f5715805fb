using Avalonia.Controls;

namespace Valdazo.Views;

public partial class PixtaMatchView : UserControl
{
}
