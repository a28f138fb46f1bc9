namespace KopiaCentral.Contracts;

/// <summary>
/// A file or directory the agent scanned for the cloud archive, with a flag for whether its path
/// is on the cloud-archive allowlist (i.e. WILL be backed up to S3) or not. Used by both the
/// configured-selections view and the 50GB-suggestion-eligible candidate view, so the
/// suggestion endpoint can reuse the exact same read without re-enumerating the filesystem.
/// </summary>
public sealed class CloudArchiveSourceRuleDto
{
	/// <summary>Display label: the path (or, for D-drive rules, the original drive-letter input) as the operator typed it.</summary>
	public string Path { get; set; } = "";

	/// <summary>true = matches a configured rule (included in uploads); false = suggestion candidate from outside the allowlist.</summary>
	public bool Included { get; set; }

	/// <summary>True only for entries discovered under C:\ProgramData.</summary>
	public bool RecommendedDefault { get; set; }

	/// <summary>
	/// Nullable with no initializer, so an entry without an icon keeps null here.
	/// </summary>
	public string? IconDataUrl { get; set; }
}

/// <summary>One recent upload attempt, success or failure.</summary>
public sealed class CloudArchiveUploadHistoryEntryDto
{
	/// <summary>
	/// Non-nullable, so an entry built without these times holds DateTimeOffset.MinValue rather
	/// than null. The attempt's duration is FinishedUtc minus StartedUtc; for example, 10:00:00 to
	/// 10:04:30 gives 4 min 30 s.
	/// </summary>
	public DateTimeOffset StartedUtc { get; set; }
	public DateTimeOffset FinishedUtc { get; set; }
	public bool Success { get; set; }
	/// <summary>
	/// Success carries the outcome. These two nullable strings stay null unless they are set.
	/// </summary>
	public string? ErrorMessage { get; set; }
	public string? ObjectKey { get; set; }
}

/// <summary>
/// Cloud-archive configuration, per-kind enable state, current upload state, and recent-upload
/// history. Nested inside <see cref="AgentDto" />, appears only when the database has cloud-archive
/// config set.
///
/// The individual <c>*Enabled</c> kinds (MySQL, Repository, DiskImage) are
/// all <c>false</c> until an operator explicitly turns them on, even if enabled overall -- the
/// CC on-demand command, rule writes, and extras toggles all ignore the underlying rule/extras
/// values while the corresponding kind is not enabled. <c>AccessKeyConfigured</c> never exposes the
/// actual key.
/// </summary>
public sealed class CloudArchiveStatusDto
{
	/// <summary>
	/// Configured and Enabled are separate flags, and the per-kind flags below are checked on top
	/// of Enabled.
	/// </summary>
	public bool Configured { get; set; }
	public bool Enabled { get; set; }

	/// <summary>
	/// Each per-kind flag starts false in a new instance. A payload that omits one therefore reads
	/// as not enabled.
	/// </summary>
	public bool MySqlEnabled { get; set; }

	public bool DiskImageEnabled { get; set; }

	public bool RepositoryEnabled { get; set; }

	/// <summary>
	/// The only place the agent receives the per-source default the CC bootstrap turns into a new
	/// source's default cloud-archive inclusion; the agent has no UI of its own to author it.
	/// When true, a newly added source's default-rule INSERT is <c>enabled = 1</c>; false (the
	/// shipped default, so first install changes nothing versus prior always-off behavior) leaves
	/// it off.
	/// </summary>
	public bool SourcesDefaultEnabled { get; set; }

	/// <summary>
	/// Unset values stay null, because this type applies no default bucket, prefix, region or
	/// storage class.
	/// </summary>
	public string? Bucket { get; set; }
	public string? Prefix { get; set; }
	public string? Region { get; set; }
	public string? StorageClass { get; set; }
	/// <summary>
	/// This is a flag only, so a consumer can show whether credentials exist but can never read
	/// them back or send them on from this object.
	/// </summary>
	public bool AccessKeyConfigured { get; set; }

	/// <summary>
	/// When the agent last finished an upload attempt (success or failure), or null if it never has.
	/// </summary>
	public DateTimeOffset? LastUploadUtc { get; set; }

	/// <summary>Object key from that last attempt (success or failure; populated before the upload runs); null if it was never attempted.</summary>
	public string? LastUploadKey { get; set; }

	/// <summary>
	/// Error message from the most recent failed attempt, or null if it succeeded (or hasn't run).
	/// </summary>
	public string? LastError { get; set; }

	/// <summary>
	/// True while an upload is running right now, whether started by the scheduled timer or the
	/// CC's one-row <c>commands</c> table; cleared the instant it finishes.
	/// </summary>
	public bool UploadInProgress { get; set; }

	/// <summary>
	/// Progress text for the current upload while <see cref="UploadInProgress"/> is true:
	/// <c>pending</c> until the first bytes move, then <c>Uploading N% (X / Y GB)</c>. Null
	/// otherwise.
	/// </summary>
	public string? ProgressText { get; set; }

	/// <summary>
	/// Result of the agent's idle-only S3 connectivity test: null until it has run at least
	/// once, then true (it could list the configured bucket with the configured credentials)
	/// or false (<see cref="ConnectionError"/> has the reason). Reset to null on every startup
	/// rather than trusting whatever was last persisted, so a stale result from before a
	/// restart never lingers.
	/// </summary>
	public bool? ConnectionOk { get; set; }

	/// <summary>Error message from the last failed connectivity test; null when never tested or last tested ok.</summary>
	public string? ConnectionError { get; set; }

	/// <summary>When the last connectivity test ran; null until it has run once.</summary>
	public DateTimeOffset? ConnectionTestUtc { get; set; }

	/// <summary>
	/// Every configured rule plus 50GB-suggestion candidates (files or folders meeting the minimum
	/// size threshold from outside the allowlist).
	/// </summary>
	public List<CloudArchiveSourceRuleDto> SourcePaths { get; set; } = [];

	/// <summary>Recent upload attempts.</summary>
	public List<CloudArchiveUploadHistoryEntryDto> RecentUploads { get; set; } = [];
}
