// Stand-in for the Evralin licence and update server (runs and tests only, never shipped).
//   UpdateServer publish --slot <slotDir> [--from <olderSlotDir>] --releases <dir>
//   UpdateServer serve --port <p> --releases <dir> --reports <dir>
using Stubs.UpdateServer;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

switch (args.FirstOrDefault())
{
    case "publish" when Arg("--slot") is { } slot && Arg("--releases") is { } releases:
        return Publish.Run(slot, Arg("--from"), releases);
    case "serve" when int.TryParse(Arg("--port"), out var port) && Arg("--releases") is { } releases && Arg("--reports") is { } reports:
        new Server(releases, reports, port).Run();
        return 0;
    default:
        Console.Error.WriteLine("UpdateServer publish --slot <dir> [--from <dir>] --releases <dir> | serve --port <p> --releases <dir> --reports <dir>");
        return 2;
}
