using System.IO;
using Example;

// The example host: loads the plug-in into the example world and runs one command a line from
// standard input. The first argument is the folder of the run (config, cache, bookmarks).
string folder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "run");
var host = new Host(folder);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    host.Run(line);
}
