/*
 * Picks one closed monthly telemetry queue file and builds a plan describing where and when it
 * would be uploaded, without sending anything. Prepare validates the configured bucket, prefix and
 * policy, asks SelectNextFile for the oldest eligible file, and derives a hashed shard, an
 * install-specific object path and a staggered not-before time from the installation id.
 * CanPrepareAt gates preparation on a minimum interval and an hourly request cap, both read from
 * the shared TelemetryUploadState. Prepare never changes that state; only RegisterPlanPrepared
 * advances the hourly counter and records the file revision, which later SelectNextFile calls then
 * skip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleTra.Telemetry;

internal sealed class TelemetryUploadPlanner
{
    /// <summary>
    /// Applied to already normalized prefixes; there is no IgnoreCase here, so a prefix with
    /// uppercase letters is rejected.
    /// </summary>
    private static readonly Regex SafePrefixRegex = new("^[a-z0-9/._-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An install id of exactly 32 hex digits goes into the object path as-is (lowercased); any
    /// other id is replaced by its SHA-256 hex digest.
    /// </summary>
    private static readonly Regex SafeClientIdRegex = new("^[a-f0-9]{32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches names such as telemetry-202403.jsonl; only the year and month groups are read.
    /// </summary>
    private static readonly Regex MonthlyQueueFileRegex = new(
        @"^telemetry-(?<year>\d{4})(?<month>\d{2})\.jsonl$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches older per-session names such as telemetry-20240315-ab12.jsonl; the day digits are
    /// matched but not captured, so this file maps to March 2024, the same period as the monthly
    /// name.
    /// </summary>
    private static readonly Regex LegacyQueueFileRegex = new(
        @"^telemetry-(?<year>\d{4})(?<month>\d{2})\d{2}-(?<session>[a-f0-9]+)\.jsonl$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly TelemetryRuntimeOptions _options;

    public TelemetryUploadPlanner(TelemetryRuntimeOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Returns null when no file qualifies and throws InvalidOperationException when the target or
    /// policy fails validation. It does not check the interval or the hourly cap, so callers gate
    /// it with CanPrepareAt.
    /// </summary>
    public TelemetryPreparedUploadPlan? Prepare(
        string trigger,
        TelemetryInstallState installState,
        TelemetrySessionState sessionState,
        TelemetryUploadState uploadState,
        IEnumerable<FileInfo> availableFiles)
    {
        // Validation runs before any file is chosen, so no plan is ever built against a bucket or
        // prefix outside the allowlists.
        ValidateTarget(_options.UploadTarget, _options.UploadSecurityPolicy);

        var nowUtc = DateTime.UtcNow;
        var candidate = SelectNextFile(nowUtc, availableFiles, uploadState);
        if (candidate is null)
        {
            return null;
        }

        // SelectNextFile only returns files whose name yields a period, so this repeats the same
        // regex match just to get the date.
        var queuePeriodStartUtc = GetQueuePeriodStartUtc(candidate)
            ?? throw new InvalidOperationException($"Queue file '{candidate.Name}' does not expose a supported telemetry period.");
        var queuePeriod = queuePeriodStartUtc.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var clientShard = BuildClientShard(installState.InstallationId, _options.UploadSecurityPolicy.PrefixShardCount);
        // Passing the current time gives this install's fixed slot at or after now.
        var scheduledNotBeforeUtc = GetStablePlanningTime(nowUtc, installState.InstallationId);
        // With prefix telemetry, shard 07 and a March 2024 file, the key becomes
        // telemetry/shard-07/2024/03/install-<id>/telemetry-202403.jsonl.
        var targetPrefix = BuildClientObjectPrefix(
            BuildTargetPrefix(_options.UploadTarget.ObjectPrefix, clientShard, queuePeriodStartUtc),
            installState.InstallationId);

        var pendingFile = new TelemetryUploadFileDescriptor
        {
            FileName = candidate.Name,
            RelativePath = $"queue/{candidate.Name}",
            TargetObjectKey = $"{targetPrefix}{candidate.Name}",
            ContentType = _options.UploadSecurityPolicy.AllowedContentTypes.First(),
            SizeBytes = candidate.Length,
            LastWriteUtc = candidate.LastWriteTimeUtc,
            QueuePeriod = queuePeriod
        };

        // The policies are cloned into new objects and lists, so later edits to the runtime
        // options do not alter a plan already built.
        return new TelemetryPreparedUploadPlan
        {
            RequestId = Guid.NewGuid().ToString("N"),
            CreatedAtUtc = nowUtc,
            ScheduledNotBeforeUtc = scheduledNotBeforeUtc,
            Trigger = trigger,
            TransportEnabled = false,
            TransportMode = "aws-s3-presigned-put-disabled",
            DispatchStatus = "plan_prepared_only",
            InstallId = installState.InstallationId,
            SessionId = sessionState.SessionId,
            ClientShard = clientShard,
            Target = new TelemetryUploadTarget
            {
                Bucket = _options.UploadTarget.Bucket,
                ObjectPrefix = targetPrefix
            },
            SecurityPolicy = CloneSecurityPolicy(_options.UploadSecurityPolicy),
            RetentionPolicy = CloneRetentionPolicy(_options.RetentionPolicy),
            PendingFiles = new List<TelemetryUploadFileDescriptor> { pendingFile },
            PendingBytes = pendingFile.SizeBytes,
            Notes = "Explicit future S3 seam. Upload plans contain exactly one closed monthly telemetry file, use a deterministic client shard and install-specific object prefix, and stagger future dispatch attempts to reduce herd effects against the S3 ingress path."
        };
    }

    /// <summary>
    /// Returns false when the hourly cap is zero or less, when no file qualifies, or before this
    /// install's next eligible time. It does not run ValidateTarget, so true does not promise that
    /// Prepare will succeed.
    /// </summary>
    public bool CanPrepareAt(DateTime utcNow, TelemetryInstallState installState, TelemetryUploadState uploadState, IEnumerable<FileInfo> availableFiles)
    {
        if (_options.UploadSecurityPolicy.MaxRequestsPerHour <= 0)
        {
            return false;
        }

        var candidate = SelectNextFile(utcNow, availableFiles, uploadState);
        if (candidate is null)
        {
            return false;
        }

        // A plan is blocked until the last plan time plus the minimum interval, moved to this
        // install's fixed offset. With no earlier plan, one may be prepared at once.
        var earliestEligibleUtc = GetNextEligiblePreparationTime(utcNow, installState, uploadState);
        if (utcNow < earliestEligibleUtc)
        {
            return false;
        }

        // A stored window start other than the current hour means the stored count is stale, so it
        // is treated as zero.
        var windowStartUtc = GetHourWindowStartUtc(utcNow);
        if (uploadState.HourlyWindowStartedAtUtc != windowStartUtc)
        {
            return true;
        }

        return uploadState.RequestsPreparedInWindow < _options.UploadSecurityPolicy.MaxRequestsPerHour;
    }

    /// <summary>
    /// The hourly window is rolled from the plan's creation time, not the current clock. With
    /// rememberPreparedFile false only the timing and the counter change, so the same file stays
    /// eligible for the next plan.
    /// </summary>
    public void RegisterPlanPrepared(TelemetryPreparedUploadPlan plan, TelemetryUploadState uploadState, bool rememberPreparedFile)
    {
        var windowStartUtc = GetHourWindowStartUtc(plan.CreatedAtUtc);
        if (uploadState.HourlyWindowStartedAtUtc != windowStartUtc)
        {
            uploadState.HourlyWindowStartedAtUtc = windowStartUtc;
            uploadState.RequestsPreparedInWindow = 0;
        }

        uploadState.LastPlanCreatedAtUtc = plan.CreatedAtUtc;
        uploadState.LastPreparedRequestId = plan.RequestId;
        uploadState.RequestsPreparedInWindow++;

        if (!rememberPreparedFile)
        {
            return;
        }

        // Plans from Prepare hold exactly one file; an empty list leaves only the counters
        // updated.
        var queuedFile = plan.PendingFiles.FirstOrDefault();
        if (queuedFile is null)
        {
            return;
        }

        // These single-file fields are also read by WasAlreadyPrepared after the list lookup.
        uploadState.LastPreparedQueueFileName = queuedFile.FileName;
        uploadState.LastPreparedQueueLastWriteUtc = queuedFile.LastWriteUtc;
        uploadState.LastPreparedQueueSizeBytes = queuedFile.SizeBytes;

        // One entry per file name, matched case-insensitively. Overwriting the revision in place
        // means a file rewritten after preparation, with a new time or size, no longer matches and
        // becomes eligible again.
        var existing = uploadState.PreparedQueueFiles.FirstOrDefault(item =>
            string.Equals(item.FileName, queuedFile.FileName, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            uploadState.PreparedQueueFiles.Add(new TelemetryPreparedQueueRevision
            {
                FileName = queuedFile.FileName,
                LastWriteUtc = queuedFile.LastWriteUtc,
                SizeBytes = queuedFile.SizeBytes
            });
        }
        else
        {
            existing.LastWriteUtc = queuedFile.LastWriteUtc;
            existing.SizeBytes = queuedFile.SizeBytes;
        }
    }

    /// <summary>
    /// Keeps files that exist, are non-empty, are no larger than MaxBatchBytes, carry a supported
    /// name and belong to a month strictly before the current UTC month, and were not already
    /// prepared. Example: on 2024-04-10 telemetry-202403.jsonl qualifies, but
    /// telemetry-202404.jsonl does not. Ties go to the older period, then the earlier write time,
    /// then the name.
    /// </summary>
    private FileInfo? SelectNextFile(DateTime utcNow, IEnumerable<FileInfo> files, TelemetryUploadState uploadState)
    {
        var currentPeriodStartUtc = new DateTime(utcNow.Year, utcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        return files
            .Where(file => file.Exists && file.Length > 0 && file.Length <= _options.UploadSecurityPolicy.MaxBatchBytes)
            .Select(file => new
            {
                File = file,
                QueuePeriodStartUtc = GetQueuePeriodStartUtc(file)
            })
            .Where(candidate => candidate.QueuePeriodStartUtc.HasValue && candidate.QueuePeriodStartUtc.Value < currentPeriodStartUtc)
            .Where(candidate => !WasAlreadyPrepared(candidate.File, uploadState))
            .OrderBy(candidate => candidate.QueuePeriodStartUtc!.Value)
            .ThenBy(candidate => candidate.File.LastWriteTimeUtc)
            .ThenBy(candidate => candidate.File.Name, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => candidate.File)
            .FirstOrDefault();
    }

    /// <summary>
    /// A file counts as prepared when its name, last write time and length all match a recorded
    /// revision, or else match the separate last-prepared fields. A null state means nothing was
    /// prepared.
    /// </summary>
    private static bool WasAlreadyPrepared(FileInfo file, TelemetryUploadState uploadState)
    {
        if (uploadState is null)
        {
            return false;
        }

        if (uploadState.PreparedQueueFiles.Any(item => MatchesPreparedRevision(file, item)))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(uploadState.LastPreparedQueueFileName))
        {
            return false;
        }

        if (!string.Equals(uploadState.LastPreparedQueueFileName, file.Name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Without both a time and a size the last-prepared record cannot confirm the same
        // revision, so the file counts as new.
        if (uploadState.LastPreparedQueueLastWriteUtc is null || uploadState.LastPreparedQueueSizeBytes is null)
        {
            return false;
        }

        return uploadState.LastPreparedQueueLastWriteUtc.Value == file.LastWriteTimeUtc
            && uploadState.LastPreparedQueueSizeBytes.Value == file.Length;
    }

    private static bool MatchesPreparedRevision(FileInfo file, TelemetryPreparedQueueRevision revision)
    {
        return string.Equals(revision.FileName, file.Name, StringComparison.OrdinalIgnoreCase)
            && revision.LastWriteUtc == file.LastWriteTimeUtc
            && revision.SizeBytes == file.Length;
    }

    /// <summary>
    /// With no earlier plan the result is now, so the interval check passes at once; otherwise the
    /// last plan time plus the interval is moved to this install's slot.
    /// </summary>
    private DateTime GetNextEligiblePreparationTime(DateTime utcNow, TelemetryInstallState installState, TelemetryUploadState uploadState)
    {
        var interval = GetMinimumPreparationInterval();
        if (!uploadState.LastPlanCreatedAtUtc.HasValue)
        {
            return utcNow;
        }

        return GetStablePlanningTime(uploadState.LastPlanCreatedAtUtc.Value + interval, installState.InstallationId);
    }

    /// <summary>
    /// Example: 60-minute interval, 15-minute spread window, earliest 10:40, hash offset 7. The
    /// anchor is 10:00 and 10:07 is earlier than 10:40, so the result is 11:07. The offset is below
    /// the interval length, so the result always falls within the next interval. A zero interval
    /// gives an offset of 0 and returns earliestUtc unchanged.
    /// </summary>
    private DateTime GetStablePlanningTime(DateTime earliestUtc, string installId)
    {
        var interval = GetMinimumPreparationInterval();
        var intervalMinutes = Math.Max(1, (int)Math.Ceiling(interval.TotalMinutes));
        var offsetWindowMinutes = Math.Max(1, Math.Min(_options.UploadSecurityPolicy.StableClientSpreadWindowMinutes, intervalMinutes));
        var anchor = AlignDownToInterval(earliestUtc, interval);
        var offsetMinutes = GetStableNumber(installId, offsetWindowMinutes);
        var candidate = anchor.AddMinutes(offsetMinutes);

        if (candidate < earliestUtc)
        {
            candidate = anchor.Add(interval).AddMinutes(offsetMinutes);
        }

        return candidate;
    }

    /// <summary>
    /// The stricter of the policy's minute gap and the configured preparation interval wins.
    /// </summary>
    private TimeSpan GetMinimumPreparationInterval()
    {
        var policyInterval = TimeSpan.FromMinutes(_options.UploadSecurityPolicy.MinMinutesBetweenRequests);
        return policyInterval > _options.UploadPreparationInterval
            ? policyInterval
            : _options.UploadPreparationInterval;
    }

    /// <summary>
    /// Alignment counts from DateTime tick zero rather than from midnight; the result is marked Utc
    /// whatever the input's kind.
    /// </summary>
    private static DateTime AlignDownToInterval(DateTime utcTime, TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            return utcTime;
        }

        var intervalTicks = interval.Ticks;
        return new DateTime(utcTime.Ticks - (utcTime.Ticks % intervalTicks), DateTimeKind.Utc);
    }

    private static DateTime GetHourWindowStartUtc(DateTime utcNow)
    {
        return new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// The monthly pattern is tried first; names matching neither return null and are skipped by
    /// SelectNextFile.
    /// </summary>
    private static DateTime? GetQueuePeriodStartUtc(FileInfo file)
    {
        var monthlyMatch = MonthlyQueueFileRegex.Match(file.Name);
        if (monthlyMatch.Success)
        {
            return BuildPeriodStart(monthlyMatch);
        }

        var legacyMatch = LegacyQueueFileRegex.Match(file.Name);
        if (legacyMatch.Success)
        {
            return BuildPeriodStart(legacyMatch);
        }

        return null;
    }

    /// <summary>
    /// A name such as telemetry-202413.jsonl passes the regex but makes the DateTime constructor
    /// throw ArgumentOutOfRangeException, which surfaces through SelectNextFile.
    /// </summary>
    private static DateTime BuildPeriodStart(Match match)
    {
        var year = int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture);
        var month = int.Parse(match.Groups["month"].Value, CultureInfo.InvariantCulture);
        return new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// NormalizePrefix ends with a slash, so telemetry becomes telemetry/shard-07/2024/03/.
    /// </summary>
    private static string BuildTargetPrefix(string objectPrefix, string clientShard, DateTime queuePeriodStartUtc)
    {
        return $"{NormalizePrefix(objectPrefix)}shard-{clientShard}/{queuePeriodStartUtc:yyyy/MM}/";
    }

    private static string BuildClientObjectPrefix(string targetPrefix, string installId)
    {
        var installSegment = SafeClientIdRegex.IsMatch(installId)
            ? installId.ToLowerInvariant()
            : ComputeSha256(installId);
        return $"{targetPrefix}install-{installSegment}/";
    }

    /// <summary>
    /// Width is at least two digits, or the digit count of the highest shard number: 100 shards
    /// give 07, and 1000 shards give 042. A count of zero or less is treated as 1, giving 00.
    /// </summary>
    private static string BuildClientShard(string installId, int shardCount)
    {
        var safeShardCount = Math.Max(1, shardCount);
        var shardNumber = GetStableNumber(installId, safeShardCount);
        var width = Math.Max(2, (safeShardCount - 1).ToString(CultureInfo.InvariantCulture).Length);
        return shardNumber.ToString($"D{width}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the first four bytes of the SHA-256 of the UTF-8 seed as an unsigned integer in
    /// machine byte order, then reduces it by the modulo, so the same id always gets the same
    /// number on the same platform. A modulo of 1 or less returns 0 without hashing.
    /// </summary>
    private static int GetStableNumber(string seed, int modulo)
    {
        if (modulo <= 1)
        {
            return 0;
        }

        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));
        var numeric = BitConverter.ToUInt32(hashBytes, 0);
        return (int)(numeric % modulo);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, which the prefix regex accepts in an object path.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var item in bytes)
        {
            sb.Append(item.ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Each rule throws InvalidOperationException with its own message; the first failing rule
    /// decides which message appears.
    /// </summary>
    private static void ValidateTarget(TelemetryUploadTarget target, TelemetryUploadSecurityPolicy policy)
    {
        if (!policy.AllowOnlyHttps)
        {
            throw new InvalidOperationException("Telemetry upload planning requires HTTPS-only transport.");
        }

        if (policy.AllowRedirects)
        {
            throw new InvalidOperationException("Telemetry upload planning must reject HTTP redirects.");
        }

        if (!policy.RequireAwsSigV4 || !policy.RequirePresignedRequests)
        {
            throw new InvalidOperationException("Telemetry upload planning requires AWS SigV4 presigned requests.");
        }

        if (policy.AllowArbitraryEndpointOverride)
        {
            throw new InvalidOperationException("Telemetry upload planning must not allow arbitrary endpoint overrides.");
        }

        if (!policy.RequireServerSideEncryption || !policy.RequirePayloadChecksum)
        {
            throw new InvalidOperationException("Telemetry upload planning requires encryption and payload checksums.");
        }

        if (policy.AllowedHostSuffixes.Count == 0)
        {
            throw new InvalidOperationException("Telemetry upload planning requires an explicit host allowlist.");
        }

        if (policy.AllowedContentTypes.Count == 0)
        {
            throw new InvalidOperationException("Telemetry upload planning requires explicit content-type allowlisting.");
        }

        if (policy.PrefixShardCount <= 0)
        {
            throw new InvalidOperationException("Telemetry upload planning requires a positive shard count.");
        }

        if (policy.StableClientSpreadWindowMinutes <= 0)
        {
            throw new InvalidOperationException("Telemetry upload planning requires a positive spread window.");
        }

        // Exactly one file per batch matches the single entry Prepare puts in PendingFiles.
        if (policy.MaxBatchFiles != 1 || policy.MaxBatchBytes <= 0)
        {
            throw new InvalidOperationException("Telemetry upload planning requires exactly one queue file per batch and a positive batch byte limit.");
        }

        // The bucket comparison is ordinal, so bucket names must match case exactly.
        if (!policy.AllowedBuckets.Contains(target.Bucket, StringComparer.Ordinal))
        {
            throw new InvalidOperationException($"Bucket '{target.Bucket}' is not allowlisted for telemetry upload planning.");
        }

        var normalizedPrefix = NormalizePrefix(target.ObjectPrefix);
        // Both sides end with a slash after normalizing, so an allowed telemetry/ admits
        // telemetry/app/ but not telemetry2/. An allowed prefix that fails normalization throws
        // from here.
        var allowedPrefix = policy.AllowedPrefixes.Any(prefix =>
            normalizedPrefix.StartsWith(NormalizePrefix(prefix), StringComparison.Ordinal));

        if (!allowedPrefix)
        {
            throw new InvalidOperationException($"Prefix '{target.ObjectPrefix}' is not allowlisted for telemetry upload planning.");
        }
    }

    /// <summary>
    /// Converts backslashes to slashes, trims spaces and edge slashes, then adds one trailing
    /// slash: an input of \logs\app\ becomes logs/app/. Blank input throws.
    /// </summary>
    private static string NormalizePrefix(string prefix)
    {
        var normalized = prefix.Replace('\\', '/').Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException("Upload prefix cannot be empty.");
        }

        normalized = normalized.Trim('/');
        normalized += "/";

        // The check runs after the trailing slash is added, so a prefix ending in .. is caught as
        // well.
        if (normalized.IndexOf("../", StringComparison.Ordinal) >= 0 || normalized.IndexOf(@"..\", StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException("Upload prefix must not contain parent path traversal.");
        }

        if (!SafePrefixRegex.IsMatch(normalized))
        {
            throw new InvalidOperationException("Upload prefix contains unsupported characters.");
        }

        return normalized;
    }

    /// <summary>
    /// The lists are copied into new List instances, so the plan does not share them with the
    /// runtime options.
    /// </summary>
    private static TelemetryUploadSecurityPolicy CloneSecurityPolicy(TelemetryUploadSecurityPolicy source)
    {
        return new TelemetryUploadSecurityPolicy
        {
            AllowOnlyHttps = source.AllowOnlyHttps,
            AllowRedirects = source.AllowRedirects,
            RequireAwsSigV4 = source.RequireAwsSigV4,
            RequirePresignedRequests = source.RequirePresignedRequests,
            AllowArbitraryEndpointOverride = source.AllowArbitraryEndpointOverride,
            RequireServerSideEncryption = source.RequireServerSideEncryption,
            RequirePayloadChecksum = source.RequirePayloadChecksum,
            AllowedHostSuffixes = new List<string>(source.AllowedHostSuffixes),
            AllowedBuckets = new List<string>(source.AllowedBuckets),
            AllowedPrefixes = new List<string>(source.AllowedPrefixes),
            AllowedContentTypes = new List<string>(source.AllowedContentTypes),
            PrefixShardCount = source.PrefixShardCount,
            StableClientSpreadWindowMinutes = source.StableClientSpreadWindowMinutes,
            MaxBatchFiles = source.MaxBatchFiles,
            MaxBatchBytes = source.MaxBatchBytes,
            MinMinutesBetweenRequests = source.MinMinutesBetweenRequests,
            MaxRequestsPerHour = source.MaxRequestsPerHour,
            MaxRetryAttempts = source.MaxRetryAttempts,
            InitialRetryDelaySeconds = source.InitialRetryDelaySeconds,
            HttpTimeoutSeconds = source.HttpTimeoutSeconds
        };
    }

    private static TelemetryRetentionPolicy CloneRetentionPolicy(TelemetryRetentionPolicy source)
    {
        return new TelemetryRetentionPolicy
        {
            QueueRetentionDays = source.QueueRetentionDays,
            UploadPlanRetentionDays = source.UploadPlanRetentionDays,
            SessionArchiveRetentionDays = source.SessionArchiveRetentionDays
        };
    }
}
