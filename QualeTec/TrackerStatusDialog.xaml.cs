/*
 * Fills the window once, in the constructor, with the tracker's last saved status and its saved
 * usage history. Each part first checks that its data exists and shows a message if not. It then
 * loads the data and, on any exception, shows the exception's message instead. The history is
 * flattened into one row per day and feature, plus one row per gap.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Pribedex.License.Data;
using Pribedex.License.Data.UsageTracker;

namespace QualeTec
{
    /// <summary>
    /// Shows what the usage tracker last saw (lmutil's output, its error and the seats in use) and
    /// the usage history it keeps: each day's peak per feature and the periods without data.
    /// </summary>
    public partial class TrackerStatusDialog : Window
    {
        public TrackerStatusDialog()
        {
            InitializeComponent();
            // Each method catches its own exceptions, so a failed status read still lets the
            // history load.
            ShowLastStatus();
            ShowHistory();
        }

        /// <summary>
        /// A missing status file is checked first: SyncedFile retries a failed read for ten
        /// seconds.
        /// </summary>
        private void ShowLastStatus()
        {
            if (!File.Exists(CommonPaths.PathToTrackedFeatures))
            {
                statusTime.Text = "The usage tracker has saved no status yet.";
                return;
            }

            try
            {
                var status = SyncedFile.LoadTrackerStatus();
                statusTime.Text = $"Last run: {status.Time}";
                // Output and Usage may be null; the null-conditional reads leave the text blank
                // and the list empty instead of throwing.
                statusError.Text = status.Output?.Error;
                statusOutput.Text = status.Output?.Stdout;
                currentUsage.ItemsSource = status.Usage?.Features;
            }
            catch (Exception ex)
            {
                statusError.Text = $"Unable to read the tracker status: {ex.Message}";
            }
        }

        private void ShowHistory()
        {
            if (!SyncedFile.UsageOverTimeExists())
            {
                historyMessage.Text = "The usage tracker has saved no usage history yet.";
                return;
            }

            try
            {
                var usage = SyncedFile.LoadUsageOverTime();
                // Left empty when no valid sample was recorded.
                historyMessage.Text = usage.last.HasValue ? $"Last valid sample: {usage.last.Value}" : string.Empty;
                // Days are sorted by key ascending. Each feature of a day becomes a row, with the
                // user names from all its spans listed once each: spans with users A, B and B, C
                // give "A, B, C".
                history.ItemsSource = usage.features
                    .OrderBy(day => day.Key)
                    .SelectMany(day => day.Value.Features.Select(feature => new
                    {
                        Day = day.Key,
                        feature.Name,
                        feature.MaxNumberOfUsers,
                        Users = string.Join(", ", feature.Spans.SelectMany(span => span.Users).Select(user => user.Name).Distinct())
                    }))
                    .ToList();
                // Each gap's error messages are joined with "; " into a single cell.
                missing.ItemsSource = usage.Missing
                    .Select(gap => new { gap.Start, gap.End, Errors = string.Join("; ", gap.Errors.Select(error => error.Message)) })
                    .ToList();
            }
            catch (Exception ex)
            {
                historyMessage.Text = $"Unable to read the usage history: {ex.Message}";
            }
        }
    }
}
