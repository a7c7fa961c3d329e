/*
 * Gives each test its own launcher run: a temp root whose cdn folder is filled from the sample
 * files beside the test assembly, CdnServer instances on two distinct loopback ports, and Driver
 * static fields pointing the main and backup CDN names at them. Start passes the data folder as
 * first argument to Player.Program.Start; Run and Wait then pump Player.Program.Frame on the
 * calling thread, so callbacks fire inside that loop. Parallel tests are turned off because the
 * Driver fields and the Player are static and shared by every Scenario.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cdn;
using Init.Update;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The launcher started as the Player starts it, against the CDN replacement's sample files, served in-process on
// free loopback ports (main and backup) with the shipped port replaced by the main one.
class Scenario : IDisposable
{
    public readonly string root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    public readonly int port = FreePort();
    public readonly int bakPort;
    public CdnServer cdn;
    public CdnServer bak;
    public Driver driver;

    public Scenario(bool localSystemConfig = true, bool mainUp = true, bool bakUp = true)
    {
        // FreePort can return the same just-released port twice, so this retries until the backup
        // port differs from the main one.
        do
        {
            bakPort = FreePort();
        }
        while (bakPort == port);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "cdn")))
        {
            Write(Path.GetFileName(file), File.ReadAllText(file));
        }
        if (localSystemConfig)
        {
            // Write resolves paths from the cdn folder, so "../data" lands in the data folder
            // handed to Start.
            Write("../data/RuntimeResource/Config/system_config.xml", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources/system_config.xml")));
        }
        Driver.cdnName = Driver.cdnRandomName = "localhost:" + port + "/";
        Driver.cdnBakName = "localhost:" + bakPort + "/";
        Driver.openCDNBak = true;
        // Passing false leaves no server on that port, which is how tests make a CDN unreachable.
        cdn = mainUp ? new CdnServer(Cdn, port, "17,5,203,66") : null;
        bak = bakUp ? new CdnServer(Cdn, bakPort, "17,5,203,66") : null;
    }

    public string Cdn => Path.Combine(root, "cdn");
    public string Data => Path.Combine(root, "data");
    public string Requests => string.Join(" ", cdn.requests);
    public string GameLoader => Path.Combine(Data, "RuntimeResource/Resources/bytes/gameloader.bytes");

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port; it is released at once, so another process
        // could take it before the test binds it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A file in the CDN folder (a path from there), with the shipped CDN port replaced by this one's.
    public void Write(string path, string content)
    {
        path = Path.Combine(Cdn, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Every write, including files placed in data, has localhost:18081 rewritten to the main
        // port; Read returns the rewritten text.
        File.WriteAllText(path, content.Replace("localhost:18081", "localhost:" + port));
    }

    public string Read(string path) => File.ReadAllText(Path.Combine(Cdn, path));

    public Driver Start(params string[] args)
    {
        string[] all = new string[args.Length + 1];
        all[0] = Data;
        args.CopyTo(all, 1);
        return driver = Player.Program.Start(all);
    }

    // Runs frames until the condition holds, or, with none, until the Player would stop.
    public void Run(Func<bool> until = null)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            bool more = Player.Program.Frame();
            // With a condition, the Player's own result is ignored; without one, Run returns on
            // the first frame that reports no more work.
            if (until != null ? until() : !more)
            {
                return;
            }
            Thread.Sleep(2);
        }
        // After 20 seconds a hung update fails the test instead of blocking it.
        throw new TimeoutException();
    }

    public T Wait<T>(Action<Action<T>> call)
    {
        bool done = false;
        T result = default;
        // The callback only stores the value and sets done; Run checks done after each frame, so
        // at least one frame runs even if the callback fired synchronously.
        call(value =>
        {
            result = value;
            done = true;
        });
        Run(() => done);
        return result;
    }

    public void Dispose()
    {
        cdn?.Dispose();
        bak?.Dispose();
        Directory.Delete(root, true);
    }
}
