using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace solbetix.Tests.Card;

/// <summary>
/// Starts stubs/konnektor (built with the solution, or built here when missing) on a free port
/// with a data file, and stops it again.
/// </summary>
public sealed class KonnektorStandIn : IDisposable
{
    private readonly Process process;
    private readonly string folder = Directory.CreateTempSubdirectory("konnektor").FullName;

    public KonnektorStandIn(string data)
    {
        DataFile = Path.Combine(folder, "konnektor.xml");
        File.WriteAllText(DataFile, data);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/connector.sds";

        process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { StubDll(), port.ToString(), DataFile }, RedirectStandardOutput = true });
        // ReadLine blocks until that first line arrives, so no test sends a request before the
        // server is listening.
        process.StandardOutput.ReadLine(); // the stand-in names its address once it listens
    }

    public string Url { get; }
    public string DataFile { get; }

    public void Dispose()
    {
        process.Kill();
        // Waiting for exit before deleting the folder ensures the killed process no longer has the
        // data file open.
        process.WaitForExit();
        Directory.Delete(folder, true);
    }

    private static string StubDll()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "solbetix.sln"))) root = Path.GetDirectoryName(root);
        var stub = Path.Combine(root, "stubs", "konnektor");
        // Where several builds exist, the most recently written konnektor.dll under bin is taken.
        string Find() => Directory.Exists(Path.Combine(stub, "bin"))
            ? Directory.GetFiles(Path.Combine(stub, "bin"), "konnektor.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTime).FirstOrDefault()
            : null;
        // Only when no build is found does it build the project, then looks again.
        if (Find() == null) Process.Start("dotnet", ["build", Path.Combine(stub, "konnektor.csproj")]).WaitForExit();
        return Find();
    }
}
