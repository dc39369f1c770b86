/*
 * Keeps the onboarding window's skip button in step with the view model by polling CanSkipCurrent
 * every half second. The polling stops when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tordedex.ViewModels;

namespace Tordedex.Views;

public partial class OnboardingWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _skipTimer;

    public OnboardingWindow()
    {
        InitializeComponent();
        _skipTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _skipTimer.Tick += (_, _) => UpdateSkipButton();
        _skipTimer.Start();
    }

    private void UpdateSkipButton()
    {
        if (DataContext is OnboardingViewModel vm)
        {
            // The button is looked up by name on every tick. A missing SkipButton, or a
            // DataContext that is not an OnboardingViewModel, leaves the button unchanged.
            var skipButton = FindName("SkipButton") as Button;
            if (skipButton != null)
            {
                skipButton.IsEnabled = vm.CanSkipCurrent();
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _skipTimer.Stop();
        base.OnClosed(e);
    }
}
