using System;
using System.Windows;
using System.Windows.Controls;
using Tordedex.ViewModels;

namespace Tordedex.Views;

public partial class TrayPopoverWindow : Window
{
    /// <summary>
    /// Set once closing starts so Deactivated, which fires during close, does not call Close again.
    /// </summary>
    private bool _closing;

    public TrayPopoverWindow()
    {
        InitializeComponent();

        // Track closing state to prevent Deactivated from firing during close
        Closing += (_, _) => _closing = true;
    }

    /// <summary>
    /// Losing focus, such as a click outside, dismisses the popover.
    /// </summary>
    private void OnDeactivated(object sender, EventArgs e)
    {
        // Don't close if we're already in the process of closing
        if (_closing) return;

        // Close popover when it loses focus (clicking outside)
        Close();
    }

    /// <summary>
    /// Footer buttons close the popover after their own action.
    /// </summary>
    private void OnFooterClick(object sender, RoutedEventArgs e)
    {
        // Don't close if we're already in the process of closing
        if (_closing) return;

        // Close popover when any footer button is clicked
        Close();
    }
}
