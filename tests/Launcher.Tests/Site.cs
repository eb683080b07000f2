using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Happy_BuYu;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A copy of the sample served by the stand-in server on a free loopback port, and a resource root whose
/// launcher.json points at it; Run starts the launcher in that root as the host program does.
/// </summary>
public sealed class Site : IDisposable
{
    static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Served = NewFolder();
    public readonly string Root = NewFolder();
    readonly StandInServer server;

    public Site()
    {
        foreach (string file in Directory.GetFiles(Path.Combine(bin, "sample"), "*", SearchOption.AllDirectories))
            Write(Served + file.Substring(Path.Combine(bin, "sample").Length), File.ReadAllBytes(file));
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new StandInServer(Served, port);
        server.Start();
        File.WriteAllText(Root + "/launcher.json", File.ReadAllText(Path.Combine(bin, "launcher.json")).Replace("localhost:8080", "localhost:" + port));
    }

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Replaces text in a served file.</summary>
    public void Edit(string file, string from, string to)
    {
        string text = File.ReadAllText(Path.Combine(Served, file));
        Assert.Contains(from, text);
        File.WriteAllText(Path.Combine(Served, file), text.Replace(from, to));
    }

    /// <summary>Standard output that hands each printed line to a watcher, on the launcher's thread.</summary>
    sealed class Watched : StringWriter
    {
        public Action<string> Printed;

        public override void WriteLine(string value)
        {
            base.WriteLine(value);
            Printed?.Invoke(value);
        }
    }

    /// <summary>
    /// Runs the launcher until it ends, with the answers as standard input, handing each printed line to
    /// printed; returns what it printed. The statics that a new process starts without are reset first.
    /// </summary>
    public string Run(string answers = "", Action<string> printed = null)
    {
        Global.isQuitApp = false;
        AppUpdate.isDotUseYooDownload = false;
        TextWriter console = Console.Out;
        Watched output = new Watched { Printed = printed };
        Console.SetIn(new StringReader(answers));
        Console.SetOut(output);
        try
        {
            Program.Main(new[] { Root });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(Served, true);
        Directory.Delete(Root, true);
    }
}
