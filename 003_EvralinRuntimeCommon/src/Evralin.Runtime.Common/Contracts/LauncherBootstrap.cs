/*
 * Immutable record of a schema version plus install and data root strings.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record LauncherBootstrap(
    int SchemaVersion,
    string InstallRoot,
    string DataRoot);
