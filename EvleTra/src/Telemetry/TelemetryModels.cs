/*
 * Plain data shapes that Newtonsoft.Json maps to snake_case keys through JsonProperty: one
 * telemetry event envelope, per-install state, per-session state, upload bookkeeping, and a
 * prepared upload plan. The plan nests a target, a security policy, a retention policy and a list
 * of pending file descriptors. None of these classes validate, clamp or enforce anything; they
 * only carry values. A property that is absent from the incoming JSON keeps its initializer
 * default. Renaming a JsonProperty string changes the persisted key and breaks reading of data
 * written earlier.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvleTra.Telemetry;

/// <summary>
/// One event record. Required text fields default to an empty string, so they never serialize as
/// null when left unset; only ProjectId, Severity, Command and the two activity ids can be null.
/// </summary>
internal sealed class TelemetryEnvelope
{
    /// <summary>
    /// A newly constructed envelope reports schema version 2 unless a caller overwrites it.
    /// </summary>
    [JsonProperty("schema_version")]
    public int SchemaVersion { get; set; } = 2;

    [JsonProperty("timestamp_utc")]
    public DateTime TimestampUtc { get; set; }

    [JsonProperty("process_id")]
    public int ProcessId { get; set; }

    [JsonProperty("project_id")]
    public string? ProjectId { get; set; }

    [JsonProperty("severity")]
    public string? Severity { get; set; }

    [JsonProperty("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonProperty("event_name")]
    public string EventName { get; set; } = string.Empty;

    [JsonProperty("install_id")]
    public string InstallId { get; set; } = string.Empty;

    [JsonProperty("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonProperty("command")]
    public string? Command { get; set; }

    [JsonProperty("revit_version")]
    public string RevitVersion { get; set; } = string.Empty;

    [JsonProperty("plugin_version")]
    public string PluginVersion { get; set; } = string.Empty;

    [JsonProperty("activity_trace_id")]
    public string? ActivityTraceId { get; set; }

    [JsonProperty("activity_span_id")]
    public string? ActivitySpanId { get; set; }

    /// <summary>
    /// Dictionaries created here use ordinal keys, so "Duration" and "duration" are separate
    /// entries. Measurements holds double values only.
    /// </summary>
    [JsonProperty("attributes")]
    public Dictionary<string, string> Attributes { get; set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    [JsonProperty("measurements")]
    public Dictionary<string, double> Measurements { get; set; } =
        new Dictionary<string, double>(StringComparer.Ordinal);
}

/// <summary>
/// Properties named with Utc are plain DateTime values; nothing here converts them or checks their
/// Kind.
/// </summary>
internal sealed class TelemetryInstallState
{
    [JsonProperty("installation_id")]
    public string InstallationId { get; set; } = string.Empty;

    [JsonProperty("installation_salt")]
    public string InstallationSalt { get; set; } = string.Empty;

    [JsonProperty("created_at_utc")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonProperty("scope")]
    public string Scope { get; set; } = string.Empty;
}

/// <summary>
/// The DateTime fields that are not nullable default to DateTime.MinValue, which is 0001-01-01,
/// when never assigned.
/// </summary>
internal sealed class TelemetrySessionState
{
    [JsonProperty("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonProperty("process_id")]
    public int ProcessId { get; set; }

    [JsonProperty("process_started_at_utc")]
    public DateTime ProcessStartedAtUtc { get; set; }

    [JsonProperty("revit_version")]
    public string RevitVersion { get; set; } = string.Empty;

    [JsonProperty("plugin_version")]
    public string PluginVersion { get; set; } = string.Empty;

    [JsonProperty("queue_file_name")]
    public string QueueFileName { get; set; } = string.Empty;

    [JsonProperty("started_at_utc")]
    public DateTime StartedAtUtc { get; set; }

    [JsonProperty("last_heartbeat_utc")]
    public DateTime LastHeartbeatUtc { get; set; }

    /// <summary>
    /// ClosedAtUtc is nullable, unlike the other timestamps, so an unset value serializes as null
    /// instead of MinValue.
    /// </summary>
    [JsonProperty("closed_at_utc")]
    public DateTime? ClosedAtUtc { get; set; }

    [JsonProperty("is_active")]
    public bool IsActive { get; set; }
}

/// <summary>
/// Every field but the list is nullable or zero, so a fresh instance describes a state in which
/// nothing has been prepared yet.
/// </summary>
internal sealed class TelemetryUploadState
{
    [JsonProperty("last_plan_created_at_utc")]
    public DateTime? LastPlanCreatedAtUtc { get; set; }

    [JsonProperty("hourly_window_started_at_utc")]
    public DateTime? HourlyWindowStartedAtUtc { get; set; }

    /// <summary>
    /// The count is stored next to its window start; whatever resets one must reset the other for
    /// the count to stay meaningful.
    /// </summary>
    [JsonProperty("requests_prepared_in_window")]
    public int RequestsPreparedInWindow { get; set; }

    [JsonProperty("last_prepared_request_id")]
    public string? LastPreparedRequestId { get; set; }

    /// <summary>
    /// These three fields hold the same file name, write time and size triple that a
    /// TelemetryPreparedQueueRevision stores for each entry in PreparedQueueFiles.
    /// </summary>
    [JsonProperty("last_prepared_queue_file_name")]
    public string? LastPreparedQueueFileName { get; set; }

    [JsonProperty("last_prepared_queue_last_write_utc")]
    public DateTime? LastPreparedQueueLastWriteUtc { get; set; }

    [JsonProperty("last_prepared_queue_size_bytes")]
    public long? LastPreparedQueueSizeBytes { get; set; }

    [JsonProperty("prepared_queue_files")]
    public List<TelemetryPreparedQueueRevision> PreparedQueueFiles { get; set; } =
        new List<TelemetryPreparedQueueRevision>();
}

/// <summary>
/// Identifies one revision of a queue file by name, last write time and byte size. The same name
/// with a different size or write time is a different revision.
/// </summary>
internal sealed class TelemetryPreparedQueueRevision
{
    [JsonProperty("file_name")]
    public string FileName { get; set; } = string.Empty;

    [JsonProperty("last_write_utc")]
    public DateTime LastWriteUtc { get; set; }

    [JsonProperty("size_bytes")]
    public long SizeBytes { get; set; }
}

/// <summary>
/// Target, SecurityPolicy, RetentionPolicy and PendingFiles are initialized, so a newly constructed
/// plan has no null members unless a caller assigns null.
/// </summary>
internal sealed class TelemetryPreparedUploadPlan
{
    [JsonProperty("request_id")]
    public string RequestId { get; set; } = string.Empty;

    [JsonProperty("created_at_utc")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonProperty("scheduled_not_before_utc")]
    public DateTime ScheduledNotBeforeUtc { get; set; }

    [JsonProperty("trigger")]
    public string Trigger { get; set; } = string.Empty;

    [JsonProperty("transport_mode")]
    public string TransportMode { get; set; } = string.Empty;

    [JsonProperty("transport_enabled")]
    public bool TransportEnabled { get; set; }

    [JsonProperty("dispatch_status")]
    public string DispatchStatus { get; set; } = string.Empty;

    [JsonProperty("install_id")]
    public string InstallId { get; set; } = string.Empty;

    [JsonProperty("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonProperty("client_shard")]
    public string ClientShard { get; set; } = string.Empty;

    /// <summary>
    /// PendingBytes is stored separately and is not computed from PendingFiles; keeping it equal to
    /// the sum of their SizeBytes is up to whoever fills the plan.
    /// </summary>
    [JsonProperty("pending_bytes")]
    public long PendingBytes { get; set; }

    [JsonProperty("target")]
    public TelemetryUploadTarget Target { get; set; } = new TelemetryUploadTarget();

    [JsonProperty("security_policy")]
    public TelemetryUploadSecurityPolicy SecurityPolicy { get; set; } = new TelemetryUploadSecurityPolicy();

    [JsonProperty("retention_policy")]
    public TelemetryRetentionPolicy RetentionPolicy { get; set; } = new TelemetryRetentionPolicy();

    [JsonProperty("pending_files")]
    public List<TelemetryUploadFileDescriptor> PendingFiles { get; set; } = new List<TelemetryUploadFileDescriptor>();

    [JsonProperty("notes")]
    public string Notes { get; set; } = string.Empty;
}

internal sealed class TelemetryUploadTarget
{
    [JsonProperty("bucket")]
    public string Bucket { get; set; } = string.Empty;

    [JsonProperty("object_prefix")]
    public string ObjectPrefix { get; set; } = string.Empty;
}

internal sealed class TelemetryUploadFileDescriptor
{
    [JsonProperty("file_name")]
    public string FileName { get; set; } = string.Empty;

    [JsonProperty("relative_path")]
    public string RelativePath { get; set; } = string.Empty;

    [JsonProperty("target_object_key")]
    public string TargetObjectKey { get; set; } = string.Empty;

    [JsonProperty("last_write_utc")]
    public DateTime LastWriteUtc { get; set; }

    [JsonProperty("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonProperty("content_type")]
    public string ContentType { get; set; } = string.Empty;

    [JsonProperty("queue_period")]
    public string QueuePeriod { get; set; } = string.Empty;
}

/// <summary>
/// A new instance has every flag false, every numeric limit zero and every allow-list empty.
/// Working values must be assigned or deserialized.
/// </summary>
internal sealed class TelemetryUploadSecurityPolicy
{
    [JsonProperty("allow_only_https")]
    public bool AllowOnlyHttps { get; set; }

    [JsonProperty("allow_redirects")]
    public bool AllowRedirects { get; set; }

    [JsonProperty("require_aws_sigv4")]
    public bool RequireAwsSigV4 { get; set; }

    [JsonProperty("require_presigned_requests")]
    public bool RequirePresignedRequests { get; set; }

    [JsonProperty("allow_arbitrary_endpoint_override")]
    public bool AllowArbitraryEndpointOverride { get; set; }

    [JsonProperty("require_server_side_encryption")]
    public bool RequireServerSideEncryption { get; set; }

    [JsonProperty("require_payload_checksum")]
    public bool RequirePayloadChecksum { get; set; }

    /// <summary>
    /// These limits are plain int and long values with no range checks here, so zero or negative
    /// values pass through unchanged.
    /// </summary>
    [JsonProperty("prefix_shard_count")]
    public int PrefixShardCount { get; set; }

    [JsonProperty("stable_client_spread_window_minutes")]
    public int StableClientSpreadWindowMinutes { get; set; }

    [JsonProperty("max_batch_files")]
    public int MaxBatchFiles { get; set; }

    [JsonProperty("max_batch_bytes")]
    public long MaxBatchBytes { get; set; }

    [JsonProperty("min_minutes_between_requests")]
    public int MinMinutesBetweenRequests { get; set; }

    [JsonProperty("max_requests_per_hour")]
    public int MaxRequestsPerHour { get; set; }

    [JsonProperty("max_retry_attempts")]
    public int MaxRetryAttempts { get; set; }

    [JsonProperty("initial_retry_delay_seconds")]
    public int InitialRetryDelaySeconds { get; set; }

    [JsonProperty("http_timeout_seconds")]
    public int HttpTimeoutSeconds { get; set; }

    /// <summary>
    /// Each allow-list starts as an empty list rather than null, so callers can enumerate it
    /// without a null check.
    /// </summary>
    [JsonProperty("allowed_host_suffixes")]
    public List<string> AllowedHostSuffixes { get; set; } = new List<string>();

    [JsonProperty("allowed_buckets")]
    public List<string> AllowedBuckets { get; set; } = new List<string>();

    [JsonProperty("allowed_prefixes")]
    public List<string> AllowedPrefixes { get; set; } = new List<string>();

    [JsonProperty("allowed_content_types")]
    public List<string> AllowedContentTypes { get; set; } = new List<string>();
}

/// <summary>
/// All three retention periods default to zero days when never assigned.
/// </summary>
internal sealed class TelemetryRetentionPolicy
{
    [JsonProperty("queue_retention_days")]
    public int QueueRetentionDays { get; set; }

    [JsonProperty("upload_plan_retention_days")]
    public int UploadPlanRetentionDays { get; set; }

    [JsonProperty("session_archive_retention_days")]
    public int SessionArchiveRetentionDays { get; set; }
}
