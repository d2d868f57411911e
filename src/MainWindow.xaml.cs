/*
 * Drives the validate, fix and export workflow. A validation run through TordeVikValidator stores
 * its report in _currentReport, and the display, the export and both fix paths all read that
 * report. A bulk fix re-validates afterwards, and a single-issue fix re-validates only when
 * something was applied; the window is then redrawn from the new report. Each handler that sets
 * the Fix button enables it only when the current report has at least one auto-fixable issue.
 * Picking a connection replaces the validator and fixer with new instances, so later runs use that
 * database.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TordeVik.DatabaseValidator.Models;
using TordeVik.DatabaseValidator.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TordeVik.DatabaseValidator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Not readonly because ConnectionSelector_SelectionChanged swaps in new instances.
    /// </summary>
    private TordeVikValidator _validator;
    private DatabaseFixer _fixer;
    private readonly ILogger<MainWindow> _logger;
    /// <summary>
    /// Null until the first validation finishes; export and the bulk fix return early while it is
    /// null.
    /// </summary>
    private ValidationReport? _currentReport;

    public MainWindow()
    {
        InitializeComponent();

        // If resolving fails, even through a null ServiceProvider, the window stays open with
        // Validate disabled. _logger then stays null, and the handlers log through _logger?. so a
        // null logger does not throw.
        try
        {
            _validator = App.ServiceProvider!.GetRequiredService<TordeVikValidator>();
            _fixer = App.ServiceProvider!.GetRequiredService<DatabaseFixer>();
            _logger = App.ServiceProvider!.GetRequiredService<ILogger<MainWindow>>();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to initialize validator: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusText.Text = "❌ Initialization failed";
            ValidateButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// async void, so the whole body sits in try/catch; an exception escaping an async void handler
    /// would not be caught here.
    /// </summary>
    private async void ValidateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disable buttons & show progress
            ValidateButton.IsEnabled = false;
            // All three buttons are disabled while validation runs, so no second run or fix can
            // start against a half-built report.
            ExportButton.IsEnabled = false;
            FixButton.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;
            ProgressBar.Value = 0;
            StatusText.Text = "Validating database...";

            // Clear previous results
            ResultsItems.Items.Clear();
            // ResultsItems is cleared just above because DisplayResults only appends items.
            NoIssuesText.Visibility = Visibility.Collapsed;

            // Create progress reporter
            var progress = new Progress<ValidationProgress>(p =>
            {
                // The Progress was created on the UI thread, so this callback already runs there,
                // and Dispatcher.Invoke executes the block directly.
                Dispatcher.Invoke(() =>
                {
                    StatusText.Text = p.StatusMessage;

                    // A zero TotalItems falls to the indeterminate branch. For example,
                    // ItemsProcessed 3 and TotalItems 12 set the bar to p.Percentage and the text
                    // to "<CurrentOperation>: 3/12".
                    if (!p.IsIndeterminate && p.TotalItems > 0)
                    {
                        ProgressBar.IsIndeterminate = false;
                        ProgressBar.Value = p.Percentage;
                        ProgressText.Text = $"{p.CurrentOperation}: {p.ItemsProcessed}/{p.TotalItems}";
                    }
                    else
                    {
                        ProgressBar.IsIndeterminate = true;
                        ProgressText.Text = p.StatusMessage;
                    }
                });
            });

            // Run validation
            _currentReport = await _validator.ValidateTordeVikAsync(progress);

            // Update UI on UI thread
            Dispatcher.Invoke(() =>
            {
                // The await resumes on the UI thread, so this block runs directly as well.
                DisplayResults(_currentReport);

                ProgressPanel.Visibility = Visibility.Collapsed;
                // F1 gives one decimal, so a duration of 2.34 seconds shows as "2.3s".
                StatusText.Text = $"✅ Validation complete in {_currentReport.ValidationDuration.TotalSeconds:F1}s";

                // Enable export & fix buttons
                ExportButton.IsEnabled = true;
                // A report whose issues all need manual work leaves Fix disabled, even though
                // Export is enabled.
                FixButton.IsEnabled = _currentReport.HasIssues &&
                    _currentReport.Issues.Any(i => i.IsAutoFixable);
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Validation failed");

            MessageBox.Show(
                $"Validation failed: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusText.Text = "❌ Validation failed";
            ProgressPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Runs on success and on failure; after a failure, Export and Fix stay disabled until
            // a validation succeeds.
            ValidateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the list and the summary counters from a report. It does not clear ResultsItems
    /// itself, so callers clear it first.
    /// </summary>
    private void DisplayResults(ValidationReport report)
    {
        // Show/hide no issues message
        if (!report.HasIssues)
        {
            NoIssuesText.Visibility = Visibility.Visible;
            ResultsItems.Visibility = Visibility.Collapsed;
        }
        else
        {
            NoIssuesText.Visibility = Visibility.Collapsed;
            ResultsItems.Visibility = Visibility.Visible;

            // Sort issues by severity and display
            var sortedIssues = report.Issues
                .OrderBy(i => i.Severity)
                .ToList();

            // OrderBy is stable, so issues of equal severity keep their order from the report.
            foreach (var issue in sortedIssues)
            {
                ResultsItems.Items.Add(issue);
            }
        }

        // Update summary
        TotalIssuesText.Text = report.TotalIssues.ToString();
        CriticalIssuesText.Text = report.CriticalIssues.ToString();
        HighIssuesText.Text = report.HighIssues.ToString();
        // Medium and low issues share one counter; 2 medium and 3 low show as 5.
        LowIssuesText.Text = (report.MediumIssues + report.LowIssues).ToString();

        // Update health status
        if (report.IsHealthy)
        {
            HealthStatusText.Text = "✅ Healthy";
            HealthStatusText.Foreground = Brushes.Green;
        }
        else
        {
            HealthStatusText.Text = "⚠️ Issues Found";
            HealthStatusText.Foreground = Brushes.Orange;
        }
    }

    private async void FixButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs with no confirmation when there is no report or it holds no issues.
        if (_currentReport == null || !_currentReport.HasIssues)
            return;

        var result = MessageBox.Show(
            "This will attempt to auto-fix issues.\n\n" +
            "⚠️ WARNING: This will modify your database schema.\n" +
            "Make sure you have a backup before proceeding.\n\n" +
            "Continue?",
            "Confirm Auto-Fix",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // Both buttons are disabled so validation and fixing cannot overlap on the same
            // database.
            FixButton.IsEnabled = false;
            ValidateButton.IsEnabled = false;
            StatusText.Text = "Applying fixes...";

            // Show progress
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;
            ProgressText.Text = "Starting auto-fix...";

            // Progress reporter
            var progress = new Progress<ValidationProgress>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    StatusText.Text = p.StatusMessage;
                    if (!p.IsIndeterminate && p.TotalItems > 0)
                    {
                        ProgressBar.IsIndeterminate = false;
                        ProgressBar.Value = p.Percentage;
                        ProgressText.Text = $"{p.CurrentOperation}: {p.ItemsProcessed}/{p.TotalItems}";
                    }
                });
            });

            // Apply fixes with progress reporting
            var fixedCount = await _fixer.FixIssuesAsync(_currentReport, progress);

            // Re-validate
            StatusText.Text = "Re-validating after fixes...";
            // This run gets no progress reporter, so the bar keeps its last fix state while
            // StatusText shows the re-validation.
            _currentReport = await _validator.ValidateTordeVikAsync();

            // Update UI
            Dispatcher.Invoke(() =>
            {
                // Cleared first because DisplayResults appends to the list.
                ResultsItems.Items.Clear();
                DisplayResults(_currentReport);

                // The count is whatever FixIssuesAsync returned; the re-validated list shows what
                // actually remains.
                MessageBox.Show(
                    $"Successfully fixed {fixedCount} issues.\n\n" +
                    "Please review the validation results to verify all issues are resolved.",
                    "Fix Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                StatusText.Text = $"✅ Fixed {fixedCount} issues - Re-validation complete";
                ProgressPanel.Visibility = Visibility.Collapsed;

                FixButton.IsEnabled = _currentReport.HasIssues &&
                    _currentReport.Issues.Any(i => i.IsAutoFixable);
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Fix failed");

            MessageBox.Show(
                $"Fix failed: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusText.Text = "❌ Fix failed";
            ProgressPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            ValidateButton.IsEnabled = true;
            // If the fix or the re-validation throws, this recomputes from the report held before
            // the attempt.
            FixButton.IsEnabled = _currentReport?.HasIssues == true &&
                _currentReport.Issues.Any(i => i.IsAutoFixable);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReport == null)
            return;

        // The timestamp runs to the second, so exports in different seconds get distinct default
        // names.
        var saveDialog = new SaveFileDialog
        {
            Filter = "Markdown Files (*.md)|*.md|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
            DefaultExt = ".md",
            FileName = $"DatabaseValidation_{DateTime.Now:yyyyMMdd_HHmmss}"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                // FilterIndex is 1-based: index 1 writes Markdown, while both JSON (2) and All
                // Files (3) write JSON, so "report.txt" saved under All Files holds JSON.
                string content = saveDialog.FilterIndex == 1
                    ? _currentReport.ToMarkdown()
                    : _currentReport.ToJson();

                // WriteAllText replaces any existing file at that path.
                File.WriteAllText(saveDialog.FileName, content);

                MessageBox.Show(
                    $"Report exported to: {saveDialog.FileName}",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Export failed: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private async void FixIssue_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button must carry its issue in Tag; any other sender or Tag does nothing.
        if (sender is not Button button || button.Tag is not ValidationIssue issue)
            return;

        if (!issue.IsAutoFixable)
            return;

        var result = MessageBox.Show(
            $"Fix issue: {issue.Description}\n\n" +
            $"Script: {issue.FixScript}\n\n" +
            "Continue?",
            "Fix Individual Issue",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            button.IsEnabled = false;
            button.Content = "⏳";

            // The single issue is wrapped in a new report through the Issues collection
            // initializer, and no progress reporter is passed.
            var fixedCount = await _fixer.FixIssuesAsync(new ValidationReport { Issues = { issue } });

            // A count of zero means nothing was applied, so the current report and the list are
            // left unchanged.
            if (fixedCount > 0)
            {
                // Re-validate after the fix
                _currentReport = await _validator.ValidateTordeVikAsync();

                // Refresh display
                Dispatcher.Invoke(() =>
                {
                    ResultsItems.Items.Clear();
                    DisplayResults(_currentReport);
                    StatusText.Text = "✅ Issue fixed - Re-validated";

                    // Update fix button state
                    FixButton.IsEnabled = _currentReport.HasIssues &&
                        _currentReport.Issues.Any(i => i.IsAutoFixable);
                });
            }
            else
            {
                // Nothing was applied, so the error is shown and the issue can be tried again.
                MessageBox.Show(
                    "The fix was not applied.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Restored so the same issue can be tried again; on success the button is replaced
                // when the list is rebuilt.
                button.IsEnabled = true;
                button.Content = "Fix";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to fix issue: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            button.IsEnabled = true;
            button.Content = "Fix";
        }
    }

    /// <summary>
    /// The validator and the fixer are built again on the chosen connection string.
    /// </summary>
    private void ConnectionSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag holds the connection-string name. An empty name, or a name with no string
        // in the configuration, leaves the current services in place.
        if (ConnectionSelector.SelectedItem is ComboBoxItem item)
        {
            var connectionName = item.Tag?.ToString();
            if (!string.IsNullOrEmpty(connectionName))
            {
                // Check if connection string exists
                var connectionString = App.Configuration?.GetConnectionString(connectionName);
                if (!string.IsNullOrEmpty(connectionString))
                {
                    // These instances are not registered in the container, which still hands out
                    // the DefaultConnection singletons. _currentReport is kept, so it describes
                    // the previous connection until the next validation.
                    _validator = new TordeVikValidator(connectionString,
                        App.ServiceProvider!.GetRequiredService<ILogger<TordeVikValidator>>());
                    _fixer = new DatabaseFixer(connectionString,
                        App.ServiceProvider!.GetRequiredService<ILogger<DatabaseFixer>>());
                    StatusText.Text = $"Using {item.Content} connection";
                }
            }
        }
    }
}
