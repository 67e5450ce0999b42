namespace ObbeNia.Core.Steps;

/// <summary>Der im Setup mitgebrachte Installer der VC-Runtime.</summary>
/// <param name="Version">Version der mitgebrachten Runtime.</param>
/// <param name="Materialize">Liefert den Dateipfad des Installers.</param>
public sealed record VcRuntimeInstaller(Version Version, Func<string> Materialize);
