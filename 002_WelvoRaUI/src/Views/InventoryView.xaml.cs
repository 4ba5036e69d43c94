using System.Windows.Controls;

namespace WelvoRa.UI.Views;

// Code-behind for the Inventory view. Pure UI host.
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        // Nothing beyond loading the XAML.
        InitializeComponent();
    }
}
