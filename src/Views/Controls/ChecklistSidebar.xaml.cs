/*
 * Renders the onboarding steps as a checklist driven by the Statuses dictionary, which maps each
 * step to its status. Replacing the dictionary, or any property change it raises, rebuilds the
 * rows in the view model's fixed step order. A step missing from the dictionary shows as pending.
 * Each row exposes one bool per status so the markup can choose which marker to show.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tordedex.ViewModels;

namespace Tordedex.Views.Controls;

/// <summary>
/// 5-step vertical checklist sidebar binding status dictionary.
/// </summary>
public partial class ChecklistSidebar : UserControl
{
    public static readonly DependencyProperty StatusesProperty =
        DependencyProperty.Register(
            nameof(Statuses),
            typeof(ObservableDictionary<OnboardingStep, StepStatus>),
            typeof(ChecklistSidebar),
            new PropertyMetadata(null, OnStatusesChanged));

    public ObservableDictionary<OnboardingStep, StepStatus>? Statuses
    {
        get => (ObservableDictionary<OnboardingStep, StepStatus>?)GetValue(StatusesProperty);
        set => SetValue(StatusesProperty, value);
    }

    public IEnumerable<RowView> StepRows
    {
        get
        {
            if (Statuses == null) return Enumerable.Empty<RowView>();
            // Rows follow OnboardingViewModel.Steps rather than the dictionary's order, so extra
            // keys in the dictionary add no rows.
            return OnboardingViewModel.Steps.Select(s =>
                new RowView(s, Statuses.TryGetValue(s, out var st) ? st : StepStatus.Pending, TitleFor(s)));
        }
    }

    public record RowView(OnboardingStep Step, StepStatus Status, string Title)
    {
        public bool ShowPending => Status == StepStatus.Pending;
        public bool ShowCurrent => Status == StepStatus.Current;
        public bool ShowCompleted => Status == StepStatus.Completed;
        public bool ShowSkipped => Status == StepStatus.Skipped;
    }

    /// <summary>
    /// An unlisted step falls back to its enum member name.
    /// </summary>
    static string TitleFor(OnboardingStep s) => s switch
    {
        OnboardingStep.Welcome => "Welcome",
        OnboardingStep.Microphone => "Microphone",
        OnboardingStep.Shortcut => "Shortcut",
        OnboardingStep.HoldToTalk => "Hold to Talk",
        OnboardingStep.Test => "Try It",
        _ => s.ToString()
    };

    public ChecklistSidebar()
    {
        InitializeComponent();
    }

    private static void OnStatusesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sidebar = (ChecklistSidebar)d;

        // Moving the handler from the old dictionary to the new one stops a replaced dictionary
        // from still refreshing this sidebar.
        if (e.OldValue is INotifyPropertyChanged oldNotify)
        {
            oldNotify.PropertyChanged -= sidebar.OnStatusesItemChanged;
        }
        if (e.NewValue is INotifyPropertyChanged newNotify)
        {
            newNotify.PropertyChanged += sidebar.OnStatusesItemChanged;
        }

        sidebar.RefreshRows();
    }

    private void OnStatusesItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshRows();
    }

    private void RefreshRows()
    {
        // Resetting to null before reassigning makes the list rebuild from a fresh enumeration of
        // StepRows, which reads the current statuses.
        RowsItemsControl.ItemsSource = null;
        RowsItemsControl.ItemsSource = StepRows;
    }

}
