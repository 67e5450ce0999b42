namespace ObbeNia.Core.License;

/// <summary>Der abgelegte Aktivierungsnachweis (Registry via <see cref="Windows.ILicenseStore"/>).</summary>
public sealed record StoredLicense(string LicenseKey, string ActivationToken, string ActivatedAt, string MachineGuid);
