/*
 * Runs a WPF window that validates a data file and shows the results in a summary grid and a
 * per-rule detail grid. The constructor reads command-line settings and app configuration, wires
 * the Save, Stop and Close commands, and then either validates a file named on the command line
 * and shuts down with an exit code, or reloads the last saved results. An interactive run resets
 * the controls, builds a ValidationEngine that writes into SummaryIssueCollection on a background
 * task, and then updates the phase text, header counts and a colour animation on the UI thread.
 * Double-click or Enter swaps to the detail grid, whose rows load in the background from
 * detailedResults.xml. Both observable collections share one static lock so background tasks can
 * update bound grids.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommandLine;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;
using Lorvivo.Validation.Common.Reports;
using SummaryResult = Lorvivo.Validation.Common.SummaryResult;

namespace Lorvivo.Validation.Kit
{
    public partial class MainWindow : IDisposable
    {
        /// <summary>
        /// Passed to every engine; holds the stopwatch, phase text and IsRunning flag, and is reset
        /// when a run ends.
        /// </summary>
        private readonly ProgressListener _progressListener;
        /// <summary>
        /// Replaced by each ValidateFile call; only the latest run's engine is kept.
        /// </summary>
        private ValidationEngine _validationEngine;
        /// <summary>
        /// Created for each run and set back to null once an interactive run is marked complete, so
        /// Stop after that does nothing.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// One lock is registered for both the summary and the detail collections, so WPF reads
        /// each bound collection under the same lock that background tasks are given.
        /// </summary>
        private static readonly object Lock = new object();
        private readonly Settings _settings;
        private readonly string _helpUri;
        /// <summary>
        /// Comma-separated key field names, set by the engine through SetKeyFields or read from the
        /// last saved result, and split only when saving.
        /// </summary>
        private string _keyFields;
        /// <summary>
        /// Most recent background load of detail rows; ToggleResultGrids waits for it before
        /// clearing DetailedIssues again.
        /// </summary>
        private Task _detailLoadTask;

        /// <summary>
        /// Backs ApplicationTitle so the XAML can bind to it; it stays null until the constructor
        /// sets the versioned title.
        /// </summary>
        private static readonly DependencyProperty ApplicationTitleProperty =
            DependencyProperty.Register("ApplicationTitle", typeof(string), typeof(MainWindow), new UIPropertyMetadata(null));

        public string ApplicationTitle
        {
            get { return (string)GetValue(ApplicationTitleProperty); }
            set { SetValue(ApplicationTitleProperty, value); }
        }
    
        /// <summary>
        /// The engine writes its summary rows into SummaryIssues, and the filter handlers change
        /// this same object, so the grid, the header counts and the save all see the filtered
        /// state.
        /// </summary>
        public SummaryCollection SummaryIssueCollection = new SummaryCollection();
        /// <summary>
        /// Emptied and refilled from file each time a summary row is opened in the detail grid.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ValidationIssueDto> DetailedIssues = new System.Collections.ObjectModel.ObservableCollection<ValidationIssueDto>();
    
        /// <summary>
        /// Order matters: the settings and config values are read first, InitializeComponent must
        /// run before any named control is touched, and the run or reload starts only after the
        /// commands and collection locks are in place.
        /// </summary>
        public MainWindow()
        {
            _settings = new Settings();

            // Command-line values come first; the configuration lookups below fill only what is
            // still blank.
            Parser.Default.ParseArgumentsStrict(Environment.GetCommandLineArgs(), _settings);

            // if no remote repo uri from args, use configuration setting
            if (string.IsNullOrWhiteSpace(_settings.RemoteRepoUri))
            {
                // AppSettings returns null for a missing key, so RemoteRepoUri can remain null
                // here.
                _settings.RemoteRepoUri = ConfigurationManager.AppSettings["RemoteRepoUri"];
            }

            //Get help uri, default to lorvivo help page if not found
            _helpUri = ConfigurationManager.AppSettings["HelpUri"];

            if (string.IsNullOrWhiteSpace(_helpUri))
            {
                _helpUri = "https://validationkit.example/help";
            }

            InitializeComponent();
            
            // set the version number in the application title bar
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            ApplicationTitle = $@"LORVIVO Validation Kit (Version {version})";

            // handle the save
            var saveCommandBinding = new CommandBinding(
                ApplicationCommands.Save);
            // The binding must be in CommandBindings for the Save command routed from the UI to
            // reach SaveResult.
            CommandBindings.Add(saveCommandBinding);
            saveCommandBinding.Executed += SaveResult;

            // cancel validation
            var cancelCommandBinding = new CommandBinding(
                ApplicationCommands.Stop);
            CommandBindings.Add(cancelCommandBinding);
            cancelCommandBinding.Executed += CancelValidation;

            // handle the close detail
            var closeCommandBinding = new CommandBinding(
                ApplicationCommands.Close);
            CommandBindings.Add(closeCommandBinding);
            closeCommandBinding.Executed += CloseDetailCommandOnExecuted;

            // The listener updates these two elements while a run is in progress.
            _progressListener = new ProgressListener(new List<FrameworkElement> { StatusBar, UserControls });

            // Without this, engine writes from the background task to a bound collection would
            // throw.
            BindingOperations.EnableCollectionSynchronization(SummaryIssueCollection.SummaryIssues, Lock);
            // The detail grid is bound once here; the summary grid's ItemsSource is set later,
            // after reload or run setup.
            DetailResultGrid.ItemsSource = DetailedIssues;
            BindingOperations.EnableCollectionSynchronization(DetailedIssues, Lock);

            // PreviewMouseWheel tunnels, so the window sees Ctrl+wheel before any child control
            // does.
            PreviewMouseWheel += Zoom_MouseWheel;

            // option to validate the file supplied on the command line then exit
            if (!string.IsNullOrWhiteSpace(_settings.DataFile))
            {
                // The non-interactive path skips SetupControlsForRun, so the stopwatch is started
                // here.
                Datafile.Text = _settings.DataFile;
                _progressListener.StartStopwatch();
                ValidateFile(_settings.DataFile, false);

                // The exit code stays 0 unless the time limit is passed.
                var exitCode = 0;

                // The constructor thread keeps polling until the run stops; the continuation in
                // ValidateFile resets the listener when the task ends.
                while (_progressListener.IsRunning)
                {
                    // A TimeLimit of zero or less means no limit, so the loop waits for the run to
                    // finish.
                    if (_settings.TimeLimit <= 0) continue;
                    // TimeLimit is in seconds: with a limit of 60, an elapsed time of 61.2 seconds
                    // falls through to exit code 1.
                    if (_progressListener.Timer.Elapsed.TotalSeconds <= _settings.TimeLimit) continue;
                    exitCode = 1;
                    break;
                }

                // Exits with 0 when the run finished, or 1 when the time limit stopped the wait.
                Application.Current.Shutdown(exitCode);
            }
            else
            {
                // otherwise reload the last result if it exists
                ReloadLastResult(_progressListener);
            }
        }

        /// <summary>
        /// Ctrl+wheel changes the zoom by one SmallChange per event; wheel input without Ctrl
        /// passes on untouched.
        /// </summary>
        private void Zoom_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Checks only that the Control bit is set, so Ctrl+Shift+wheel also zooms.
            if ((Keyboard.Modifiers & ModifierKeys.Control) <= 0) return;

            // A positive Delta (wheel away from the user) zooms in, and zero or negative zooms
            // out.
            if (e.Delta > 0)
            {
                _zoom.Value += _zoom.SmallChange;
            }
            else
            {
                _zoom.Value -= _zoom.SmallChange;
            }
        }

        /// <summary>
        /// The Close command only swaps the grids, closing the detail view when it is shown.
        /// </summary>
        private void CloseDetailCommandOnExecuted(
            object sender,
            ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            ToggleResultGrids();
        }

        private void CancelValidation(object sender, ExecutedRoutedEventArgs e)
        {
            // Null when no interactive run is active, in which case Stop does nothing.
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Restores the previous session from detailedResults.xml, falling back to the diagnostic
        /// results file for the file name, duration and ids.
        /// </summary>
        private void ReloadLastResult(ProgressListener progressListener)
        {
            // The window's own summary collection is passed in as Issues, so the loaded rows go to
            // the collection the grid shows.
            var result = new SummaryResult{Issues = SummaryIssueCollection.SummaryIssues};
            DetailedResults.LoadFromFile(result, "detailedResults.xml");
            _keyFields = result.KeyFieldsFound;
            SummaryResultGrid.ItemsSource = SummaryIssueCollection.SummaryIssues;

            // A saved file name means the detailed results carry the run's metadata; otherwise
            // that metadata comes from DiagnosticResults.
            if (!string.IsNullOrWhiteSpace(result.Filename))
            {
                Datafile.Text = result.Filename;
                progressListener.StopWatchDisplay = result.ProcessingDuration;
                progressListener.SetCollection(result.RecId, result.CollectionId);
            }
            else
            {
                DiagnosticResults.LoadFromFile(out var diagFilename, out var processingDuration, out var collectionId, out var recId);
                Datafile.Text = diagFilename;
                progressListener.StopWatchDisplay = processingDuration;
                progressListener.SetCollection(recId, collectionId);
            }

            // pulse false gives a steady end colour instead of the 5.5-second pulse used after a
            // live run.
            SetControlsAsComplete(false);
        }

        /// <summary>
        /// Writes the shown results to a user-chosen file in the format picked by the dialog's
        /// filter, optionally opening it afterwards.
        /// </summary>
        private void SaveResult(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The default name takes everything from the first dot of the first report type: a
                // type of "Report.csv" gives ".csv" and "Result.csv", and a type without a dot
                // gives just "Result".
                var firstReportType = ReportWriterFactory.ReportTypes.FirstOrDefault();
                var fileSuffix = firstReportType != null && firstReportType.Contains(".")
                    ? firstReportType.Substring(firstReportType.IndexOf(".", StringComparison.Ordinal))
                    : "";

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    AddExtension = true,
                    CheckPathExists = true,
                    OverwritePrompt = true,
                    Title = @"Save results",
                    Filter = ReportWriterFactory.ReportFilters,
                    FileName = "Result" + fileSuffix
                };

                var filename = "";

                if (saveDialog.ShowDialog() == true)
                {
                    filename = saveDialog.FileName;
                }

                // FilterIndex is 1-based in the file dialog and selects which report writer the
                // factory builds.
                var filterIndex = saveDialog.FilterIndex;

                // A cancelled dialog leaves the name empty, so nothing is written.
                if (string.IsNullOrWhiteSpace(filename))
                {
                    e.Handled = true;
                    return;
                }

                // A file that is open elsewhere fails here with an IOException, which the handler
                // below reports.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                // " A, B" becomes ["A", "B"]; no key fields gives an empty list, not null.
                var keyFields = !string.IsNullOrWhiteSpace(_keyFields)
                    ? _keyFields.Split(',').Select(f => f.Trim()).ToList()
                    : new List<string>();

                var reportWriter = ReportWriterFactory.Create(filterIndex, DetailedIssues, keyFields, SummaryIssueCollection.SummaryIssues);

                // With a filter active, only the distinct rule ids now in SummaryIssues are passed
                // to the writer.
                if (SummaryIssueCollection.IsFiltered)
                {
                    reportWriter.FilterIdList = SummaryIssueCollection.SummaryIssues.Select(i => i.Id).Distinct().ToList();
                }
                
                using (var stream = new FileStream(filename, FileMode.Create))
                {
                    reportWriter.Save(stream);
                }

                const string messageBoxText = "Do you want to open this file";
                const string caption = "Save results";
                const MessageBoxButton button = MessageBoxButton.YesNo;
                const MessageBoxImage icon = MessageBoxImage.Question;

                // Yes opens the saved file with its default program through the shell.
                var openResult = MessageBox.Show(messageBoxText, caption, button, icon);

                switch (openResult)
                {
                    case MessageBoxResult.Yes:
                        Process.Start(filename);
                        break;
                }
            }
            catch (IOException exception)
            {
                // A locked file is recognised by the exception text, so it gets the shorter
                // message.
                if (exception.ToString().Contains("it is being used by another process"))
                {
                    MessageBox.Show(@"Unable to write to the results file because the file is already open");
                }
                else
                {
                    MessageBox.Show(@"Unable to write to the results file. Please ensure you do not already have the file open." + exception.Message);
                }
            }
            catch (Exception exception)
            {
                // Any other failure is shown with its message rather than ending the application.
                MessageBox.Show(@"An error occurred while saving the results" + exception.Message);
            }
        }

        /// <summary>
        /// Only an accepted dialog changes the path and shows and enables Validate.
        /// </summary>
        private void OpenFileDialog(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                     {
                                         Filter = @"XML Files (.xml)|*.xml|All Files (*.*)|*.*", 
                                         FilterIndex = 1 
                                     };

            if (openFileDialog.ShowDialog() != true) return;

            Datafile.Text = openFileDialog.FileName;
            Validate.IsEnabled = true;
            Validate.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The button handler always runs interactively, using whatever path is in the text box.
        /// </summary>
        private void ValidateFile(object sender, RoutedEventArgs e)
        {
            ValidateFile(Datafile.Text, true);
        }

        private void ValidateFile(string filename, bool interactive)
        {
            // An empty path hides the Validate button, until a file is opened or dropped, and
            // starts no run.
            if (string.IsNullOrWhiteSpace(filename))
            {
                Validate.Visibility = Visibility.Hidden;
                return;
            }

            // Interactive runs reset the display first; the command-line run started its stopwatch
            // in the constructor.
            if (interactive)
            {
                SetupControlsForRun();
            }

            // The engine writes rows straight into SummaryIssues and reports key fields back
            // through SetKeyFields.
            _validationEngine = new ValidationEngine(_progressListener, SummaryIssueCollection.SummaryIssues, _settings.PackagePath)
                                    {
                                        SetKeyFields = SetKeyFields
                                    };

            // Each run gets a new token, used both by the Task and inside the engine for
            // cancellation.
            _cancellationTokenSource = new CancellationTokenSource();

            var validateTask = new Task(() => _validationEngine.ValidateFile(filename, _cancellationTokenSource.Token, _settings.RemoteRepoUri), _cancellationTokenSource.Token);
            if (interactive)
            {
                // The continuation runs whether the task finished, faulted or was cancelled, on
                // the UI context captured here, since it changes controls.
                validateTask.ContinueWith(t => SetControlsAsComplete(), TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                // With no UI updates needed, the continuation runs on the thread pool and only
                // resets the listener, which ends the constructor's wait loop.
                validateTask.ContinueWith(t => _progressListener.Reset());
            }
            validateTask.Start();
        }

        /// <summary>
        /// Given to the engine as its callback; stores the list SaveResult splits.
        /// </summary>
        public void SetKeyFields(string value)
        {
            _keyFields = value;
        }

        /// <summary>
        /// Resets the listener, writes the phase and completion text, refreshes the header counts
        /// and filter controls, and starts the colour animation.
        /// </summary>
        private void SetControlsAsComplete(bool pulse = true)
        {
            _progressListener.Reset();

            var storyBoard = new Storyboard();

            // Only rules with a positive RemainingIssues count; null and zero are left out.
            var errorList = SummaryIssueCollection.SummaryIssues.Where(i => (i.RemainingIssues != null) && (i.RemainingIssues > 0)).ToList();

            var errorCount = errorList.Count();
            // Rules with 3 and 1 remaining give errorCount 2 and totalErrors 4, shown as "4 issues
            // requiring attention in 2 rules"; a single rule with 1 gives "1 issue requiring
            // attention in 1 rule".
            var totalErrors = errorList.Sum(i => i.RemainingIssues);

            // Summing an empty list gives 0, so a run with no rows reports no issues.
            if (totalErrors == 0)
            {
                _progressListener.SetPhase("No issues requiring attention");
            }
            else
            {
                var phase = $@"{totalErrors} issue{((totalErrors == 1) ? "" : "s")} requiring attention in {errorCount} rule{((errorCount == 1) ? "" : "s")}";
                _progressListener.SetPhase(phase);
            }

            var showAsError = totalErrors > 0;
            var completionMessage = string.Format("Validation completed{0}", showAsError ? " with issues to resolve." : "");
            CompletedMessage.Text = completionMessage;

            SetHeaders();

            CompletedMessage.Visibility = Visibility.Visible;

            // Bold is set only for errors; SetupControlsForRun puts it back to normal before the
            // next run.
            if (showAsError)
            {
                PhaseMessage.FontWeight = FontWeights.DemiBold;
                CompletedMessage.FontWeight = FontWeights.DemiBold;
            }

            SetFilterControlVisibility();

            storyBoard.Children.Add(CreateAnimation(PhaseMessage, pulse, showAsError));
            storyBoard.Children.Add(CreateAnimation(CompletedMessage, pulse, showAsError));
            // Begin takes PhaseMessage as the containing object, so both animations find their
            // targets by name in its name scope.
            storyBoard.Begin(PhaseMessage);

            // Clearing the source makes Stop a no-op once the run has ended.
            _cancellationTokenSource = null;
        }

        /// <summary>
        /// Remaining and tolerated sums count only positive values, while the total sums Count over
        /// every row.
        /// </summary>
        private void SetHeaders()
        {
            var remainingIssues = SummaryIssueCollection.SummaryIssues.Where(i => (i.RemainingIssues != null) && (i.RemainingIssues > 0))
                .Sum(i => i.RemainingIssues).GetValueOrDefault();

            var toleratedIssues = SummaryIssueCollection.SummaryIssues.Where(i => (i.ToleratedIssues != null) && (i.ToleratedIssues > 0))
                .Sum(i => i.ToleratedIssues).GetValueOrDefault();

            var totalIssues = SummaryIssueCollection.SummaryIssues.Sum(i => i.Count);

            SetHeader(QiHeader, totalIssues);
            SetHeader(TiHeader, toleratedIssues);
            SetHeader(RiHeader, remainingIssues);
        }

        /// <summary>
        /// Strips any earlier " (n)" suffix before adding the current count, so "Issues (7)"
        /// becomes "Issues (4)" instead of stacking suffixes.
        /// </summary>
        private void SetHeader(DataGridTextColumn header, int count)
        {
            var headerContent = header.Header as string;

            // A header that is not plain text is left unchanged.
            if (headerContent == null) return;

            if (headerContent.Contains(" ("))
            {
                headerContent = headerContent.Substring(0, headerContent.IndexOf(" (", StringComparison.Ordinal));
            }

            // An empty result shows the bare header without a count.
            if (SummaryIssueCollection.SummaryIssues.Any())
            {
                headerContent = headerContent + @" (" + count + @")";
            }

            header.Header = headerContent;
        }

        /// <summary>
        /// Builds a foreground colour animation that pulses for 5.5 seconds and holds its end
        /// colour.
        /// </summary>
        private ColorAnimation CreateAnimation(FrameworkElement control, bool pulse, bool showAsError)
        {
            // 5500 ms: each auto-reversed cycle takes 1000 ms, so the repeat stops 500 ms into the
            // sixth cycle, on the animate colour.
            const double duration = 10 * 500 + 500;

            // Errors pulse between black and red and end red; a clean run pulses from midnight
            // blue to black and ends black.
            var originColour = showAsError ? Colors.Black : Colors.MidnightBlue;
            var animateColour = showAsError ? Colors.Red : Colors.Black;

            var repeatDuration = TimeSpan.FromMilliseconds(pulse ? duration : 500);
            // Without pulse the start and end colours are the same, so the text just holds the end
            // colour.
            if (!pulse)
            {
                originColour = animateColour;
            }

            var animation = new ColorAnimation(
                originColour,
                animateColour,
                new Duration(TimeSpan.FromMilliseconds(500)))
                                {
                                    RepeatBehavior = new RepeatBehavior(repeatDuration),
                                    AutoReverse = true
                                };

            // Configure the animation to target the foreground colour.
            Storyboard.SetTargetName(animation, control.Name);
            // The path assumes the control's Foreground is a SolidColorBrush.
            Storyboard.SetTargetProperty(animation, new PropertyPath("(Foreground).(SolidColorBrush.Color)"));

            return animation;
        }

        /// <summary>
        /// Clears the previous run's messages, counts and filter controls and starts timing before
        /// a new validation.
        /// </summary>
        private void SetupControlsForRun()
        {
            CompletedMessage.FontWeight = FontWeights.Normal;
            CompletedMessage.Visibility = Visibility.Collapsed;

            PhaseMessage.Foreground = Brushes.Black;
            PhaseMessage.Text = "";
            PhaseMessage.FontWeight = FontWeights.Normal;

            // Clears the collection ids shown by the listener until the new run sets them.
            _progressListener.SetCollection(null, null);
            _progressListener.StartStopwatch();

            // Runs before the engine starts writing, so the new rows do not mix with the last
            // run's.
            SummaryIssueCollection.Clear();
            SummaryResultGrid.ItemsSource = SummaryIssueCollection.SummaryIssues;

            DisableFilterControls();
            SetHeaders();
        }

        #region EventHandlers

        /// <summary>
        /// Only the first dropped file is used; drops that carry no file list are ignored.
        /// </summary>
        private void Datafile_OnDrop(object sender, DragEventArgs e)
        {
            if (!(e.Data is DataObject dataObject) || !dataObject.ContainsFileDropList())
            {
                return;
            }

            var fileNames = dataObject.GetFileDropList();
            Datafile.Text = fileNames[0];
            Validate.Visibility = Visibility.Visible;
        }

        private void Datafile_OnPreviewDragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only when the dragged data has files.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void Datafile_OnPreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking DragOver handled keeps the text box's own text drag handling from overriding
            // the effect, so file drops reach Datafile_OnDrop.
            e.Handled = true;
        }

        /// <summary>
        /// The event is marked handled first; during a run the grids do not switch.
        /// </summary>
        private void ResultGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (_progressListener.IsRunning) return;

            ToggleResultGrids();
        }

        private void ResultGridEnterKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;

            // Handled before the running check, so the grid's default Enter move never happens,
            // even mid-run.
            e.Handled = true;

            if (_progressListener.IsRunning) return;

            ToggleResultGrids();
        }

        /// <summary>
        /// Toggles between the summary result and the detail result grids
        /// </summary>
        private void ToggleResultGrids()
        {
            if (DetailResultGrid.Visibility == Visibility.Visible)
            {
                // Going back to the summary restores the filter controls and puts focus on its
                // first selected cell.
                SetFilterControlVisibility();
                SummaryResultGrid.Visibility = Visibility.Visible;
                DetailResultGrid.Visibility = Visibility.Collapsed;
                KeyboardFocus(SummaryResultGrid.SelectedCells.FirstOrDefault());
            }
            else
            {
                // With no current summary row there is nothing to show, so the grids stay as they
                // are.
                if (!(SummaryResultGrid.CurrentItem is SummaryIssueDto item)) return;
 
                DetailResultGrid.Visibility = Visibility.Visible;
                // An earlier rule's load must finish first, or its issues would follow the clear.
                // WaitAny does not rethrow a failed load's exception.
                if (_detailLoadTask != null) Task.WaitAny(_detailLoadTask);
                DetailedIssues.Clear();
                // Forces a layout pass so the emptied grid is drawn before the new rows arrive.
                DetailResultGrid.UpdateLayout();

                SummaryResultGrid.Visibility = Visibility.Collapsed;

                // The load runs on the thread pool and adds to DetailedIssues, which relies on the
                // collection lock set in the constructor.
                _detailLoadTask = new Task(() => DetailedResults.LoadValidationIssueFromFile(
                                             item.Id, 
                                             item.Description,
                                             DetailedIssues, "detailedResults.xml"));
                _detailLoadTask.Start();

                if (DetailResultGrid.SelectedCells.Any())
                {
                    KeyboardFocus(DetailResultGrid.SelectedCells.FirstOrDefault());
                }

                // Filters act on the summary only, so they are hidden while the detail grid is
                // shown.
                DisableFilterControls();
            }
        }

        /// <summary>
        /// Moves keyboard focus to the cell holding the given item and column, if that cell has
        /// been created.
        /// </summary>
        private void KeyboardFocus(DataGridCellInfo cellInfo)
        {
            // A default DataGridCellInfo has a null Item, which happens when nothing is selected.
            if (cellInfo.Item == null) return;

            // GetCellContent returns null when the row has not been generated, so no focus change
            // then.
            if (cellInfo.Column.GetCellContent(cellInfo.Item) is FrameworkElement c)
            {
                Keyboard.Focus((DataGridCell)c.Parent);
            }
        }

        /// <summary>
        ///     Opens the web manual for rule or entity
        /// </summary>
        private void ViewManual(object sender, RoutedEventArgs e)
        {
            var manualLink = string.Empty;

            e.Handled = true;

            // The link comes from whichever grid is visible, using its current row.
            if (DetailResultGrid.Visibility == Visibility.Visible)
            {
                if (DetailResultGrid.CurrentItem is ValidationIssueDto detailIssue)
                {
                    manualLink = detailIssue.ManualLink;
                }
            }
            else
            {
                if (SummaryResultGrid.CurrentItem is SummaryIssueDto issue)
                {
                    manualLink = issue.ManualLink;
                }
            }

            // Rows without a link open nothing.
            if (string.IsNullOrWhiteSpace(manualLink)) return;

            // The link is passed to the shell, which opens it in the default handler.
            Process.Start(manualLink);
        }

        private void LaunchHelp(object sender, RoutedEventArgs e)
        {
            // Opens the configured help address, or the default set in the constructor.
            Process.Start(_helpUri);
        }

        private void SetFilterControlVisibility()
        {
            ClearFilter.Visibility = SummaryIssueCollection.IsFiltered ? Visibility.Visible : Visibility.Collapsed;
            ClearFilter.IsEnabled = SummaryIssueCollection.IsFiltered;
            // The tooltip shows the current filter's label.
            ClearFilter.ToolTip = SummaryIssueCollection.FilterLabel;
            ResetContextMenuItem.Visibility = SummaryIssueCollection.IsFiltered ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DisableFilterControls()
        {
            ClearFilter.Visibility = Visibility.Collapsed;
            ClearFilter.IsEnabled = false;
            ResetContextMenuItem.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The six include and exclude handlers each pass the current row's Id and a filter type to
        /// SummaryIssueCollection, then refresh the filter controls even when no row is current.
        /// </summary>
        private void EntityIncludeFilter(object sender, RoutedEventArgs e)
        {
            if (SummaryResultGrid.CurrentItem is SummaryIssueDto item)
            {
                SummaryIssueCollection.AddFilterWithEntity(item.Id, SummaryCollection.IncludeFilterType);
            }

            SetFilterControlVisibility();
        }

        private void EntityFieldIncludeFilter(object sender, RoutedEventArgs e)
        {
            if (SummaryResultGrid.CurrentItem is SummaryIssueDto item)
            {
                SummaryIssueCollection.AddFilterWithEntityField(item.Id, SummaryCollection.IncludeFilterType);
            }

            SetFilterControlVisibility();
        }

        private void RuleIncludeFilter(object sender, RoutedEventArgs e)
        {
            if (SummaryResultGrid.CurrentItem is SummaryIssueDto item)
            {
                SummaryIssueCollection.AddFilterWithId(item.Id, SummaryCollection.IncludeFilterType);
            }

            SetFilterControlVisibility();
        }

        /// <summary>
        /// Same as the include handler above but with the exclude type, so matching rows are left
        /// out rather than kept.
        /// </summary>
        private void EntityExcludeFilter(object sender, RoutedEventArgs e)
        {
            if (SummaryResultGrid.CurrentItem is SummaryIssueDto item)
            {
                SummaryIssueCollection.AddFilterWithEntity(item.Id, SummaryCollection.ExcludeFilterType);
            }

            SetFilterControlVisibility();
        }

        private void EntityFieldExcludeFilter(object sender, RoutedEventArgs e)
        {
            if (SummaryResultGrid.CurrentItem is SummaryIssueDto item)
            {
                SummaryIssueCollection.AddFilterWithEntityField(item.Id, SummaryCollection.ExcludeFilterType);
            }

            SetFilterControlVisibility();
        }

        private void RuleExcludeFilter(object sender, RoutedEventArgs e)
        {
            if (SummaryResultGrid.CurrentItem is SummaryIssueDto item)
            {
                SummaryIssueCollection.AddFilterWithId(item.Id, SummaryCollection.ExcludeFilterType);
            }

            SetFilterControlVisibility();
        }

        private void ResetFilter(object sender, RoutedEventArgs e)
        {
            // Clears every filter, after which the clear button and reset menu item are hidden.
            SummaryIssueCollection.ResetFilter();
            e.Handled = true;
            SetFilterControlVisibility();
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the current token source, which is null once an interactive run has completed,
        /// and the progress listener.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _cancellationTokenSource?.Dispose();
            _progressListener.Dispose();
        }
    }
}
