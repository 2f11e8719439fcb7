/*
 * Validates a data file against rule packages obtained through a PackageManager built on a local
 * packages folder and a remote repository, which falls back to DefaultRemoteRepoPath. ValidateFile
 * opens a SessionResults and points its summary result at the shared issues collection. It records
 * an operating-environment diagnostic, runs Engine over the file, then writes the duration and
 * passes the key fields found to SetKeyFields. Failures during the run become error events sent to
 * every session listener, and cancellation ends the run silently. PackageFor uses the same package
 * manager setup only to resolve the package for a stream's collection id.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Schema;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.Events;

namespace Lorvivo.Validation.Kit
{
    public class ValidationEngine
    {
        private readonly ProgressListener _progressListener;
        private readonly ObservableCollection<SummaryIssueDto> _issues;
        private readonly string _overridePackageSource;
        public delegate void SetKeyFieldsType(string value);
        /// <summary>
        /// ValidateFile invokes this unconditionally after each completed run, so it must be
        /// assigned before calling ValidateFile.
        /// </summary>
        public SetKeyFieldsType SetKeyFields { get; set; }
        public string ProviderName;
        public string KeyFields;
        public string DefaultRemoteRepoPath = "https://rules.example/DataValidation/Nuget/nuget";
        /// <summary>
        /// Resolved against the current working directory when the engine is constructed.
        /// </summary>
        private readonly string _localRepoPath = Path.GetFullPath(".\\packages");

        public ValidationEngine(ProgressListener progressListener, ObservableCollection<SummaryIssueDto> issues, string overridePackageSource)
        {
            _progressListener = progressListener;
            _issues = issues;
            _overridePackageSource = overridePackageSource;
        }

        /// <summary>
        /// Reads the collection id from the stream with Engine, then has the package manager
        /// resolve the package for that collection.
        /// </summary>
        public Package PackageFor(Stream stream, string remoteRepoPath = null)
        {
            if (string.IsNullOrWhiteSpace(remoteRepoPath))
            {
                remoteRepoPath = DefaultRemoteRepoPath;
            }

            using (var packageManager = new PackageManager(_localRepoPath, remoteRepoPath, _overridePackageSource))
            {
                var engine = new Engine(packageManager);
                var collectionId = engine.GetCollectionId(stream);
                return packageManager.PackageForCollection(collectionId, null, true);
            }
        }

        /// <summary>
        /// Non-cancellation exceptions inside the inner try are reported as error events while the
        /// session is still open. Cancellation passes the inner filter and is swallowed here, so a
        /// cancelled run returns without duration or key fields. Exceptions thrown before the inner
        /// try, such as from InitialiseSummaryResults, reach the caller.
        /// </summary>
        public void ValidateFile(string fileName, CancellationToken token, string remoteRepoPath = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(remoteRepoPath))
                {
                    remoteRepoPath = DefaultRemoteRepoPath;
                }

                using (var packageManager = new PackageManager(_localRepoPath, remoteRepoPath, _overridePackageSource))
                using (var sessionResults = new SessionResults("."){Progress = _progressListener})
                {
                    // This must run before Engine executes so that summary issues land in the
                    // shared collection.
                    InitialiseSummaryResults(sessionResults);

                    RecordEnvironment(sessionResults.DiagnosticResult, fileName);

                    try
                    {
                        // A missing file is reported as an error event instead of throwing, and
                        // duration and key fields are still written afterwards.
                        if (!File.Exists(fileName))
                        {
                            ReportError("Unable to find the file " + fileName, fileName + " has not been found", sessionResults);
                        }
                        else
                        {
                            var engine = new Engine(packageManager, sessionResults)
                            {
                                SetProviderName = _progressListener.SetProviderName
                            };
                            // The stream is read-only and is disposed right after Execute, before
                            // the summary result is read.
                            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                            {
                                engine.Execute(stream, token);
                            }
                        }

                        WriteDuration(sessionResults.DiagnosticResult, _progressListener, sessionResults.Detailed);

                        SetKeyFields(((SummaryResult)sessionResults.SummaryResult).KeyFieldsFound);
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        ReportError("Exception", exception.Message, sessionResults);
                    }
                }
            }
            catch (OperationCanceledException)
            { }
        }

        /// <summary>
        /// Details are added one by one; if any step throws, the exception is recorded as an
        /// element. The finally block always writes the event, even when it holds only part of the
        /// details.
        /// </summary>
        private void RecordEnvironment(IValidationListener diagnosticResult, string path)
        {
            var eventArgs = new RuleDiagnosticEvent()
            {
                Id = "OperatingEnvironment",
                Action = new XElement("OperatingEnvironment")
            };

            try
            {
                eventArgs.Action.Add(new XElement("OSVersion", Environment.OSVersion));
                eventArgs.Action.Add(new XElement("Processor", ProcessorName));
                eventArgs.Action.Add(new XElement("ProcessorCount", Environment.ProcessorCount));
                eventArgs.Action.Add(new XElement("Is64BitOperatingSystem", Environment.Is64BitOperatingSystem));
                eventArgs.Action.Add(new XElement("Is64BitProcess", Environment.Is64BitProcess));

                var fileInfo = new FileInfo(path);
                if (fileInfo.Directory != null)
                {
                    // UNC roots such as a server share skip DriveInfo and are recorded with drive
                    // type Network.
                    var driveUri = new Uri(fileInfo.Directory.Root.FullName);

                    if (!driveUri.IsUnc)
                    {
                        var driveInfo = new DriveInfo(fileInfo.Directory.Root.FullName);
                        // Integer division in bytes, e.g. 5368709120 / 1048576 = 5120, formatted
                        // with "F" as "5120.00".
                        eventArgs.Action.Add(new XElement("AvailableDiskSpaceMb",(driveInfo.AvailableFreeSpace / (1024 * 1024)).ToString("F")));
                        eventArgs.Action.Add(new XElement("DriveType", driveInfo.DriveType));
                    }
                    else
                    {
                        eventArgs.Action.Add(new XElement("DriveType", DriveType.Network));
                    }
                }

                var performanceCounter = new PerformanceCounter("Memory", "Available Bytes", true);
                // NextValue returns a float, so the division keeps fractions, e.g. 2147483648
                // bytes gives "2048.00".
                var memory = (performanceCounter.NextValue() / 1048576).ToString("F"); // displays in MB
                eventArgs.Action.Add(new XElement("AvailableMemoryMb", memory));
                performanceCounter.Close();
            }
            catch (Exception exception)
            {
                eventArgs.Action.Add(new XElement("ErrorGatheringEnvironmentDetails", exception));
            }

            finally
            {
                diagnosticResult.WriteEvent(this, eventArgs);
            }
        }

        /// <summary>
        /// Queries WMI for processors and returns the name of the first one that has a name, or an
        /// empty string if none does.
        /// </summary>
        public static string ProcessorName
        {
            get
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
                using (var processors = searcher.Get())
                {
                    var nameProperty = processors.Cast<ManagementObject>().FirstOrDefault(o => o["name"] != null);

                    return nameProperty == null ? "" : nameProperty["name"].ToString();
                }
            }
        }

        private void ReportError(string idText, string descriptionText, SessionResults sessionResults)
        {
            var location = new ErrorLocation(null);
            location.CreateLocation(1, 1, null);
            var ruleDetail = new RuleDetailEvent
            {
                Severity = XmlSeverityType.Error.ToString(),
                Id = idText,
                Description = descriptionText,
                Location = location
            };

            var diagnosticEvent = new RuleDiagnosticEvent
            {
                Id = "Exception",
                Count = 1,
                Action = new XElement("Message", idText + ":" + descriptionText)
            };

            foreach (var listener in sessionResults.Listeners)
            {
                listener.WriteEvent(this, ruleDetail);
                listener.WriteEvent(this, diagnosticEvent);
            }
        }

        /// <summary>
        /// Throws when the session's summary result is not a SummaryResult. Called outside the
        /// inner try in ValidateFile, so this exception reaches the caller.
        /// </summary>
        private void InitialiseSummaryResults(SessionResults sessionResults)
        {
            if (!(sessionResults.SummaryResult is SummaryResult summaryResult))
            {
                throw new Exception("Unable to intialise the summary results list");
            }

            summaryResult.Issues = _issues;
        }

        /// <summary>
        /// The progress listener's stopwatch text goes both into a diagnostic event and into the
        /// detailed listener's output as a Duration element.
        /// </summary>
        private void WriteDuration(IValidationListener diagnosticResult, ProgressListener progressListener, IEnhancedListener detailed)
        {
            diagnosticResult.WriteEvent(this, new RuleDiagnosticEvent()
            {
                Id = "Duration",
                Action = new XElement("Duration", progressListener.StopWatchDisplay)
            });

            detailed.WriteElementString("Duration", progressListener.StopWatchDisplay);
        }
    }
}
