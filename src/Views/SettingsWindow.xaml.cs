/*
 * Save runs the view model's save command only when it can execute and then closes the window;
 * Cancel closes without saving.
 */
using System.Windows;
using Tordedex.ViewModels;

namespace Tordedex.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && vm.SaveCommand.CanExecute(null))
        {
            vm.SaveCommand.Execute(null);
        }
        // The window closes even when the save command was not allowed to run.
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
