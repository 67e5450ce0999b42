namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// The digest-pinned index object at <c>builds/&lt;version&gt;/manifest.json</c>. It pins the
/// release index by its SHA-256 and size and carries the manifest signature and key id.
/// </summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string Version,
    string PublishedAt,
    string MinimumPreviousVersion,
    string MongoMajor,
    string Urgency,
    string LauncherVersion,
    ManifestIndexRef Index,
    string Signature,
    string KeyId)
{
    /// <summary>
    /// Version 2 is the layout whose Index pins the release index by SHA-256 and size; raise it
    /// when the record's shape changes.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
}

/// <summary>SHA-256 digest and size of the release index (schema v2).</summary>
public sealed record ManifestIndexRef(string Sha256, long Size);
