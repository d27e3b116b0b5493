/*
 * Carries one command run from its start to the runtime's CompleteCommand. The constructor keeps
 * what TelemetryRuntime captured when the run began (project, previous context, activity, CPU
 * time, working set), and the stopwatch starts with the object. Dispose hands all of this back to
 * the runtime, together with the elapsed time and the recorded outcome. SetResult and SetException
 * only overwrite fields, so the last call before Dispose decides what is reported.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace EvleTra.Telemetry;

/// <summary>
/// One command run, begun by TelemetryRuntime.BeginCommand. The command reports its result or
/// exception; Dispose completes the run once, with Succeeded when nothing was reported.
/// </summary>
public sealed class TelemetryCommandScope : IDisposable
{
    private readonly TelemetryRuntime _runtime;
    private readonly TelemetryCommandDescriptor _descriptor;
    private readonly string _projectId;
    private readonly ActiveCommandContext _previousContext;
    private readonly Activity _activity;
    private readonly TimeSpan _cpuStart;
    private readonly long _workingSetStart;
    /// <summary>
    /// Started when the scope is constructed, so the reported time spans from creation to the first
    /// Dispose.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private Result _result = Result.Succeeded;
    private Exception? _exception;
    private bool _completed;

    internal TelemetryCommandScope(
        TelemetryRuntime runtime,
        TelemetryCommandDescriptor descriptor,
        string projectId,
        ActiveCommandContext previousContext,
        Activity activity,
        TimeSpan cpuStart,
        long workingSetStart)
    {
        _runtime = runtime;
        _descriptor = descriptor;
        _projectId = projectId;
        _previousContext = previousContext;
        _activity = activity;
        _cpuStart = cpuStart;
        _workingSetStart = workingSetStart;
    }

    public void SetResult(Result result)
    {
        _result = result;
    }

    public void SetException(Exception exception)
    {
        _exception = exception;
        _result = Result.Failed;
    }

    public void Dispose()
    {
        if (_completed)
        {
            return;
        }

        // Set before CompleteCommand is called, so a repeated Dispose returns early even when that
        // call throws.
        _completed = true;
        _runtime.CompleteCommand(
            _descriptor,
            _projectId,
            _previousContext,
            _activity,
            _result,
            _exception,
            _stopwatch.Elapsed,
            _cpuStart,
            _workingSetStart);
    }
}
