/*
 * Builds the on-disk layout for telemetry under the user's local application data folder and
 * creates it. A shared folder holds state common to all products, and a per-product folder holds
 * the queue, upload plans and session state. The constructor computes every path from the options
 * and then creates the directories. The path helpers only build names and do not check whether the
 * files exist.
 */
using System;
using System.IO;

namespace EvleTra.Telemetry;

internal sealed class TelemetryStoragePaths
{
    public TelemetryStoragePaths(TelemetryRuntimeOptions options)
    {
        VendorRootDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SYNONIX",
            "RevitTelemetry");

        SharedRootDirectory = Path.Combine(VendorRootDirectory, "shared");
        // If ProductFolderName is empty, Path.Combine returns VendorRootDirectory unchanged, so
        // the product folders sit directly under the vendor root.
        ProductRootDirectory = Path.Combine(VendorRootDirectory, options.ProductFolderName);
        QueueDirectory = Path.Combine(ProductRootDirectory, "queue");
        UploadPlanDirectory = Path.Combine(ProductRootDirectory, "upload-plans");
        StateDirectory = Path.Combine(ProductRootDirectory, "state");
        SessionDirectory = Path.Combine(StateDirectory, "sessions");
        ActiveSessionDirectory = Path.Combine(SessionDirectory, "active");
        ClosedSessionDirectory = Path.Combine(SessionDirectory, "closed");
        RecoveredSessionDirectory = Path.Combine(SessionDirectory, "recovered");
        // Installation state lives in the shared folder, so every product folder under the same
        // vendor root uses one installation.json, while upload-state.json is kept per product.
        InstallStatePath = Path.Combine(SharedRootDirectory, "installation.json");
        UploadStatePath = Path.Combine(StateDirectory, "upload-state.json");

        // Directory.CreateDirectory does nothing for a folder that already exists and also creates
        // any missing parents. Because of this, building the object is repeatable, but it touches
        // the disk and can throw on I/O or permission errors.
        Directory.CreateDirectory(VendorRootDirectory);
        Directory.CreateDirectory(SharedRootDirectory);
        Directory.CreateDirectory(ProductRootDirectory);
        Directory.CreateDirectory(QueueDirectory);
        Directory.CreateDirectory(UploadPlanDirectory);
        Directory.CreateDirectory(StateDirectory);
        Directory.CreateDirectory(SessionDirectory);
        Directory.CreateDirectory(ActiveSessionDirectory);
        Directory.CreateDirectory(ClosedSessionDirectory);
        Directory.CreateDirectory(RecoveredSessionDirectory);
    }

    public string VendorRootDirectory { get; }

    public string SharedRootDirectory { get; }

    public string ProductRootDirectory { get; }

    public string QueueDirectory { get; }

    public string UploadPlanDirectory { get; }

    public string StateDirectory { get; }

    public string SessionDirectory { get; }

    public string ActiveSessionDirectory { get; }

    public string ClosedSessionDirectory { get; }

    public string RecoveredSessionDirectory { get; }

    public string InstallStatePath { get; }

    public string UploadStatePath { get; }

    /// <summary>
    /// Gives one queue file per calendar month, named by the four-digit year and two-digit month,
    /// so all timestamps within a month append to the same file. DateTime.Kind is not checked, so
    /// the value is formatted exactly as given.
    /// </summary>
    public string GetQueueFilePath(DateTime utcNow)
    {
        return Path.Combine(QueueDirectory, $"telemetry-{utcNow:yyyyMM}.jsonl");
    }

    /// <summary>
    /// All three session helpers produce the same file name in different state folders, so a
    /// session keeps its name when its file moves between active, closed and recovered.
    /// </summary>
    public string GetActiveSessionPath(string sessionId)
    {
        return Path.Combine(ActiveSessionDirectory, $"session-{sessionId}.json");
    }

    public string GetClosedSessionPath(string sessionId)
    {
        return Path.Combine(ClosedSessionDirectory, $"session-{sessionId}.json");
    }

    public string GetRecoveredSessionPath(string sessionId)
    {
        return Path.Combine(RecoveredSessionDirectory, $"session-{sessionId}.json");
    }
}
