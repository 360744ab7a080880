/*
 * Shows a dialog that turns a set of dates into one inclusive date range, picked by year, month,
 * week or day. Every choice the user can make comes from those dates. The constructor reduces the
 * input to distinct, sorted days and builds the Monday-based weeks once. Each scope button or
 * combo change then runs SetScope or RefreshChildCombo, which refills the year list and the combo
 * for the current scope, keeping the old selection when it is still listed. UpdatePreview then
 * calls TryResolveRange to show the range. Apply resolves the range again, stores it in
 * SelectedStartDate and SelectedEndDate, and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TradeMetricsApp;

public partial class QuickDateFilterWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Distinct calendar days with the time of day removed, in ascending order; every year, month
    /// and day list is built from this.
    /// </summary>
    private readonly List<DateTime> _dates;
    /// <summary>
    /// One entry per distinct Monday-start week that contains a data date; RefreshChildCombo
    /// filters these by ReferenceYear.
    /// </summary>
    private readonly List<WeekChoice> _allWeeks;
    private string _previewText = string.Empty;
    /// <summary>
    /// Holds one of the literal strings "Year", "Month", "Week" or "Day"; TryResolveRange treats
    /// any value other than the first three as Day.
    /// </summary>
    private string _selectedScope = "Year";

    public QuickDateFilterWindow(IReadOnlyCollection<DateTime> dates)
    {
        InitializeComponent();
        // Makes the window itself the binding source for its content, so PropertyChanged raised
        // for PreviewText reaches bound elements.
        DataContext = this;

        // For example, 2024-03-05 08:00 and 2024-03-05 17:30 both become the single day
        // 2024-03-05.
        _dates = dates
            .Select(d => d.Date)
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        _allWeeks = BuildWeeks(_dates);

        Loaded += OnLoaded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigned only by Apply_Click, so both stay null when the dialog is cancelled.
    /// </summary>
    public DateTime? SelectedStartDate { get; private set; }
    public DateTime? SelectedEndDate { get; private set; }

    public string PreviewText
    {
        get => _previewText;
        private set
        {
            // Skips the change notification when the text has not changed.
            if (_previewText == value)
            {
                return;
            }

            _previewText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewText)));
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PopulateYears();
        SetScope("Year");
    }

    private void ScopeYearButton_Click(object sender, RoutedEventArgs e) => SetScope("Year");
    private void ScopeMonthButton_Click(object sender, RoutedEventArgs e) => SetScope("Month");
    private void ScopeWeekButton_Click(object sender, RoutedEventArgs e) => SetScope("Week");
    private void ScopeDayButton_Click(object sender, RoutedEventArgs e) => SetScope("Day");

    private void SetScope(string scope)
    {
        _selectedScope = scope;
        UpdateScopeButtons();
        UpdateScopeVisibility();
        RefreshChildCombo();
    }

    private void UpdateScopeButtons()
    {
        SetScopeButtonStyle(ScopeYearButton, _selectedScope == "Year");
        SetScopeButtonStyle(ScopeMonthButton, _selectedScope == "Month");
        SetScopeButtonStyle(ScopeWeekButton, _selectedScope == "Week");
        SetScopeButtonStyle(ScopeDayButton, _selectedScope == "Day");
    }

    private static void SetScopeButtonStyle(Button button, bool selected)
    {
        // The active scope button gets the highlight colours and the other three get the neutral
        // ones; the foreground is the same for all.
        var background = selected ? "#0EA5E9" : "#1F2937";
        var border = selected ? "#38BDF8" : "#334155";
        var foreground = "#E5E7EB";

        button.Background = ParseBrush(background);
        button.BorderBrush = ParseBrush(border);
        button.Foreground = ParseBrush(foreground);
    }

    private void UpdateScopeVisibility()
    {
        var selectingMonth = _selectedScope == "Month";
        var selectingWeek = _selectedScope == "Week";
        var selectingDay = _selectedScope == "Day";

        // The year selector stays visible in every scope because every child list is filtered by
        // the chosen year.
        YearLabel.Visibility = Visibility.Visible;
        YearCombo.Visibility = Visibility.Visible;

        // Day scope is a two-step pick: first a month in DayMonthCombo, then a day of that month
        // in DayCombo.
        DayMonthLabel.Visibility = selectingDay ? Visibility.Visible : Visibility.Collapsed;
        DayMonthCombo.Visibility = selectingDay ? Visibility.Visible : Visibility.Collapsed;

        PickLabel.Visibility = _selectedScope == "Year" ? Visibility.Collapsed : Visibility.Visible;
        // In Year scope this sets the text to "Day", but the label is collapsed at that point, so
        // the text is not seen.
        PickLabel.Text = selectingMonth ? "Month" : selectingWeek ? "Week" : "Day";

        MonthCombo.Visibility = selectingMonth ? Visibility.Visible : Visibility.Collapsed;
        WeekCombo.Visibility = selectingWeek ? Visibility.Visible : Visibility.Collapsed;
        DayCombo.Visibility = selectingDay ? Visibility.Visible : Visibility.Collapsed;
    }

    private void YearCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshChildCombo();
    }

    private void DayMonthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshDaysForSelectedMonth();
    }

    private void MonthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void WeekCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void DayCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void PopulateYears()
    {
        var years = _dates
            .Select(d => d.Year)
            .Distinct()
            .OrderByDescending(x => x)
            .ToList();

        // Read before ItemsSource is replaced, so a year chosen earlier can be restored.
        var previous = YearCombo.SelectedItem as int?;
        YearCombo.ItemsSource = years;

        if (years.Count == 0)
        {
            YearCombo.SelectedIndex = -1;
            return;
        }

        // Keeps the earlier year if it still exists; otherwise index 0 selects the newest year,
        // because the list is sorted in descending order.
        if (previous.HasValue && years.Contains(previous.Value))
        {
            YearCombo.SelectedItem = previous.Value;
            return;
        }

        YearCombo.SelectedIndex = 0;
    }

    private void RefreshChildCombo()
    {
        PopulateYears();

        if (_dates.Count == 0)
        {
            MonthCombo.ItemsSource = null;
            WeekCombo.ItemsSource = null;
            DayMonthCombo.ItemsSource = null;
            DayCombo.ItemsSource = null;
            UpdatePreview();
            return;
        }

        // Falls back to the latest year in the data when no year is selected.
        var selectedYear = YearCombo.SelectedItem as int? ?? _dates.Max(d => d.Year);

        if (_selectedScope == "Month")
        {
            var previousMonth = MonthCombo.SelectedItem as MonthChoice;
            var months = _dates
                .Where(d => d.Year == selectedYear)
                .Select(d => d.Month)
                .Distinct()
                .OrderByDescending(m => m)
                .Select(m => new MonthChoice(selectedYear, m))
                .ToList();

            MonthCombo.ItemsSource = months;
            MonthCombo.DisplayMemberPath = nameof(MonthChoice.Label);
            // MonthChoice is a record, so Contains compares Year and Month by value; a previous
            // (2024, 3) matches the newly built (2024, 3) and stays selected.
            MonthCombo.SelectedItem = previousMonth != null && months.Contains(previousMonth)
                ? previousMonth
                : months.FirstOrDefault();
        }
        else if (_selectedScope == "Week")
        {
            var previousWeek = WeekCombo.SelectedItem as WeekChoice;
            // ReferenceYear is the calendar year of the Monday. The week starting Monday
            // 2024-12-30 is ISO week 1 and is labelled W01, but it is listed under 2024, so it
            // does not appear when 2025 is selected.
            var weeks = _allWeeks
                .Where(w => w.ReferenceYear == selectedYear)
                .OrderByDescending(w => w.WeekStart)
                .ToList();

            WeekCombo.ItemsSource = weeks;
            WeekCombo.DisplayMemberPath = nameof(WeekChoice.Label);
            WeekCombo.SelectedItem = previousWeek != null && weeks.Contains(previousWeek)
                ? previousWeek
                : weeks.FirstOrDefault();
        }
        else if (_selectedScope == "Day")
        {
            var previousMonth = DayMonthCombo.SelectedItem as MonthChoice;
            var months = _dates
                .Where(d => d.Year == selectedYear)
                .Select(d => d.Month)
                .Distinct()
                .OrderByDescending(m => m)
                .Select(m => new MonthChoice(selectedYear, m))
                .ToList();

            DayMonthCombo.ItemsSource = months;
            DayMonthCombo.DisplayMemberPath = nameof(MonthChoice.Label);
            DayMonthCombo.SelectedItem = previousMonth != null && months.Contains(previousMonth)
                ? previousMonth
                : months.FirstOrDefault();
            // RefreshDaysForSelectedMonth already updates the preview, so the early return avoids
            // running UpdatePreview a second time.
            RefreshDaysForSelectedMonth();
            return;
        }

        UpdatePreview();
    }

    private void RefreshDaysForSelectedMonth()
    {
        var month = DayMonthCombo.SelectedItem as MonthChoice;
        if (month is null)
        {
            DayCombo.ItemsSource = null;
            UpdatePreview();
            return;
        }

        var previousDay = DayCombo.SelectedItem as DayChoice;
        // Only days that occur in the data are listed, newest first; DayChoice equality on Date
        // lets the previous day stay selected.
        var days = _dates
            .Where(d => d.Year == month.Year && d.Month == month.Month)
            .OrderByDescending(d => d)
            .Select(d => new DayChoice(d))
            .ToList();

        DayCombo.ItemsSource = days;
        DayCombo.DisplayMemberPath = nameof(DayChoice.Label);
        DayCombo.SelectedItem = previousDay != null && days.Contains(previousDay)
            ? previousDay
            : days.FirstOrDefault();

        UpdatePreview();
    }

    private void UpdatePreview()
    {
        if (TryResolveRange(out var start, out var end))
        {
            PreviewText = $"{start:yyyy-MM-dd} -> {end:yyyy-MM-dd}";
            return;
        }

        PreviewText = "Select a valid range.";
    }

    private bool TryResolveRange(out DateTime start, out DateTime end)
    {
        start = default;
        end = default;

        if (_selectedScope == "Year")
        {
            if (YearCombo.SelectedItem is not int year)
            {
                return false;
            }

            // Covers the whole calendar year, whether or not the data has dates at its ends.
            start = new DateTime(year, 1, 1);
            end = new DateTime(year, 12, 31);
            return true;
        }

        if (_selectedScope == "Month")
        {
            if (MonthCombo.SelectedItem is not MonthChoice month)
            {
                return false;
            }

            start = new DateTime(month.Year, month.Month, 1);
            // Gives the last day of the month. For example, February 2024 starts at 2024-02-01;
            // adding a month gives 2024-03-01, and subtracting one day gives 2024-02-29.
            end = start.AddMonths(1).AddDays(-1);
            return true;
        }

        if (_selectedScope == "Week")
        {
            if (WeekCombo.SelectedItem is not WeekChoice week)
            {
                return false;
            }

            start = week.WeekStart;
            end = week.WeekEnd;
            return true;
        }

        // Reached for the Day scope, or for any scope string not matched above.
        if (DayCombo.SelectedItem is not DayChoice day)
        {
            return false;
        }

        start = day.Date;
        end = day.Date;
        return true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // With no valid range, Apply does nothing and the dialog stays open.
        if (!TryResolveRange(out var start, out var end))
        {
            return;
        }

        // Only dates are stored, so the caller receives inclusive whole days at midnight.
        SelectedStartDate = start.Date;
        SelectedEndDate = end.Date;
        // Setting DialogResult closes the window when it was opened with ShowDialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static List<WeekChoice> BuildWeeks(IReadOnlyCollection<DateTime> dates)
    {
        var weeks = dates
            .Select(date =>
            {
                var start = StartOfWeek(date);
                // The ISO week number is taken from the Monday, so all seven days of a week get
                // the same label number.
                var weekNumber = ISOWeek.GetWeekOfYear(start);
                return new WeekChoice(start.Year, weekNumber, start);
            })
            .DistinctBy(x => x.WeekStart)
            .ToList();

        return weeks;
    }

    private static DateTime StartOfWeek(DateTime date)
    {
        // Counts days back to Monday, since DayOfWeek numbers Sunday as 0: Sunday gives (0+6)%7 =
        // 6, Monday gives 0, and Wednesday gives 2.
        var dayOffset = ((int)date.DayOfWeek + 6) % 7;
        return date.Date.AddDays(-dayOffset);
    }

    private static SolidColorBrush ParseBrush(string hex)
    {
        var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush unmodifiable; a new brush is created on every call.
        brush.Freeze();
        return brush;
    }

    private sealed record MonthChoice(int Year, int Month)
    {
        /// <summary>
        /// The month name comes from the current culture's formatting.
        /// </summary>
        public string Label => new DateTime(Year, Month, 1).ToString("MMMM yyyy");
    }

    private sealed record DayChoice(DateTime Date)
    {
        public string Label => Date.ToString("ddd, yyyy-MM-dd");
    }

    private sealed record WeekChoice(int ReferenceYear, int WeekNumber, DateTime WeekStart)
    {
        /// <summary>
        /// The Sunday six days after WeekStart, which is the inclusive end of the week range.
        /// </summary>
        public DateTime WeekEnd => WeekStart.AddDays(6);
        /// <summary>
        /// For example, the week starting 2024-02-26 displays as "W09 (Feb 26 - Mar 03)".
        /// </summary>
        public string Label => $"W{WeekNumber:00} ({WeekStart:MMM dd} - {WeekEnd:MMM dd})";
    }
}
