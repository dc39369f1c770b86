/*
 * Shows the running assembly's version in the about window and opens any clicked hyperlink with
 * the system shell, ignoring any failure to launch it.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace Tordedex.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            VersionText.Text = $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch { }
    }
}
