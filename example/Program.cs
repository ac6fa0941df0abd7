using ChiselGraph.Example;

// Usage: ChiselGraph.Example [--data FOLDER] [--world ID] [--player ID] [SCRIPT]
// Reads one command a line from SCRIPT or standard input; see README.md for the commands.
string data = Path.Combine(Environment.CurrentDirectory, "data"), world = "world", player = "player";
string? script = null;
for (var i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--data": data = args[++i]; break;
        case "--world": world = args[++i]; break;
        case "--player": player = args[++i]; break;
        default: script = args[i]; break;
    }
var host = new Host(Console.Out, data, world, player);
using var input = script == null ? Console.In : new StreamReader(script);
while (input.ReadLine() is { } line)
{
    if (line.Trim() == "quit") break;
    try { host.Execute(line); }
    catch (Exception error) when (error is ArgumentException or FormatException or KeyNotFoundException or IndexOutOfRangeException)
    { Console.WriteLine("? " + error.Message); }
}
host.Api.Event.FireLeaveWorld();
host.System.Dispose();
