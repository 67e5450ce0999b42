/*
 * Builds the Windows service definitions for the launcher and two seed services, which share one
 * executable. Each seed runs EvralinSeed.exe with its own service name as the argument, starts
 * manually and uses the matching "NT SERVICE" account. For example, install root C:\Evralin gives
 * the command "C:\Evralin\launcher\EvralinSeed.exe" evralin-db, with the path quoted. The launcher
 * starts automatically and passes a null account.
 */
using Evralin.Runtime.Common.Processes;

namespace ObbeNia.Core.Steps;

public static class ServiceDefinitions
{
    public const string LauncherName = "EvralinLauncher";
    public const string DbSeedName = "evralin-db";
    public const string AppSeedName = "evralin-app";

    public static ServiceDefinition DbSeed(string installRoot)
        => Seed(installRoot, DbSeedName, "Evralin Datenbank-Identität");

    public static ServiceDefinition AppSeed(string installRoot)
        => Seed(installRoot, AppSeedName, "Evralin Anwendungs-Identität");

    private static ServiceDefinition Seed(string installRoot, string name, string displayName)
        => new(
            name,
            displayName,
            "\"" + Path.Combine(installRoot, "launcher", "EvralinSeed.exe") + "\" " + name,
            ServiceStart.Manual,
            "NT SERVICE\\" + name,
            false);

    public static ServiceDefinition Launcher(string installRoot)
        => new(
            LauncherName,
            "Evralin Server",
            "\"" + Path.Combine(installRoot, "launcher", "EvralinLauncher.exe") + "\"",
            ServiceStart.Automatic,
            null,
            true);
}
