/*
 * Offers a static modal yes/no prompt. Show builds the dialog, fills in its header, message and
 * button labels, and blocks until a button sets DialogResult, then returns that as a bool.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tordedex.Views;

/// <summary>
/// Shared modal confirm prompt with header, message, and Cancel / Confirm buttons.
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    public static bool Show(
        string title,
        string message,
        string confirmLabel = "Confirm",
        string cancelLabel = "Cancel",
        Window? owner = null)
    {
        // When no owner is passed, the first active window of the application becomes the owner;
        // if none is active, the owner stays null.
        var dialog = new ConfirmDialog
        {
            Owner = owner ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };

        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.ConfirmButton.Content = confirmLabel;
        dialog.CancelButton.Content = cancelLabel;
        dialog.Title = title;

        // Closing the window without pressing either button also yields false.
        return dialog.ShowDialog() == true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
