/*
 * Entry point that dispatches on the first argument to the switch, host or updater role, passing
 * the remaining arguments on.
 */
namespace ZalneTro;

/// <summary>
/// ZalneTro.exe: <c>switch …</c> (vor Ort), <c>host --root --slot</c> (vom Launcher-Dienst),
/// <c>updater --watch --root --install-root</c> (vom Host).
/// </summary>
public static class Program
{
    private const string Usage = """
        ZalneTro.exe switch …                                            Version wechseln oder festlegen (switch --help)
        ZalneTro.exe host --root <DataRoot> --slot <SlotDir>             Host eines Slots (startet der Launcher-Dienst)
        ZalneTro.exe updater --watch --root <DataRoot> --install-root <InstallRoot>   Updater (startet der Host)
        """;

    public static int Main(string[] args)
    {
        // No arguments gives null and falls to usage; args[1..] is empty when only the command is
        // given.
        switch (args.FirstOrDefault())
        {
            case "switch":
                return Switch.SwitchCommand.Run(args[1..]);
            case "host":
                return Host.HostRole.Run(args[1..]);
            case "updater":
                return Updater.UpdaterRole.Run(args[1..]);
        }
        // A help switch prints usage to stdout with exit 0; anything else unknown goes to stderr
        // with exit 2.
        bool help = args.Length > 0 && Evralin.Runtime.Common.Cli.CliHelp.IsHelpSwitch(args[0]);
        (help ? Console.Out : Console.Error).WriteLine(Usage);
        return help ? 0 : 2;
    }
}
