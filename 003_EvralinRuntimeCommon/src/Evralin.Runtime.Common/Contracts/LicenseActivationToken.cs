/*
 * Immutable record of activation fields with key id and signature strings; ReportingPsk is
 * optional and defaults to null.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record LicenseActivationToken(
    int SchemaVersion,
    string MachineGuid,
    string LicenseKeyFingerprint,
    string ActivatedAt,
    string KeyId,
    string Signature,
    string? ReportingPsk = null);
