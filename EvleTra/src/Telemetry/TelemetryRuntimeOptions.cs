/*
 * Holds the telemetry settings used at runtime: folder and identity scope names, timing intervals,
 * retention, the upload target and the rules for upload requests. Properties are init-only, so a
 * configured instance cannot be reassigned after construction, and Default exposes one prebuilt
 * set of values.
 */
using System;
using System.Collections.Generic;

namespace EvleTra.Telemetry;

internal sealed class TelemetryRuntimeOptions
{
    public string ProductFolderName { get; init; } = string.Empty;

    public string SharedIdentityScopeName { get; init; } = string.Empty;

    /// <summary>
    /// Unset TimeSpan properties default to zero, unlike the string and policy properties, which
    /// start as empty strings or new objects.
    /// </summary>
    public TimeSpan UploadPreparationInterval { get; init; }

    public TimeSpan HeartbeatInterval { get; init; }

    public TimeSpan StaleSessionGracePeriod { get; init; }

    public TelemetryRetentionPolicy RetentionPolicy { get; init; } = new();

    public TelemetryUploadTarget UploadTarget { get; init; } = new();

    public TelemetryUploadSecurityPolicy UploadSecurityPolicy { get; init; } = new();

    /// <summary>
    /// Built once by CreateDefault when the type is initialized, so every caller reading Default
    /// gets the same instance, including the same list objects inside UploadSecurityPolicy.
    /// </summary>
    public static TelemetryRuntimeOptions Default { get; } = CreateDefault();

    private static TelemetryRuntimeOptions CreateDefault()
    {
        // The rate limits agree with each other: 30 minutes between requests allows 60 / 30 = 2
        // requests per hour, matching MaxRequestsPerHour. MaxBatchBytes is 512 * 1024 * 1024 =
        // 536,870,912 bytes (512 MiB), and it is computed in long arithmetic because of the L
        // suffix.
        return new TelemetryRuntimeOptions
        {
            ProductFolderName = "CALVOVIA",
            SharedIdentityScopeName = "shared-user-profile-v1",
            UploadPreparationInterval = TimeSpan.FromMinutes(30),
            HeartbeatInterval = TimeSpan.FromMinutes(5),
            StaleSessionGracePeriod = TimeSpan.FromMinutes(15),
            RetentionPolicy = new TelemetryRetentionPolicy
            {
                QueueRetentionDays = 180,
                UploadPlanRetentionDays = 180,
                SessionArchiveRetentionDays = 180
            },
            UploadTarget = new TelemetryUploadTarget
            {
                Bucket = "TODO-SYNONIX-TELEMETRY-S3-BUCKET",
                ObjectPrefix = "synonix-hub/telemetry/"
            },
            UploadSecurityPolicy = new TelemetryUploadSecurityPolicy
            {
                AllowOnlyHttps = true,
                AllowRedirects = false,
                RequireAwsSigV4 = true,
                RequirePresignedRequests = true,
                AllowArbitraryEndpointOverride = false,
                RequireServerSideEncryption = true,
                RequirePayloadChecksum = true,
                AllowedHostSuffixes = new List<string> { "amazonaws.com" },
                AllowedBuckets = new List<string> { "TODO-SYNONIX-TELEMETRY-S3-BUCKET" },
                AllowedPrefixes = new List<string> { "synonix-hub/telemetry/" },
                AllowedContentTypes = new List<string> { "application/x-ndjson", "application/json" },
                PrefixShardCount = 32,
                StableClientSpreadWindowMinutes = 30,
                MaxBatchFiles = 1,
                MaxBatchBytes = 512L * 1024 * 1024,
                MinMinutesBetweenRequests = 30,
                MaxRequestsPerHour = 2,
                MaxRetryAttempts = 3,
                InitialRetryDelaySeconds = 30,
                HttpTimeoutSeconds = 15
            }
        };
    }
}
