// Stand-in for the vendor's update server (not part of the product). It serves, on 127.0.0.1 and a
// given port, the update list the Updater reads with UpdatePackage.FromXml / Update.FromXml, and the
// package files themselves:
//   GET /updates?bsnr=...&plz=...  ->  <updates> with one <update> per described package file
//   GET /files/<name>              ->  the package file
// Start: dotnet update-server.dll <port> <folder>
// <folder> holds the package files (ZIP archives, see Updater.SetupPackage) and updates.xml, which
// describes them in the list format, with the package's file name in place of <download>:
//   <updates>
//     <update id="{GUID}" minversion="1.9.0.0" maxversion="1.9.6.0" date="2021-03-15" modul="KTSTAMM" file="paket1.package">
//       <beschreibung>Text</beschreibung>
//     </update>
//   </updates>
// The list is built anew for each request; a described package whose file is missing is left out.
// Like the real server it does not filter by what only the client knows (version, history).
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace UpdateServerStub;

public sealed class UpdateServer : IDisposable
{
    public const string DescriptionFile = "updates.xml";

    private readonly HttpListener listener = new();
    private readonly string folder;
    private readonly string baseUrl;

    public UpdateServer(int port, string folder)
    {
        this.folder = Path.GetFullPath(folder);
        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
    }

    /// <summary>The address the Updater's DownloadInfoUrl setting takes.</summary>
    public string UpdateListUrl => baseUrl + "updates";

    public static void Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Aufruf: dotnet update-server.dll <port> <ordner>");
            Environment.Exit(1);
        }

        using var server = new UpdateServer(int.Parse(args[0]), args[1]);
        server.Start();
        Console.WriteLine($"Update-Server läuft: DownloadInfoUrl = {server.UpdateListUrl} (Ende mit Strg+C)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(Serve);
    }

    public void Dispose()
    {
        listener.Close();
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // listener closed
            }

            try
            {
                Answer(context.Request, context.Response);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        Console.WriteLine($"{request.HttpMethod} {request.Url}");
        string path = request.Url!.AbsolutePath;
        byte[] body;
        if (path == "/updates")
        {
            body = Encoding.UTF8.GetBytes(UpdateList().ToString());
            response.ContentType = "application/xml; charset=utf-8";
        }
        else if (path.StartsWith("/files/") && File.Exists(PackageFile(Uri.UnescapeDataString(path["/files/".Length..]))))
        {
            body = File.ReadAllBytes(PackageFile(Uri.UnescapeDataString(path["/files/".Length..])));
            response.ContentType = "application/octet-stream";
        }
        else
        {
            response.StatusCode = 404;
            return;
        }

        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private string PackageFile(string name) => Path.Combine(folder, Path.GetFileName(name));

    private XElement UpdateList()
    {
        XElement description = XDocument.Load(Path.Combine(folder, DescriptionFile)).Root!;
        var updates = new XElement("updates");
        foreach (XElement update in description.Elements("update"))
        {
            string file = (string)update.Attribute("file");
            if (file == null || !File.Exists(PackageFile(file)))
                continue;

            var entry = new XElement(update);
            entry.Attribute("file")!.Remove();
            entry.Add(new XElement("download", baseUrl + "files/" + Uri.EscapeDataString(file)));
            updates.Add(entry);
        }
        return updates;
    }
}
