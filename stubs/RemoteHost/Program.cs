// STAND-IN start (see RemoteHost.cs): StageLink.RemoteHost.exe <library folder> [video port, 8765]
// then one picker message a line on standard input; at its end the stand-in keeps serving.
namespace StageLink.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]) || (args.Length == 2 && !int.TryParse(args[1], out _)))
        {
            Console.Error.WriteLine("usage: StageLink.RemoteHost.exe <library folder> [video port, 8765]");
            return 2;
        }
        using var host = new RemoteHost(args[0], args.Length == 2 ? int.Parse(args[1]) : 8765);
        host.Start();
        while (Console.ReadLine() is { } line)
        {
            try { host.Command(line); }
            catch (FormatException) { Console.Error.WriteLine("dragbegin takes two numbers, e.g. dragbegin 0.2 0.3"); }
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
