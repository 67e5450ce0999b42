// Stand-in for the Windows machine that the setup exe (MelvaTro) runs on — runs and tests only. It runs the setup's
// command line (ObbeNia.Core's SetupCommandLine: /SILENT, repair, uninstall) with Linux stand-ins for the Windows seams,
// whose state (licence store, services, ARP entry, shortcuts, …) it keeps as JSON files in a state folder.
// --exe names the place of the setup exe on that machine (support bundles go beside it; default: this program).
//   SetupHost --state <dir> [--exe <path>] [--install-root <I>] [--data-root <D>] (/SILENT <config.json> | repair | uninstall)
using ObbeNia.Core;
using Stubs.SetupHost;

var rest = args.ToList();
string? Option(string name)
{
    var at = rest.IndexOf(name);
    if (at < 0 || at + 1 >= rest.Count) return null;
    var value = rest[at + 1];
    rest.RemoveRange(at, 2);
    return value;
}

var state = Option("--state");
var exe = Option("--exe") ?? Path.Combine(AppContext.BaseDirectory, "SetupHost");
var installRoot = Option("--install-root");
var dataRoot = Option("--data-root");
if (state is null)
{
    Console.Error.WriteLine("SetupHost --state <dir> [--exe <path>] [--install-root <I>] [--data-root <D>] " + SetupCommandLine.Usage);
    return 2;
}
return await SetupCommandLine.RunAsync(rest, exe, log => LinuxMachine.Platform(state, log), installRoot, dataRoot);
