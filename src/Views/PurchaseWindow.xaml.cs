/*
 * Only loads the purchase window's markup and adds no behavior in code.
 */
using System.Windows;

namespace Tordedex.Views;

public partial class PurchaseWindow : Window
{
    public PurchaseWindow()
    {
        InitializeComponent();
    }
}
