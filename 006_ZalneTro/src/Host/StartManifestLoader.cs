/*
 * Reads start.json, rejects it on an unknown schema version, empty required fields or null
 * entries, and substitutes the context placeholders into every path, argument and env value. Each
 * failure sets error and returns null; on success error is null. The child-process environment is
 * then built in layers: the manifest's env, filled in from envFile, the host's Mongo URI under
 * mongoUriEnv, allowed names from server.env and finally local.env. ParseDotEnv reads all three
 * .env files.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Security;

namespace Host;

public static class StartManifestLoader
{
    public const int KnownSchemaVersion = 1;
    /// <summary>
    /// Added to serverEnvSkipped in place of a variable name when server.env exists but cannot be
    /// read, so the caller can tell that case apart from skipped names.
    /// </summary>
    public const string ServerEnvUnreadable = "config\\server.env";

    public static ResolvedStartManifest? Load(
        string startJsonPath,
        PlaceholderContext ctx,
        out string? error,
        Action<string>? warn = null,
        ICollection<string>? serverEnvSkipped = null)
    {
        var raw = AtomicFile.TryReadRawWithRetry(startJsonPath);
        if (raw is null)
        {
            error = $"start.json fehlt oder ist nicht lesbar: {startJsonPath}";
            return null;
        }

        StartManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<StartManifest>(raw, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            error = $"start.json ist nicht parsebar: {ex.Message}";
            return null;
        }
        if (manifest is null)
        {
            error = "start.json ist nicht parsebar (leerer Inhalt)";
            return null;
        }
        // Only version 1 is accepted; any other version stops here before any field is used.
        if (manifest.SchemaVersion != KnownSchemaVersion)
        {
            error = $"start.json hat eine unbekannte schemaVersion ({manifest.SchemaVersion}, " +
                    $"erwartet {KnownSchemaVersion})";
            return null;
        }
        if (string.IsNullOrEmpty(manifest.Entry))
        {
            error = "start.json: Pflichtfeld entry fehlt oder ist leer";
            return null;
        }
        if (string.IsNullOrEmpty(manifest.HealthPath))
        {
            error = "start.json: Pflichtfeld healthPath fehlt oder ist leer";
            return null;
        }
        if (string.IsNullOrEmpty(manifest.ShutdownPath))
        {
            error = "start.json: Pflichtfeld shutdownPath fehlt oder ist leer";
            return null;
        }

        // JSON arrays may hold null elements; rejecting them here means placeholder substitution
        // and the allow-list check only ever see strings.
        if (manifest.NodeArgs is not null && manifest.NodeArgs.Any(static a => a is null))
        {
            error = "start.json ungültig: nodeArgs enthält null";
            return null;
        }
        if (manifest.ServerEnvAllow is not null && manifest.ServerEnvAllow.Any(static a => a is null))
        {
            error = "start.json: serverEnvAllow muss eine Liste von Namen sein";
            return null;
        }
        // env-WERTE kommen in den Kindprozess — null-Werte sind ungültiges
        // Schema; gemeldet wird nur der Name, nie der Wert.
        if (manifest.Env?.Where(static kv => kv.Value is null).Select(static kv => kv.Key).FirstOrDefault() is { } nullKey)
        {
            error = $"start.json ungültig: env-Wert für '{nullKey}' ist null";
            return null;
        }

        var entry = ReplacePlaceholders(manifest.Entry, ctx);
        var healthPath = ReplacePlaceholders(manifest.HealthPath, ctx);
        var shutdownPath = ReplacePlaceholders(manifest.ShutdownPath, ctx);
        var nodeArgs = (manifest.NodeArgs ?? Array.Empty<string>())
            .Select(a => ReplacePlaceholders(a, ctx))
            .ToList();
        var env = (manifest.Env ?? new Dictionary<string, string>())
            .ToDictionary(kv => kv.Key, kv => ReplacePlaceholders(kv.Value, ctx));
        var envFile = string.IsNullOrEmpty(manifest.EnvFile)
            ? null
            : ReplacePlaceholders(manifest.EnvFile, ctx);
        var workingDirectory = string.IsNullOrEmpty(manifest.WorkingDirectory)
            ? null
            : ReplacePlaceholders(manifest.WorkingDirectory, ctx);

        // Every substituted string is scanned, with the optional envFile and workingDirectory only
        // when set. Example: an arg "--data={dataDir}" keeps {dataDir} and fails, "{Slot}" also
        // fails because replacement is case-sensitive, while "{port1}" passes because the pattern
        // allows letters only.
        foreach (var value in new[] { entry, healthPath, shutdownPath }
                     .Concat(nodeArgs)
                     .Concat(env.Values)
                     .Concat(new[] { envFile, workingDirectory }.Where(static v => v is not null).Select(static v => v!)))
        {
            var unknown = LeftoverPlaceholder.Match(value);
            if (unknown.Success)
            {
                error = $"start.json enthält ein unbekanntes Platzhalter-Muster: {unknown.Value}";
                return null;
            }
        }

        // envFile only fills in; explicit manifest values win (TryAdd).
        if (envFile is not null)
        {
            // Values read from envFile are taken as written: they get no placeholder replacement
            // and no leftover scan, and a missing file is an error rather than skipped.
            var fileText = AtomicFile.TryReadRawWithRetry(envFile);
            if (fileText is null)
            {
                error = $"start.json: envFile fehlt oder ist nicht lesbar: {envFile}";
                return null;
            }
            // TryAdd keeps a key already set in the manifest's env, e.g. env A=1 and envFile A=2
            // leave A=1.
            foreach (var (name, value) in ParseDotEnv(fileText))
                env.TryAdd(name, value);
        }

        // mongoUriEnv: Die Mongo-URI des Hosts wird unter genau dem Namen
        // geliefert, den der gestartete Dienst erwartet.
        var mongoUriEnv = manifest.MongoUriEnv;
        if (mongoUriEnv is { Length: > 0 })
        {
            if (ctx.MongoUri is null)
            {
                error = "start.json: mongoUriEnv gesetzt, aber dieser Host hat keine Mongo-URI (mongo.json)";
                return null;
            }
            // A null or empty mongoUriEnv injects nothing; when set, the indexer overrides any
            // value for that name from env or envFile, while server.env and local.env below can
            // still replace it.
            env[mongoUriEnv] = ctx.MongoUri;
        }

        // config\server.env: freigegebene Namen überschreiben die bisherigen
        // Werte; nicht freigegebene Namen und Werte mit Steuerzeichen werden
        // übergangen.
        var serverEnvFile = ctx.ServerEnvFile;
        // A missing server.env is silent; only an existing file that cannot be read produces the
        // warning, and the load still succeeds.
        if (serverEnvFile is { Length: > 0 } && File.Exists(serverEnvFile))
        {
            var serverEnvText = AtomicFile.TryReadRawWithRetry(serverEnvFile);
            if (serverEnvText is null)
            {
                serverEnvSkipped?.Add(ServerEnvUnreadable);
                warn?.Invoke(
                    "WARNUNG: config\\server.env ist vorhanden, aber nicht lesbar — node startet ohne " +
                    "die Umgebung aus dem Lizenzdokument.");
            }
            else
            {
                foreach (var (name, value) in ParseDotEnv(serverEnvText))
                {
                    // Names that are invalid or not allowed by ServerEnvRules, given the
                    // manifest's serverEnvAllow, are recorded and warned about but do not stop the
                    // load.
                    if (!ServerEnvRules.IsValidName(name) || !ServerEnvRules.IsAllowed(name, manifest.ServerEnvAllow))
                    {
                        serverEnvSkipped?.Add(name);
                        warn?.Invoke($"WARNUNG: config\\server.env: {name} ist nicht freigegeben " +
                                     "(Präfix oder serverEnvAllow in start.json) — übergangen.");
                        continue;
                    }
                    // Tab is the only control character allowed; a trailing carriage return never
                    // reaches here because ParseDotEnv trims each line.
                    if (value.Any(c => char.IsControl(c) && c != '\t'))
                    {
                        serverEnvSkipped?.Add(name);
                        warn?.Invoke($"WARNUNG: config\\server.env: Wert von {name} enthält Steuerzeichen — übergangen.");
                        continue;
                    }
                    env[name] = value;
                }
            }
        }

        // Manueller Overlay local.env: gewinnt gegen alle vorherigen Werte.
        var localEnvFile = ctx.LocalEnvFile;
        // local.env is applied last and without any name or value check; unlike server.env, an
        // unreadable file is skipped without warning.
        if (localEnvFile is { Length: > 0 } && File.Exists(localEnvFile))
        {
            var localText = AtomicFile.TryReadRawWithRetry(localEnvFile);
            if (localText is not null)
            {
                foreach (var (name, value) in ParseDotEnv(localText))
                    env[name] = value;
            }
        }

        error = null;
        // envFile and the Mongo URI are not passed on by themselves; they survive only as entries
        // in env.
        return new ResolvedStartManifest(entry, nodeArgs, env, healthPath, shutdownPath, workingDirectory);
    }

    /// <summary>Minimal .env parser: KEY=VALUE per line; blank lines and # comments ignored;
    /// surrounding quotes (single or double) stripped. FULLY replaces any previously
    /// parsed value of the same key (i.e. later lines overwrite earlier ones).</summary>
    internal static IEnumerable<KeyValuePair<string, string>> ParseDotEnv(string text)
    {
        // Dictionary's indexer REPLACES an existing key instead of throwing on
        // duplicate keys (unlike ToDictionary).
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splitting on newline alone still handles CRLF files, since Trim strips the trailing
        // carriage return.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var idx = line.IndexOf('=');
            // An idx of -1 (no '=') or 0 (line starting with '=') skips the line; a value may
            // contain further '=' because only the first one splits.
            if (idx <= 0) continue;
            var name = line[..idx].Trim();
            if (name.Length == 0) continue;
            var value = line[(idx + 1)..].Trim();
            // Quotes are stripped only as a matching pair: "abc" and 'abc' both become abc, but
            // "abc' stays unchanged, and no escape sequences are processed.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
                value = value[1..^1];
            result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// Matches one or more ASCII letters between braces, the shape of every known placeholder, so
    /// any brace word left after substitution counts as unknown.
    /// </summary>
    private static readonly Regex LeftoverPlaceholder = new(@"\{[A-Za-z]+\}", RegexOptions.Compiled);

    private static string ReplacePlaceholders(string value, PlaceholderContext ctx) =>
        value.Replace("{slot}", ctx.Slot, StringComparison.Ordinal)
             .Replace("{dataRoot}", ctx.DataRoot, StringComparison.Ordinal)
             .Replace("{workDir}", ctx.WorkDir, StringComparison.Ordinal)
             .Replace("{configDir}", ctx.ConfigDir, StringComparison.Ordinal)
             .Replace("{port}", ctx.Port.ToString(), StringComparison.Ordinal);
}
