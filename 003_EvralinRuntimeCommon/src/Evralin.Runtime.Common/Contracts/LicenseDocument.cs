using System.Collections.Generic;
using System.Linq;

namespace Evralin.Runtime.Common.Contracts
{
    /// <summary>
    /// A signed SSM license document as stored in the users-*-ssm repository
    /// (docs/88-SCHEMAS.md §7.1). Serialised as camelCase JSON.
    /// The signature covers the canonical serialisation (§7.3).
    /// </summary>
    public sealed record LicenseDocument(
        int                           SchemaVersion,
        string                        LicenseKeyFingerprint,
        string                        MachineGuid,
        string                        IssuedAt,
        string                        DocumentExpiresAt,
        string                        ValidFrom,
        string                        ValidUntil,
        string                        Ring,
        LicenseCustomer               Customer,
        IReadOnlyList<string>         Modules,
        IReadOnlyList<string>?        Bsnrs,
        IReadOnlyList<string>?        Lanrs,
        string                        KeyId,
        string                        Signature,
        /// <summary>
        /// Issuance time of this document revision (UTC ISO-8601). Distinct
        /// from <see cref="IssuedAt"/>, which fixes the license's identity.
        /// Every internal renewal path (auto-renewal, reminder flows) rewrites
        /// this so the 72 h freshness bound of a subsequent offline grant
        /// always measures the time since the last signed revision. <c>null</c>
        /// only for legacy documents predating the field.
        /// </summary>
        string?                       DocumentIssuedAt = null,
        /// <summary>
        /// Signed process-environment variables (name → value) applied to every
        /// process the runtime starts. The block is part of the signed canonical
        /// document, so it cannot be tampered with after issuance; <c>null</c>
        /// (or empty) means "define nothing".
        /// </summary>
        IReadOnlyList<EnvironmentVariable>? Env = null);
    

    /// <summary>
    /// A request dropped into a users repository's <c>requests/</c> folder to
    /// pin (<c>action: "pin"</c>) or release (<c>action: "release"</c>) the
    /// fleet to a specific runtime version — the technician's side of the
    /// manual intervention (docs/07 §7.8). The signed file is authoritative;
    /// the runtime validates it exactly like the subscription and proof
    /// documents (trusted key, scope folder, <c>expiresAt</c>, issuing user).
    /// Serialised as camelCase JSON; field omission == false for
    /// <see cref="Immediate"/>.
    /// </summary>
    public sealed record PinRequest(
        int    SchemaVersion,
        string RequestId,
        string Action,
        string? Version,
        string? ExpiresAt,
        /// <summary>
        /// Optional free text naming the season / occasion the pin is for.
        /// </summary>
        string? Reason,
        /// <summary>
        /// Schedulable technician intention: when <c>true</c> and the
        /// repository allows and the process holds administrative rights, the
        /// pin (or release) is applied immediately instead of at the next
        /// coordinated update window (docs/07 §7.8). Omitted / <c>false</c>
        /// waits for the window.
        /// </summary>
        bool Immediate,
        /// <summary>
        /// Runtime state sequence this decision was based on (docs/07
        /// §7.9.2); 0 = unchecked.
        /// </summary>
        int BasedOnSeq,
        /// <summary>RFC 3339 time the technician exported this request.</summary>
        string CreatedAt)
    {
        /// <summary>The two supported actions.</summary>
        public const string Pin = "pin";
        /// <summary>
        /// Action is a plain string, so deserialisation accepts any value; these literals are the
        /// values named in the summary above. Keep them unchanged: request files are signed and
        /// cannot be rewritten after export, so renaming a constant would leave existing requests
        /// carrying an action it no longer matches.
        /// </summary>
        public const string Release = "release";

        /// <summary>The only <see cref="PinRequest.SchemaVersion"/> this
        /// runtime understands.</summary>
        public const int CurrentSchemaVersion = 1;
    }

    /// <summary>
    /// The effective pin as the technician's tooling reports it from the
    /// runtime's state: <c>evralin-launcher --pin-info-json</c> /
    /// <c>Evralin.Launcher.GetPinInfoJson()</c>. The schema is
    /// <see cref="OperatorState.ReportSchemaVersion"/> = 1.
    /// </summary>
    public sealed record PinInfo(
        /// <summary>The pinned version — <c>null</c> when no pin is in effect.</summary>
        string? Version,
        /// <summary>Who placed it — "name &lt;email&gt;".</summary>
        string? By,
        /// <summary>Which repository's signing key the pin was verified with.</summary>
        string? SetBy,
        /// <summary>The technician's reason, verified as part of the signed
        /// request (docs/07 §7.8).</summary>
        string? Reason,
        /// <summary>RFC 3339 time the pin was requested.</summary>
        string? Since,
        string? ExpiresAt,
        /// <summary>An immediate pin was requested (docs/07 §7.8).</summary>
        bool    Immediate,
        /// <summary>Intended or applied state: planned · applied · rejected
        /// · error · pending-request (docs/07 §7.8). Names mirror
        /// Evralin.Update's Contracts.PinState and must not drift.</summary>
        string? AppliedState,
        /// <summary>Machine-readable detail to <see cref="AppliedState"/>
        /// (docs/07 §7.8).</summary>
        string? AppliedDetail);
    }
