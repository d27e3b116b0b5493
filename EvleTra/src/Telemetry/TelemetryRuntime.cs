/*
 * Records add-in telemetry for Revit as JSON lines appended to queue files chosen by timestamp,
 * alongside JSON state files for the install, the running session and upload bookkeeping. The
 * constructor loads or creates the install identity, collects sessions left active by processes
 * that are gone, writes its own active-session file and starts two timers: one refreshes that
 * file's heartbeat, the other periodically builds an upload plan. BeginCommand and CompleteCommand
 * bracket each command and set the active command context that document-change and exception
 * handlers read. Named mutexes serialize shared files across processes, _ioLock serializes file
 * writes inside the process, and Shutdown reverses the setup and ignores repeat calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace EvleTra.Telemetry
{
    /// <summary>
    /// Local-first telemetry runtime that queues trace/log/metric records on disk.
    /// </summary>
    internal sealed class TelemetryRuntime
    {
        /// <summary>
        /// Passing false keeps the byte-order mark out, so appended JSON lines stay a plain UTF-8
        /// stream with no marker in the middle of a queue file.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Bounds every named-mutex wait in ExecuteWithMutex; a wait longer than five seconds turns
        /// into a TimeoutException rather than blocking the caller.
        /// </summary>
        private static readonly TimeSpan SharedStateLockTimeout = TimeSpan.FromSeconds(5);

        private readonly UIControlledApplication _application;
        private readonly string _pluginVersion;
        private readonly string _revitVersion;
        private readonly TelemetryRuntimeOptions _options;
        private readonly TelemetryStoragePaths _paths;
        private readonly TelemetryUploadPlanner _uploadPlanner;
        private readonly ITelemetryUploadTransport _uploadTransport;
        private readonly int _processId;
        private readonly DateTime _processStartedAtUtc;
        /// <summary>
        /// The three named mutexes live in the Windows session-local namespace, so every process in
        /// the same login session that opens the same name shares the lock; each guards a different
        /// shared file group.
        /// </summary>
        private readonly Mutex _installStateMutex;
        private readonly Mutex _uploadPlanningMutex;
        private readonly Mutex _queueWriteMutex;

        private readonly ActivitySource _activitySource;
        private readonly Meter _meter;
        private readonly Counter<long> _sessionCounter;
        private readonly Counter<long> _commandCounter;
        private readonly Counter<long> _commandFailureCounter;
        private readonly Counter<long> _documentChangedCounter;
        private readonly Counter<long> _documentElementCounter;
        private readonly Counter<long> _uploadPlanCounter;
        private readonly Counter<long> _uncleanShutdownCounter;
        private readonly Counter<long> _exceptionCounter;
        private readonly Histogram<double> _commandDurationHistogram;
        private readonly Histogram<double> _commandCpuHistogram;
        private readonly Histogram<double> _commandMemoryDeltaHistogram;
        private readonly Histogram<double> _sessionDurationHistogram;
        private readonly Timer _uploadTimer;
        private readonly Timer _heartbeatTimer;

        /// <summary>
        /// In-process lock around every file write; Monitor locks are re-entrant, so SaveJson can
        /// be called from inside WriteEnvelope or UpdateHeartbeat while the lock is already held.
        /// </summary>
        private readonly object _ioLock = new object();
        /// <summary>
        /// Filled during construction by RecoverStaleSessions and only read later by
        /// EmitRecoveredSessionEvents, which cannot run earlier because envelopes need the new
        /// session state.
        /// </summary>
        private readonly List<TelemetrySessionState> _recoveredSessions = [];

        private readonly TelemetryInstallState _installState;
        private readonly TelemetrySessionState _sessionState;
        /// <summary>
        /// Not readonly: PrepareUploadPlan replaces it with a fresh copy from disk each time, since
        /// other processes may have changed the upload state file.
        /// </summary>
        private TelemetryUploadState _uploadState;
        private readonly string _sessionStatePath;
        /// <summary>
        /// Set by BeginCommand and put back to the outer value by CompleteCommand, so nested
        /// commands restore the enclosing context; null means no command is running.
        /// </summary>
        private ActiveCommandContext _activeCommandContext;
        /// <summary>
        /// Written under _ioLock so UpdateHeartbeat and WriteEnvelope, which check it under the
        /// same lock, see a consistent value.
        /// </summary>
        private bool _isShutdown;

        public TelemetryRuntime(UIControlledApplication application, string pluginVersion, string revitVersion)
        {
            // The order of the steps below matters: envelopes read _installState and
            // _sessionState, so nothing is written to the queue until both exist.
            _application = application;
            _pluginVersion = pluginVersion;
            _revitVersion = revitVersion;
            _options = TelemetryRuntimeOptions.Default;
            _paths = new TelemetryStoragePaths(_options);
            _uploadPlanner = new TelemetryUploadPlanner(_options);
            _installStateMutex = new Mutex(false, @"Local\SYNONIX.RevitTelemetry.SharedInstallState");
            _uploadPlanningMutex = new Mutex(false, @"Local\SYNONIX.RevitTelemetry.CALVOVIA.UploadPlanning");
            _queueWriteMutex = new Mutex(false, @"Local\SYNONIX.RevitTelemetry.CALVOVIA.QueueWrite");

            _uploadTransport = CreateUploadTransport();

            using (Process currentProcess = Process.GetCurrentProcess())
            {
                _processId = currentProcess.Id;
                // Stored in the session file together with the process id; a later startup
                // compares both to tell a live process from a reused id.
                _processStartedAtUtc = SafeGetProcessStartUtc(currentProcess);
            }

            // StartActivity on this source returns null when no listener is attached, which is why
            // every activity use below checks for null.
            _activitySource = new ActivitySource("SYNONIX.Telemetry", pluginVersion);
            _meter = new Meter("SYNONIX.Telemetry", pluginVersion);

            _sessionCounter = _meter.CreateCounter<long>("synonix.telemetry.sessions");
            _commandCounter = _meter.CreateCounter<long>("synonix.telemetry.command.executions");
            _commandFailureCounter = _meter.CreateCounter<long>("synonix.telemetry.command.failures");
            _documentChangedCounter = _meter.CreateCounter<long>("synonix.telemetry.document.changed");
            _documentElementCounter = _meter.CreateCounter<long>("synonix.telemetry.document.changed.elements");
            _uploadPlanCounter = _meter.CreateCounter<long>("synonix.telemetry.upload.plans");
            _uncleanShutdownCounter = _meter.CreateCounter<long>("synonix.telemetry.session.unclean_recovery");
            _exceptionCounter = _meter.CreateCounter<long>("synonix.telemetry.exceptions");

            _commandDurationHistogram = _meter.CreateHistogram<double>("synonix.telemetry.command.duration.ms");
            _commandCpuHistogram = _meter.CreateHistogram<double>("synonix.telemetry.command.cpu.ms");
            _commandMemoryDeltaHistogram = _meter.CreateHistogram<double>("synonix.telemetry.command.memory.delta_mb");
            _sessionDurationHistogram = _meter.CreateHistogram<double>("synonix.telemetry.session.duration.sec");

            // Reads or creates the shared install identity under its mutex; its salt is needed
            // before any project id can be hashed.
            _installState = LoadOrCreateInstallState();
            // A missing or unreadable upload state file yields null from LoadJson and is replaced
            // by an empty state.
            _uploadState = LoadJson<TelemetryUploadState>(_paths.UploadStatePath) ?? new TelemetryUploadState();

            // Runs before this process creates its own session file, so the scan of the
            // active-session directory can never pick up the current session.
            RecoverStaleSessions();

            _sessionState = CreateSessionState();
            _sessionStatePath = _paths.GetActiveSessionPath(_sessionState.SessionId);
            // Written before the event handlers and timers below are attached, so the heartbeat
            // and WriteEnvelope always find the active-session file to update.
            SaveJson(_sessionStatePath, _sessionState);

            _application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Both timers use the interval as their first due time, so the first callback fires
            // one interval after startup; SafeInvoke swallows every exception so a failing
            // callback on the thread pool cannot end the process.
            _uploadTimer = new Timer(_ => SafeInvoke(() => PrepareUploadPlan("timer")), null, _options.UploadPreparationInterval, _options.UploadPreparationInterval);
            _heartbeatTimer = new Timer(_ => SafeInvoke(UpdateHeartbeat), null, _options.HeartbeatInterval, _options.HeartbeatInterval);

            // Each startup step is wrapped separately, so a failure in cleanup, event writing or
            // planning does not stop the remaining steps or the constructor.
            SafeInvoke(() => ApplyRetentionPolicy("startup"));
            _sessionCounter.Add(1, BuildCommonTags());
            SafeInvoke(() => WriteEnvelope(CreateEnvelope(
                kind: "telemetry",
                eventName: "session.started",
                attributes: new Dictionary<string, string>
                {
                    ["session_state"] = "started",
                    ["identity_scope"] = _installState.Scope
                },
                measurements: new Dictionary<string, double>())));
            // Emitted only now, after the session.started event, because recovered sessions were
            // gathered before this session's state existed.
            SafeInvoke(EmitRecoveredSessionEvents);
            SafeInvoke(() => PrepareUploadPlan("startup"));
        }

        public TelemetryCommandScope BeginCommand(Type commandType, Autodesk.Revit.DB.Document document)
        {
            // Resolution and project hashing run before the try block, so if either throws, the
            // active context has not been changed yet.
            TelemetryCommandDescriptor descriptor = TelemetryCommandRegistry.Resolve(commandType);
            string projectId = ResolveProjectId(document);
            // Kept so the outer command's context can be restored on failure here and later by
            // CompleteCommand.
            ActiveCommandContext previousContext = _activeCommandContext;
            Activity activity = null;

            try
            {
                _activeCommandContext = new ActiveCommandContext
                {
                    CommandId = descriptor.RibbonCommandId,
                    DisplayText = descriptor.DisplayText,
                    ProjectId = projectId
                };

                // CPU time and working set are sampled before the activity starts; CompleteCommand
                // subtracts these baselines to get per-command deltas.
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    TimeSpan cpuStart = currentProcess.TotalProcessorTime;
                    long workingSetStart = currentProcess.WorkingSet64;
                    activity = _activitySource.StartActivity(descriptor.RibbonCommandId, ActivityKind.Internal);
                    if (activity != null)
                    {
                        activity.SetTag("command.id", descriptor.RibbonCommandId);
                        activity.SetTag("command.name", descriptor.DisplayText);
                        activity.SetTag("command.tab", descriptor.TabTitle);
                        activity.SetTag("command.panel", descriptor.PanelTitle);
                        activity.SetTag("project.id", projectId ?? string.Empty);
                    }

                    WriteEnvelope(CreateEnvelope(
                        kind: "trace",
                        eventName: "command.started",
                        command: descriptor,
                        projectId: projectId,
                        attributes: new Dictionary<string, string>
                        {
                            ["tab"] = descriptor.TabTitle,
                            ["panel"] = descriptor.PanelTitle,
                            ["display_text"] = descriptor.DisplayText,
                            ["icon"] = descriptor.IconName ?? string.Empty,
                            ["result"] = "started"
                        },
                        measurements: new Dictionary<string, double>(),
                        activity: activity));

                    // The scope carries the descriptor, project id, previous context, activity and
                    // baselines that CompleteCommand takes as parameters.
                    return new TelemetryCommandScope(
                        this,
                        descriptor,
                        projectId,
                        previousContext,
                        activity,
                        cpuStart,
                        workingSetStart);
                }
            }
            catch
            {
                // On any failure the outer context comes back and a started activity is stopped
                // before the exception is rethrown; an error from Stop is ignored so it cannot
                // replace the original exception.
                _activeCommandContext = previousContext;
                try
                {
                    activity?.Stop();
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Restores the previous context first, records counters and histograms with command tags,
        /// tags and stops the activity, then writes a command.completed trace and, when an
        /// exception is given, a command.error log entry.
        /// </summary>
        public void CompleteCommand(
            TelemetryCommandDescriptor descriptor,
            string projectId,
            ActiveCommandContext previousContext,
            Activity activity,
            Result result,
            Exception exception,
            TimeSpan elapsed,
            TimeSpan cpuStart,
            long workingSetStart)
        {
            _activeCommandContext = previousContext;

            using (Process currentProcess = Process.GetCurrentProcess())
            {
                // Clamped at zero so a smaller processor-time reading never records negative CPU
                // time.
                double cpuMs = Math.Max(0d, (currentProcess.TotalProcessorTime - cpuStart).TotalMilliseconds);
                // Bytes to mebibytes and not clamped, so it can be negative when the working set
                // shrank; a growth of 3,145,728 bytes records 3.0.
                double memoryDeltaMb = (currentProcess.WorkingSet64 - workingSetStart) / 1024d / 1024d;
                string resultName = ToResultName(result);
                KeyValuePair<string, object>[] tags = BuildCommandTags(descriptor, projectId, resultName);

                _commandCounter.Add(1, tags);
                _commandDurationHistogram.Record(elapsed.TotalMilliseconds, tags);
                _commandCpuHistogram.Record(cpuMs, tags);
                _commandMemoryDeltaHistogram.Record(memoryDeltaMb, tags);
                // A command counts as failed when its result is anything but Succeeded or when an
                // exception was passed, even with a Succeeded result.
                if (result != Result.Succeeded || exception != null)
                {
                    _commandFailureCounter.Add(1, tags);
                }

                if (activity != null)
                {
                    activity.SetTag("result", resultName);
                    // Numbers are formatted with the invariant culture and two decimals, so
                    // 12.3456 ms becomes the tag "12.35" on every machine.
                    activity.SetTag("duration.ms", elapsed.TotalMilliseconds.ToString("F2", CultureInfo.InvariantCulture));
                    activity.SetTag("cpu.ms", cpuMs.ToString("F2", CultureInfo.InvariantCulture));
                    activity.SetTag("memory.delta.mb", memoryDeltaMb.ToString("F2", CultureInfo.InvariantCulture));
                    if (exception != null)
                    {
                        activity.SetTag("exception.type", exception.GetType().FullName ?? exception.GetType().Name);
                        // Only the type name and a hash of type and message are attached; the
                        // message text and stack trace are never written to the activity.
                        activity.SetTag("error.fingerprint", ComputeErrorFingerprint(exception));
                        activity.SetTag("error.details_redacted", "true");
                    }

                    activity.Stop();
                }

                WriteEnvelope(CreateEnvelope(
                    kind: "trace",
                    eventName: "command.completed",
                    command: descriptor,
                    projectId: projectId,
                    attributes: new Dictionary<string, string>
                    {
                        ["tab"] = descriptor.TabTitle,
                        ["panel"] = descriptor.PanelTitle,
                        ["display_text"] = descriptor.DisplayText,
                        ["icon"] = descriptor.IconName ?? string.Empty,
                        ["result"] = resultName
                    },
                    measurements: new Dictionary<string, double>
                    {
                        ["duration_ms"] = elapsed.TotalMilliseconds,
                        ["cpu_ms"] = cpuMs,
                        ["memory_delta_mb"] = memoryDeltaMb
                    },
                    activity: activity));

                // The exception counter and error log are kept apart from the failure counter, so
                // a cancelled or failed result without an exception adds no error entry.
                if (exception != null)
                {
                    _exceptionCounter.Add(1, tags);
                    WriteEnvelope(CreateEnvelope(
                        kind: "log",
                        eventName: "command.error",
                        command: descriptor,
                        projectId: projectId,
                        attributes: new Dictionary<string, string>
                        {
                            ["tab"] = descriptor.TabTitle,
                            ["panel"] = descriptor.PanelTitle,
                            ["result"] = resultName,
                            ["exception_type"] = exception.GetType().FullName ?? exception.GetType().Name,
                            ["error_fingerprint"] = ComputeErrorFingerprint(exception),
                            ["details_redacted"] = "true"
                        },
                        measurements: new Dictionary<string, double>(),
                        activity: activity,
                        severity: "ERROR"));
                }
            }
        }

        public void Shutdown()
        {
            // Makes repeated calls do nothing after the first.
            if (_isShutdown)
            {
                return;
            }

            // Set under the I/O lock, so a heartbeat already in flight either has saved before it
            // or sees it and writes nothing.
            lock (_ioLock)
            {
                _isShutdown = true;
            }

            // Handlers are detached before the session file is closed, so a late document change
            // or exception no longer writes envelopes for this session through them.
            _application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            // Timers are disposed before the session is closed. A heartbeat callback already in
            // flight checks _isShutdown under the I/O lock, so it cannot rewrite the active file
            // after it is deleted.
            _uploadTimer.Dispose();
            _heartbeatTimer.Dispose();

            // Clamped at zero in case the clock moved backwards during the session.
            double sessionDurationSeconds = Math.Max(0d, (DateTime.UtcNow - _sessionState.StartedAtUtc).TotalSeconds);
            _sessionDurationHistogram.Record(sessionDurationSeconds, BuildCommonTags());

            _sessionState.IsActive = false;
            _sessionState.ClosedAtUtc = DateTime.UtcNow;
            _sessionState.LastHeartbeatUtc = DateTime.UtcNow;
            // The closed copy is saved before the active file is deleted; once deleted, the next
            // startup's recovery scan no longer finds this session.
            SaveJson(_paths.GetClosedSessionPath(_sessionState.SessionId), _sessionState);
            DeleteFileIfExists(_sessionStatePath);

            // Written after _isShutdown is set, so WriteEnvelope appends the event but no longer
            // updates the session file it just removed.
            WriteEnvelope(CreateEnvelope(
                kind: "telemetry",
                eventName: "session.completed",
                attributes: new Dictionary<string, string>
                {
                    ["session_state"] = "completed",
                    ["identity_scope"] = _installState.Scope
                },
                measurements: new Dictionary<string, double>
                {
                    ["duration_sec"] = sessionDurationSeconds
                }));

            // The "shutdown" trigger is the one value PrepareUploadPlan still accepts after
            // _isShutdown is set, giving one last plan at exit.
            PrepareUploadPlan("shutdown");
            ApplyRetentionPolicy("shutdown");

            // Disposal comes last because the planning and retention calls above still write
            // envelopes that need the queue mutex.
            _activitySource.Dispose();
            _meter.Dispose();
            _installStateMutex.Dispose();
            _uploadPlanningMutex.Dispose();
            _queueWriteMutex.Dispose();
        }

        private ITelemetryUploadTransport CreateUploadTransport()
        {
            // Every runtime built here gets the disabled transport; PrepareUploadPlan still writes
            // plan files and treats plans with transport turned off as final.
            return new DisabledTelemetryUploadTransport();
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs eventArgs)
        {
            try
            {
                // The three counts are taken once from the event arguments and reused for both the
                // metric tags and the envelope.
                int addedElementCount = eventArgs.GetAddedElementIds().Count;
                int modifiedElementCount = eventArgs.GetModifiedElementIds().Count;
                int deletedElementCount = eventArgs.GetDeletedElementIds().Count;
                string projectId = ResolveProjectId(eventArgs.GetDocument());
                // Copied into a local once so all tags and the envelope refer to the same context
                // even if a command ends on another thread meanwhile.
                ActiveCommandContext context = _activeCommandContext;
                KeyValuePair<string, object>[] baseTags = BuildDocumentTags(projectId, context?.CommandId);

                // Counters are updated for every change; only the per-kind element counter skips
                // kinds with zero elements.
                _documentChangedCounter.Add(1, baseTags);

                if (addedElementCount > 0)
                {
                    _documentElementCounter.Add(addedElementCount, BuildDocumentElementTags(projectId, context?.CommandId, "added"));
                }

                if (modifiedElementCount > 0)
                {
                    _documentElementCounter.Add(modifiedElementCount, BuildDocumentElementTags(projectId, context?.CommandId, "modified"));
                }

                if (deletedElementCount > 0)
                {
                    _documentElementCounter.Add(deletedElementCount, BuildDocumentElementTags(projectId, context?.CommandId, "deleted"));
                }

                // Changes made outside any command stay in the metrics only; a queue envelope is
                // written just for changes correlated with an active command.
                if (context == null)
                {
                    return;
                }

                WriteEnvelope(CreateEnvelope(
                    kind: "telemetry",
                    eventName: "document.changed",
                    projectId: projectId,
                    attributes: new Dictionary<string, string>
                    {
                        ["active_command_id"] = context.CommandId,
                        ["active_command_name"] = context.DisplayText,
                        ["capture_mode"] = "command_correlated"
                    },
                    measurements: new Dictionary<string, double>
                    {
                        ["added_elements"] = addedElementCount,
                        ["modified_elements"] = modifiedElementCount,
                        ["deleted_elements"] = deletedElementCount
                    }));
            }
            catch (Exception exception)
            {
                // The handler never lets an exception reach the caller that raised
                // DocumentChanged; the failure is logged as an envelope instead.
                SafeRecordProcessLevelException("document.changed.error", exception, "ERROR");
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            // ExceptionObject can be a non-Exception object; such values are ignored because the
            // fingerprint needs an Exception.
            Exception exception = eventArgs.ExceptionObject as Exception;
            if (exception != null)
            {
                // FATAL marks exceptions that end the process, ERROR the rest.
                SafeRecordProcessLevelException("appdomain.unhandled", exception, eventArgs.IsTerminating ? "FATAL" : "ERROR");
            }
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs eventArgs)
        {
            SafeRecordProcessLevelException("taskscheduler.unobserved", eventArgs.Exception, "ERROR");
        }

        /// <summary>
        /// Callers reach this through SafeRecordProcessLevelException, so an error while logging an
        /// exception is itself swallowed.
        /// </summary>
        private void RecordProcessLevelException(string eventName, Exception exception, string severity)
        {
            _exceptionCounter.Add(1, BuildCommonTags());
            WriteEnvelope(CreateEnvelope(
                kind: "log",
                eventName: eventName,
                projectId: _activeCommandContext?.ProjectId,
                attributes: new Dictionary<string, string>
                {
                    ["exception_type"] = exception.GetType().FullName ?? exception.GetType().Name,
                    ["error_fingerprint"] = ComputeErrorFingerprint(exception),
                    ["details_redacted"] = "true",
                    ["active_command_id"] = _activeCommandContext?.CommandId ?? string.Empty,
                    ["active_command_name"] = _activeCommandContext?.DisplayText ?? string.Empty
                },
                measurements: new Dictionary<string, double>(),
                severity: severity));
        }

        /// <summary>
        /// The read, validate and create steps all run under the install mutex, so two processes
        /// starting together end up with the same identity: the second one sees the file the first
        /// one saved.
        /// </summary>
        private TelemetryInstallState LoadOrCreateInstallState()
        {
            return ExecuteWithMutex(_installStateMutex, () =>
            {
                TelemetryInstallState state = LoadJson<TelemetryInstallState>(_paths.InstallStatePath);
                // A file missing either the id or the salt counts as unusable and is replaced with
                // a new identity, which changes every later project hash.
                if (state != null &&
                    !string.IsNullOrWhiteSpace(state.InstallationId) &&
                    !string.IsNullOrWhiteSpace(state.InstallationSalt))
                {
                    return state;
                }

                state = new TelemetryInstallState
                {
                    InstallationId = Guid.NewGuid().ToString("N"),
                    InstallationSalt = Guid.NewGuid().ToString("N"),
                    CreatedAtUtc = DateTime.UtcNow,
                    Scope = _options.SharedIdentityScopeName
                };

                SaveJson(_paths.InstallStatePath, state);
                return state;
            });
        }

        private TelemetrySessionState CreateSessionState()
        {
            string sessionId = Guid.NewGuid().ToString("N");
            // Records only the file name of the queue file for the current time; WriteEnvelope
            // keeps it in step when envelopes move to another queue file.
            string queueFileName = Path.GetFileName(_paths.GetQueueFilePath(DateTime.UtcNow));

            return new TelemetrySessionState
            {
                SessionId = sessionId,
                ProcessId = _processId,
                ProcessStartedAtUtc = _processStartedAtUtc,
                StartedAtUtc = DateTime.UtcNow,
                LastHeartbeatUtc = DateTime.UtcNow,
                IsActive = true,
                RevitVersion = _revitVersion,
                PluginVersion = _pluginVersion,
                QueueFileName = queueFileName
            };
        }

        /// <summary>
        /// Every parsable active-session file whose owner is judged dead is remembered for
        /// reporting and moved to the recovered-session folder; unreadable files are skipped and
        /// left in place.
        /// </summary>
        private void RecoverStaleSessions()
        {
            foreach (string filePath in Directory.GetFiles(_paths.ActiveSessionDirectory, "*.json", SearchOption.TopDirectoryOnly))
            {
                TelemetrySessionState recoveredSession = LoadJson<TelemetrySessionState>(filePath);
                if (recoveredSession == null || IsSessionStillAlive(recoveredSession))
                {
                    continue;
                }

                _recoveredSessions.Add(recoveredSession);

                try
                {
                    // A failed move is ignored and the session is still reported, since it was
                    // already added to the list above.
                    MoveFile(filePath, _paths.GetRecoveredSessionPath(recoveredSession.SessionId));
                }
                catch
                {
                }
            }
        }

        private void EmitRecoveredSessionEvents()
        {
            foreach (TelemetrySessionState recoveredSession in _recoveredSessions)
            {
                // Time since the dead session's last heartbeat, clamped at zero; a session last
                // seen 90 seconds ago reports 90.
                double staleForSec = Math.Max(0d, (DateTime.UtcNow - recoveredSession.LastHeartbeatUtc).TotalSeconds);

                _uncleanShutdownCounter.Add(1, BuildCommonTags(
                    new KeyValuePair<string, object>("recovered_revit_version", recoveredSession.RevitVersion)));

                WriteEnvelope(CreateEnvelope(
                    kind: "telemetry",
                    eventName: "session.recovered_after_unclean_exit",
                    attributes: new Dictionary<string, string>
                    {
                        ["previous_session_id"] = recoveredSession.SessionId,
                        ["previous_revit_version"] = recoveredSession.RevitVersion,
                        ["previous_plugin_version"] = recoveredSession.PluginVersion,
                        ["identity_scope"] = _installState.Scope
                    },
                    measurements: new Dictionary<string, double>
                    {
                        ["stale_for_sec"] = staleForSec
                    }));
            }
        }

        /// <summary>
        /// Returns true only when the session is marked active, its heartbeat is within the grace
        /// period and a process with the same id still runs with the same start time.
        /// </summary>
        private bool IsSessionStillAlive(TelemetrySessionState sessionState)
        {
            if (!sessionState.IsActive)
            {
                return false;
            }

            // A heartbeat older than the grace period counts as dead without checking the process,
            // for example a hung process that stopped refreshing its file.
            if (DateTime.UtcNow - sessionState.LastHeartbeatUtc > _options.StaleSessionGracePeriod)
            {
                return false;
            }

            try
            {
                // Process.GetProcessById throws when no such process exists; the catch turns that
                // into "not alive".
                using (Process process = Process.GetProcessById(sessionState.ProcessId))
                {
                    // Comparing start times guards against the operating system reusing the
                    // process id for an unrelated process.
                    return SafeGetProcessStartUtc(process) == sessionState.ProcessStartedAtUtc;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The shutdown check and the save sit in one locked block, so once Shutdown has set the
        /// flag no heartbeat can recreate the deleted active-session file.
        /// </summary>
        private void UpdateHeartbeat()
        {
            lock (_ioLock)
            {
                if (_isShutdown)
                {
                    return;
                }

                _sessionState.LastHeartbeatUtc = DateTime.UtcNow;
                SaveJson(_sessionStatePath, _sessionState);
            }
        }

        private void PrepareUploadPlan(string trigger)
        {
            // Timer callbacks that arrive after shutdown stop here; only the final call from
            // Shutdown passes.
            if (_isShutdown && !string.Equals(trigger, "shutdown", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // The whole read-plan-save cycle runs under the cross-process planning mutex, so
                // two processes cannot plan from the same stale upload state.
                ExecuteWithMutex(_uploadPlanningMutex, () =>
                {
                    _uploadState = LoadJson<TelemetryUploadState>(_paths.UploadStatePath) ?? new TelemetryUploadState();

                    FileInfo[] pendingFiles = Directory.GetFiles(_paths.QueueDirectory, "*.jsonl", SearchOption.TopDirectoryOnly)
                        .Select(path => new FileInfo(path))
                        .ToArray();

                    // The planner decides whether a plan is due right now; when it is not, nothing
                    // is written and the upload state is left as read.
                    if (!_uploadPlanner.CanPrepareAt(DateTime.UtcNow, _installState, _uploadState, pendingFiles))
                    {
                        return;
                    }

                    TelemetryPreparedUploadPlan preparedPlan = _uploadPlanner.Prepare(
                        trigger,
                        _installState,
                        _sessionState,
                        _uploadState,
                        pendingFiles);

                    if (preparedPlan == null)
                    {
                        return;
                    }

                    // The dispatch status is stored in the plan, and any dispatch notes are
                    // appended to the plan's own notes, separated by a space.
                    TelemetryUploadDispatchResult dispatchResult = _uploadTransport.Dispatch(preparedPlan);
                    preparedPlan.DispatchStatus = dispatchResult.Status;
                    if (!string.IsNullOrWhiteSpace(dispatchResult.Notes))
                    {
                        preparedPlan.Notes = (preparedPlan.Notes + " " + dispatchResult.Notes).Trim();
                    }

                    // The name joins the plan's UTC creation time to the millisecond with its
                    // request id, so plans sort by time and two plans made in the same millisecond
                    // still differ.
                    string planPath = Path.Combine(
                        _paths.UploadPlanDirectory,
                        $"upload-plan-{preparedPlan.CreatedAtUtc:yyyyMMdd-HHmmssfff}-{preparedPlan.RequestId}.json");

                    SaveJson(planPath, preparedPlan);

                    // Dedupe state advances only when the transport accepted the plan or transport
                    // was off for it, so a rejected plan's files stay eligible for a later plan.
                    bool updateDedupeState = dispatchResult.Accepted || !preparedPlan.TransportEnabled;
                    _uploadPlanner.RegisterPlanPrepared(preparedPlan, _uploadState, updateDedupeState);
                    // Saved while the planning mutex is still held, so the next process to plan
                    // reads this updated state.
                    SaveJson(_paths.UploadStatePath, _uploadState);

                    _uploadPlanCounter.Add(1, BuildCommonTags(
                        new KeyValuePair<string, object>("trigger", trigger),
                        new KeyValuePair<string, object>("client_shard", preparedPlan.ClientShard)));

                    WriteEnvelope(CreateEnvelope(
                        kind: "telemetry",
                        eventName: "upload.plan.prepared",
                        attributes: new Dictionary<string, string>
                        {
                            ["trigger"] = trigger,
                            ["bucket"] = preparedPlan.Target.Bucket,
                            ["transport_enabled"] = preparedPlan.TransportEnabled ? "true" : "false",
                            ["dispatch_status"] = dispatchResult.Status,
                            ["request_id"] = preparedPlan.RequestId,
                            ["client_shard"] = preparedPlan.ClientShard,
                            ["scheduled_not_before_utc"] = preparedPlan.ScheduledNotBeforeUtc.ToString("O", CultureInfo.InvariantCulture),
                            ["queue_period"] = preparedPlan.PendingFiles.FirstOrDefault()?.QueuePeriod ?? string.Empty
                        },
                        measurements: new Dictionary<string, double>
                        {
                            ["pending_files"] = preparedPlan.PendingFiles.Count,
                            ["pending_bytes"] = preparedPlan.PendingBytes
                        }));
                });
            }
            catch (Exception exception)
            {
                // Any failure, including a planning mutex timeout, is logged and never thrown to
                // the timer or to Shutdown.
                SafeRecordProcessLevelException("upload.plan.error", exception, "ERROR");
            }
        }

        private void ApplyRetentionPolicy(string trigger)
        {
            try
            {
                // Closed and recovered session archives share one retention setting; queue files
                // and upload plans each have their own.
                int deletedQueueFiles = DeleteFilesOlderThan(_paths.QueueDirectory, _options.RetentionPolicy.QueueRetentionDays);
                int deletedUploadPlans = DeleteFilesOlderThan(_paths.UploadPlanDirectory, _options.RetentionPolicy.UploadPlanRetentionDays);
                int deletedClosedSessions = DeleteFilesOlderThan(_paths.ClosedSessionDirectory, _options.RetentionPolicy.SessionArchiveRetentionDays);
                int deletedRecoveredSessions = DeleteFilesOlderThan(_paths.RecoveredSessionDirectory, _options.RetentionPolicy.SessionArchiveRetentionDays);

                // Cleanup runs that delete nothing write no event, so routine checks add nothing
                // to the queue.
                if (deletedQueueFiles + deletedUploadPlans + deletedClosedSessions + deletedRecoveredSessions == 0)
                {
                    return;
                }

                WriteEnvelope(CreateEnvelope(
                    kind: "telemetry",
                    eventName: "retention.cleanup",
                    attributes: new Dictionary<string, string>
                    {
                        ["trigger"] = trigger
                    },
                    measurements: new Dictionary<string, double>
                    {
                        ["deleted_queue_files"] = deletedQueueFiles,
                        ["deleted_upload_plans"] = deletedUploadPlans,
                        ["deleted_closed_sessions"] = deletedClosedSessions,
                        ["deleted_recovered_sessions"] = deletedRecoveredSessions
                    }));
            }
            catch (Exception exception)
            {
                SafeRecordProcessLevelException("retention.cleanup.error", exception, "ERROR");
            }
        }

        /// <summary>
        /// Deletes top-level files whose last write is earlier than the cutoff and returns how many
        /// were removed; a retention of zero or less turns cleanup off for that folder.
        /// </summary>
        private int DeleteFilesOlderThan(string directory, int retentionDays)
        {
            if (retentionDays <= 0 || !Directory.Exists(directory))
            {
                return 0;
            }

            // With a retention of 30 days, a file last written 31 days ago is deleted and one
            // written 29 days ago is kept.
            DateTime cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
            int deletedCount = 0;

            // The "*.json*" pattern matches both .json state files and .jsonl queue files.
            foreach (string filePath in Directory.GetFiles(directory, "*.json*", SearchOption.TopDirectoryOnly))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                // Re-checks existence because another process may have removed the file after the
                // directory listing.
                if (!fileInfo.Exists || fileInfo.LastWriteTimeUtc >= cutoffUtc)
                {
                    continue;
                }

                fileInfo.Delete();
                deletedCount++;
            }

            return deletedCount;
        }

        /// <summary>
        /// Every envelope carries the install, session, process and version identity; the trace and
        /// span ids are filled only when an activity is passed.
        /// </summary>
        private TelemetryEnvelope CreateEnvelope(
            string kind,
            string eventName,
            TelemetryCommandDescriptor command = null,
            string projectId = null,
            Dictionary<string, string> attributes = null,
            Dictionary<string, double> measurements = null,
            Activity activity = null,
            string severity = null)
        {
            return new TelemetryEnvelope
            {
                Kind = kind,
                EventName = eventName,
                TimestampUtc = DateTime.UtcNow,
                InstallId = _installState.InstallationId,
                SessionId = _sessionState.SessionId,
                ProcessId = _processId,
                ProjectId = projectId,
                RevitVersion = _revitVersion,
                PluginVersion = _pluginVersion,
                Severity = severity,
                Command = command?.RibbonCommandId,
                ActivityTraceId = activity?.TraceId.ToString(),
                ActivitySpanId = activity?.SpanId.ToString(),
                Attributes = attributes,
                Measurements = measurements
            };
        }

        /// <summary>
        /// Appends one serialized envelope plus a newline, so each queue file holds one JSON object
        /// per line.
        /// </summary>
        private void WriteEnvelope(TelemetryEnvelope envelope)
        {
            string targetPath = _paths.GetQueueFilePath(envelope.TimestampUtc);
            string targetFileName = Path.GetFileName(targetPath);
            // Serialization happens before either lock is taken, keeping the time spent holding
            // the mutex short.
            string payload = JsonConvert.SerializeObject(envelope) + Environment.NewLine;

            // The cross-process mutex is taken before the in-process lock, the same order every
            // writer here uses, so concurrent appends from several processes stay whole lines.
            ExecuteWithMutex(_queueWriteMutex, () =>
            {
                lock (_ioLock)
                {
                    string targetDirectory = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(targetDirectory))
                    {
                        Directory.CreateDirectory(targetDirectory);
                    }

                    File.AppendAllText(targetPath, payload, Utf8NoBom);

                    // When envelopes move to a different queue file, the session file is updated
                    // so a recovered session names its last queue file; it is skipped after
                    // shutdown or while the session file is absent, so a deleted file is never
                    // recreated.
                    if (!_isShutdown &&
                        File.Exists(_sessionStatePath) &&
                        !string.Equals(_sessionState.QueueFileName, targetFileName, StringComparison.Ordinal))
                    {
                        _sessionState.QueueFileName = targetFileName;
                        SaveJson(_sessionStatePath, _sessionState);
                    }
                }
            });
        }

        /// <summary>
        /// Overwrites the whole file with indented JSON, creating the parent folder first; the lock
        /// keeps writes from this process from interleaving.
        /// </summary>
        private void SaveJson<T>(string path, T value)
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented), Utf8NoBom);
            }
        }

        /// <summary>
        /// Returns null both for a missing file and for one that cannot be read or parsed, so
        /// callers treat a corrupt file like an absent one.
        /// </summary>
        private T LoadJson<T>(string path) where T : class
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Utf8NoBom));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a document into an anonymous project id: the trimmed path, or the trimmed title
        /// when the path is blank, is prefixed with the install salt and a "|" and hashed; null
        /// means no usable source.
        /// </summary>
        private string ResolveProjectId(Autodesk.Revit.DB.Document document)
        {
            if (document == null)
            {
                return null;
            }

            string projectSource = !string.IsNullOrWhiteSpace(document.PathName)
                ? document.PathName.Trim()
                : document.Title?.Trim();

            if (string.IsNullOrWhiteSpace(projectSource))
            {
                return null;
            }

            // The salt makes the same path hash differently on each installation, while repeated
            // opens on one installation yield the same id.
            return ComputeSha256(_installState.InstallationSalt + "|" + projectSource);
        }

        /// <summary>
        /// Two exceptions with the same full type name and message get the same fingerprint, so
        /// identical errors can be grouped without storing the message text.
        /// </summary>
        private string ComputeErrorFingerprint(Exception exception)
        {
            string seed = (exception.GetType().FullName ?? exception.GetType().Name) + "|" + (exception.Message ?? string.Empty);
            return ComputeSha256(seed);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and writes each of the 32 bytes as two lowercase hex
        /// digits, giving a 64-character string.
        /// </summary>
        private string ComputeSha256(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte currentByte in bytes)
                {
                    builder.Append(currentByte.ToString("x2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// The two version tags always come first and the extra tags follow in the given order; the
        /// command tag set, for example, has seven entries.
        /// </summary>
        private KeyValuePair<string, object>[] BuildCommonTags(params KeyValuePair<string, object>[] extraTags)
        {
            List<KeyValuePair<string, object>> tags =
            [
                new KeyValuePair<string, object>("plugin_version", _pluginVersion),
                new KeyValuePair<string, object>("revit_version", _revitVersion)
            ];

            tags.AddRange(extraTags);
            return tags.ToArray();
        }

        private KeyValuePair<string, object>[] BuildCommandTags(TelemetryCommandDescriptor descriptor, string projectId, string resultName)
        {
            return BuildCommonTags(
                new KeyValuePair<string, object>("command_id", descriptor.RibbonCommandId),
                new KeyValuePair<string, object>("tab", descriptor.TabTitle),
                new KeyValuePair<string, object>("panel", descriptor.PanelTitle),
                new KeyValuePair<string, object>("project_id", projectId ?? string.Empty),
                new KeyValuePair<string, object>("result", resultName));
        }

        private KeyValuePair<string, object>[] BuildDocumentTags(string projectId, string commandId)
        {
            return BuildCommonTags(
                new KeyValuePair<string, object>("project_id", projectId ?? string.Empty),
                new KeyValuePair<string, object>("command_id", commandId ?? string.Empty));
        }

        private KeyValuePair<string, object>[] BuildDocumentElementTags(string projectId, string commandId, string changeKind)
        {
            return BuildCommonTags(
                new KeyValuePair<string, object>("project_id", projectId ?? string.Empty),
                new KeyValuePair<string, object>("command_id", commandId ?? string.Empty),
                new KeyValuePair<string, object>("change_kind", changeKind));
        }

        /// <summary>
        /// Known results map to fixed lowercase names; any other value falls back to its enum name
        /// in lowercase.
        /// </summary>
        private static string ToResultName(Result result)
        {
            switch (result)
            {
                case Result.Failed:
                    return "failed";
                case Result.Succeeded:
                    return "succeeded";
                case Result.Cancelled:
                    return "cancelled";
                default:
                    return result.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reading StartTime can throw for processes whose details cannot be accessed; the fallback
        /// is the current UTC time.
        /// </summary>
        private static DateTime SafeGetProcessStartUtc(Process process)
        {
            try
            {
                return process.StartTime.ToUniversalTime();
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Creates the target folder and removes an existing target first, because File.Move here
        /// throws when the target already exists.
        /// </summary>
        private static void MoveFile(string sourcePath, string targetPath)
        {
            string targetDirectory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            File.Move(sourcePath, targetPath);
        }

        private static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Waits up to the shared timeout for the named mutex, runs the action and releases only a
        /// mutex that was actually acquired.
        /// </summary>
        private T ExecuteWithMutex<T>(Mutex mutex, Func<T> action)
        {
            bool mutexAcquired = false;

            try
            {
                try
                {
                    mutexAcquired = mutex.WaitOne(SharedStateLockTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still passes ownership to this thread, so it is treated
                    // as acquired and released in the finally block.
                    mutexAcquired = true;
                }

                if (!mutexAcquired)
                {
                    // Thrown inside the try, but with nothing acquired the finally block releases
                    // nothing.
                    throw new TimeoutException("Telemetry shared-state lock acquisition timed out.");
                }

                return action();
            }
            finally
            {
                if (mutexAcquired)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Adapts an Action to the generic overload by returning null.
        /// </summary>
        private void ExecuteWithMutex(Mutex mutex, Action action)
        {
            ExecuteWithMutex<object>(mutex, () =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Swallows every exception so timer callbacks and startup steps fail silently instead of
        /// propagating.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps exception logging so handlers for unhandled and unobserved exceptions can never
        /// raise a new exception themselves.
        /// </summary>
        private void SafeRecordProcessLevelException(string eventName, Exception exception, string severity)
        {
            try
            {
                RecordProcessLevelException(eventName, exception, severity);
            }
            catch (Exception)
            {
            }
        }
    }
}
