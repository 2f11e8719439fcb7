/*
 * Shows the state of a run in named WPF controls found in the given containers. Every UI change is
 * queued asynchronously on the Dispatcher of the first container, so callers return before the
 * screen changes. While a run is going, a one-second DispatcherTimer refreshes the elapsed time
 * from the Stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Kit
{
    /// <summary>
    /// Shows the progress of a run in the named controls of the status bar and the user controls
    /// panel. Calls come from the validation task: IsRunning and the timer change at once, the
    /// controls through their Dispatcher.
    /// </summary>
    public class ProgressListener : IValidationListener, IDisposable
    {
        private readonly List<FrameworkElement> _containers;
        private readonly DispatcherTimer _clock;

        public Stopwatch Timer { get; } = new Stopwatch();
        public bool IsRunning { get; private set; }

        public ProgressListener(List<FrameworkElement> containers)
        {
            _containers = containers;
            // The list must hold at least one container; its Dispatcher owns the timer and all
            // later UI updates.
            _clock = new DispatcherTimer(DispatcherPriority.Normal, containers.First().Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
            _clock.Tick += (sender, e) => SetText("StopWatchDisplay", StopWatchDisplay);
        }

        /// <summary>
        /// The elapsed time as hh:mm:ss; setting it shows a stored time, as for a reloaded run.
        /// </summary>
        public string StopWatchDisplay
        {
            // The hh format gives only the hours part, so an elapsed time of 1 day, 2 hours and 5
            // seconds shows as 02:00:05.
            get { return Timer.Elapsed.ToString(@"hh\:mm\:ss"); }
            // While the clock runs, a set value shows only until the next tick, because each tick
            // reads the Stopwatch again.
            set { SetText("StopWatchDisplay", value); }
        }

        public void StartStopwatch()
        {
            IsRunning = true;
            Timer.Restart();
            ShowRunning(true);
        }

        public void Reset()
        {
            IsRunning = false;
            // Stop keeps the elapsed time, so the final duration stays on screen.
            Timer.Stop();
            ShowRunning(false);
        }

        public void SetCollection(string recId, string collectionId)
        {
            // A blank collection id clears the message.
            SetText("CollectionMessage", string.IsNullOrWhiteSpace(collectionId) ? "" : $"{collectionId} (RECID {recId})");
        }

        public void SetPhase(string text)
        {
            SetText("PhaseMessage", text);
        }

        public void SetProviderName(string name)
        {
            SetText("ProviderNameMessage", name);
        }

        public void WriteEvent(object sender, EventArgs e)
        {
            if (e is ProgressEvent progress)
            {
                SetCollection(progress.RecId, progress.CollectionId);
            }
        }

        public void Dispose()
        {
            Timer.Stop();
            _clock.Dispatcher.BeginInvoke(new Action(_clock.Stop));
        }

        private void ShowRunning(bool running)
        {
            OnDispatcher(() =>
            {
                if (running) _clock.Start(); else _clock.Stop();
                SetText("StopWatchDisplay", StopWatchDisplay);

                var determinate = (ProgressBar)Find("DeterminateProgressBar");
                determinate.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
                // After a run the visible bar is left full; during a run it is hidden and the
                // indeterminate bar shows instead.
                determinate.Value = determinate.Maximum;
                Find("InDeterminateProgressBar").Visibility = running ? Visibility.Visible : Visibility.Collapsed;

                // Only direct children of the containers that are panels are switched; the control
                // named Cancel stays enabled during a run.
                foreach (var control in _containers.OfType<Panel>().SelectMany(p => p.Children.OfType<FrameworkElement>()))
                {
                    if (control.Name != "Cancel") control.IsEnabled = !running;
                }
            });
        }

        private void SetText(string name, string text)
        {
            // The named element must be a TextBox, or the cast throws on the UI thread.
            OnDispatcher(() => ((TextBox)Find(name)).Text = text);
        }

        private FrameworkElement Find(string name)
        {
            // The first container holding an element of that name wins; First throws when no
            // container has it.
            return _containers.Select(c => LogicalTreeHelper.FindLogicalNode(c, name) as FrameworkElement).First(c => c != null);
        }

        private void OnDispatcher(Action action)
        {
            // BeginInvoke queues the action without waiting for it; actions of the same priority
            // run in the order they were queued.
            _containers.First().Dispatcher.BeginInvoke(action);
        }
    }
}
