/*
 * Only loads the history window's markup and adds no behavior in code.
 */
using System.Windows;

namespace Tordedex.Views;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
    }
}
