using System;
using System.IO;
using System.Reflection;
using Example;
using RecipeBrowser;
using Xunit;

// The plug-in keeps its state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A test that starts the example host in a folder of its own, as a new game would.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "recipebrowser-" + Guid.NewGuid().ToString("N"));
    protected Host Host { get; private set; }

    protected HostTest() => Host = Start();

    /// <summary>Starts the host again on the same folder; the typed search text of an earlier
    /// game in this process is cleared first.</summary>
    protected Host Start()
    {
        typeof(SearchBar).GetField("lastText", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "");
        return Host = new Host(Folder, TextWriter.Null);
    }

    /// <summary>Runs the commands and returns the screen afterwards.</summary>
    protected string Run(params string[] commands)
    {
        foreach (string command in commands) Host.Run(command);
        return Host.Screen();
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
