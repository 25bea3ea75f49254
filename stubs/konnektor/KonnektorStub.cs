// Stand-in for the TI Konnektor (not part of the product). It serves, over plain HTTP on 127.0.0.1
// and a given port, what solbetix's KonnektorClient calls and nothing more:
//   GET  /connector.sds          ->  the service directory (EventService, CardService, VSDService, KVKService)
//   POST /ws/EventService        ->  GetCardTerminals, GetCards
//   POST /ws/CardService         ->  GetPinStatus
//   POST /ws/VSDService          ->  ReadVSD (PD, VD, GVD gzip-compressed, check proof when checked online)
//   POST /ws/KVKService          ->  ReadKVK (the KVK template built from the card's fields)
// Start: dotnet konnektor.dll <port> <data file>
// The data file is read anew for each request:
//   <konnektor mandant="M1" clientsystem="CS1" workplace="WP1" user="name" password="pw">   (user/password: Basic authentication, optional)
//     <terminal id="CT1" name="Empfang" ip="192.168.0.20" slots="2" connected="true" />
//     <karte typ="SMC-B" handle="SMCB-1" terminal="CT1" slot="2" iccsn="80276001011699901340" pin="VERIFIED" />
//     <karte typ="EGK" handle="EGK-1" terminal="CT1" slot="1" iccsn="80276..." kvnr="A123456789" pruefung="1" fehlercode="">
//       <pd>(PD document)</pd> <vd>(VD document)</vd> <gvd>(GVD document, optional)</gvd>
//     </karte>
//     <karte typ="KVK" handle="KVK-1" terminal="CT2" slot="1"> <feld tag="80">Kassenname</feld> ... </karte>
//   </konnektor>
// A call whose context (mandant, clientsystem, workplace) differs from the file's, or that names an
// unknown card handle, gets a SOAP fault with a gematik error, as from the real Konnektor.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace KonnektorStub;

public sealed class KonnektorStub : IDisposable
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Conn = "http://ws.gematik.de/conn/ConnectorCommon/v5.0";
    static readonly XNamespace Cctx = "http://ws.gematik.de/conn/ConnectorContext/v2.0";
    static readonly XNamespace CardCmn = "http://ws.gematik.de/conn/CardServiceCommon/v2.0";
    static readonly XNamespace Card = "http://ws.gematik.de/conn/CardService/v8.1";
    static readonly XNamespace Ct = "http://ws.gematik.de/conn/CardTerminalInfo/v8.0";
    static readonly XNamespace Pi = "http://ws.gematik.de/int/version/ProductInformation/v1.1";
    static readonly XNamespace Evt = "http://ws.gematik.de/conn/EventService/v7.2";
    static readonly XNamespace Vsd = "http://ws.gematik.de/conn/vsds/VSDService/v5.2";
    static readonly XNamespace Kvk = "http://ws.gematik.de/conn/vsds/KvkService/v4.0";
    static readonly XNamespace Sds = "http://ws.gematik.de/conn/ServiceDirectory/v3.1";
    static readonly XNamespace Si = "http://ws.gematik.de/conn/ServiceInformation/v2.0";
    static readonly XNamespace Pn = "http://ws.gematik.de/fa/vsdm/pnw/v1.0";
    static readonly XNamespace Gerror = "http://ws.gematik.de/tel/error/v2.0";

    private readonly HttpListener listener = new();
    private readonly string dataFile;
    private readonly string baseUrl;

    public KonnektorStub(int port, string dataFile)
    {
        this.dataFile = Path.GetFullPath(dataFile);
        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.AuthenticationSchemeSelectorDelegate = _ => Load().Attribute("user") != null ? AuthenticationSchemes.Basic : AuthenticationSchemes.Anonymous;
    }

    public static void Main(string[] args)
    {
        using var stub = new KonnektorStub(int.Parse(args[0]), args[1]);
        stub.Start();
        Console.WriteLine($"Konnektor stand-in: {stub.baseUrl}connector.sds");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        });
    }

    public void Dispose() => listener.Close();

    private XElement Load() => XDocument.Load(dataFile).Root;

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var data = Load();
            if (data.Attribute("user") != null && (context.User?.Identity is not HttpListenerBasicIdentity id
                || id.Name != (string)data.Attribute("user") || id.Password != (string)data.Attribute("password")))
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"Konnektor\"");
                return;
            }
            XElement answer;
            if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/connector.sds")
            {
                answer = ServiceDirectory();
            }
            else
            {
                var call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                answer = Envelope(Call(data, call));
                if (answer.Descendants(Soap + "Fault").Any()) response.StatusCode = 500;
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
            response.ContentType = "text/xml; charset=utf-8";
            response.OutputStream.Write(bytes);
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            Console.Error.WriteLine(e);
        }
        finally
        {
            response.Close();
        }
    }

    private XElement ServiceDirectory()
    {
        // Each service also lists an EndpointTLS address, but this stub listens only on plain
        // HTTP, so nothing answers there; a real Konnektor serves its web services over TLS.
        XElement Service(string name, string version) => new(Si + "Service", new XAttribute("Name", name),
            new XElement(Si + "Versions", new XElement(Si + "Version", new XAttribute("Version", version),
                new XElement(Si + "Abstract", name),
                new XElement(Si + "Endpoint", new XAttribute("Location", $"{baseUrl}ws/{name}")),
                new XElement(Si + "EndpointTLS", new XAttribute("Location", $"{baseUrl.Replace("http:", "https:")}ws/{name}")))));
        return new XElement(Sds + "ConnectorServices",
            new XElement(Pi + "ProductInformation",
                new XElement(Pi + "InformationDate", DateTime.Now.ToString("s")),
                new XElement(Pi + "ProductTypeInformation", new XElement(Pi + "ProductType", "Konnektor"), new XElement(Pi + "ProductTypeVersion", "4.0.0")),
                new XElement(Pi + "ProductIdentification", new XElement(Pi + "ProductVendorID", "STUB"), new XElement(Pi + "ProductCode", "KONN"),
                    new XElement(Pi + "ProductVersion", new XElement(Pi + "Local", new XElement(Pi + "HWVersion", "1.0.0"), new XElement(Pi + "FWVersion", "1.0.0")))),
                new XElement(Pi + "ProductMiscellaneous", new XElement(Pi + "ProductVendorName", "Stand-in"), new XElement(Pi + "ProductName", "Konnektor-Stand-in"))),
            new XElement(Sds + "TLSMandatory", "false"),
            new XElement(Sds + "ClientAutMandatory", "false"),
            new XElement(Si + "ServiceInformation",
                Service("EventService", "7.2.0"), Service("CardService", "8.1.2"), Service("VSDService", "5.2.0"), Service("KVKService", "4.0.0")));
    }

    private static XElement Envelope(XElement body) => new(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body));

    private static XElement Status() => new(Conn + "Status", new XElement(Conn + "Result", "OK"));

    private static XElement Fault(int code, string text) => new(Soap + "Fault",
        new XElement("faultcode", "soap:Server"), new XElement("faultstring", text),
        new XElement("detail", new XElement(Gerror + "Error",
            new XElement(Gerror + "MessageID", Guid.NewGuid()), new XElement(Gerror + "Timestamp", DateTime.Now.ToString("s")),
            new XElement(Gerror + "Trace",
                new XElement(Gerror + "EventID", Guid.NewGuid()), new XElement(Gerror + "Instance", "Stand-in"),
                new XElement(Gerror + "LogReference", "-"), new XElement(Gerror + "CompType", "KON"),
                new XElement(Gerror + "Code", code), new XElement(Gerror + "Severity", "Error"),
                new XElement(Gerror + "ErrorType", "Technical"), new XElement(Gerror + "ErrorText", text)))));

    private static XElement Call(XElement data, XElement call)
    {
        var context = call.Element(Cctx + "Context");
        if ((string)context?.Element(Conn + "MandantId") != (string)data.Attribute("mandant")
            || (string)context?.Element(Conn + "ClientSystemId") != (string)data.Attribute("clientsystem")
            || (string)context?.Element(Conn + "WorkplaceId") != (string)data.Attribute("workplace"))
            return Fault(4004, "Ungültiger Aufrufkontext (Mandant, Clientsystem oder Arbeitsplatz)");

        XElement CardByHandle(string handle, string typ) =>
            data.Elements("karte").FirstOrDefault(k => (string)k.Attribute("handle") == handle && (typ == null || (string)k.Attribute("typ") == typ));

        switch (call.Name.LocalName)
        {
            case "GetCardTerminals":
                return new XElement(Evt + "GetCardTerminalsResponse", Status(), new XElement(Ct + "CardTerminals",
                    data.Elements("terminal").Select(t => new XElement(Ct + "CardTerminal",
                        new XElement(Pi + "ProductInformation",
                            new XElement(Pi + "InformationDate", DateTime.Now.ToString("s")),
                            new XElement(Pi + "ProductTypeInformation", new XElement(Pi + "ProductType", "KT"), new XElement(Pi + "ProductTypeVersion", "1.0.0")),
                            new XElement(Pi + "ProductIdentification", new XElement(Pi + "ProductVendorID", "STUB"), new XElement(Pi + "ProductCode", "KT"),
                                new XElement(Pi + "ProductVersion", new XElement(Pi + "Local", new XElement(Pi + "HWVersion", "1.0.0"), new XElement(Pi + "FWVersion", "1.0.0")))),
                            new XElement(Pi + "ProductMiscellaneous", new XElement(Pi + "ProductVendorName", "Stand-in"), new XElement(Pi + "ProductName", "Kartenterminal"))),
                        new XElement(CardCmn + "CtId", (string)t.Attribute("id")),
                        new XElement(Conn + "WorkplaceIds", new XElement(Conn + "WorkplaceId", (string)data.Attribute("workplace"))),
                        new XElement(Ct + "Name", (string)t.Attribute("name")),
                        new XElement(Ct + "MacAddress", "00-00-00-00-00-00"),
                        new XElement(Ct + "IPAddress", new XElement(Ct + "IPV4Address", (string)t.Attribute("ip"))),
                        new XElement(Ct + "Slots", (string)t.Attribute("slots") ?? "1"),
                        new XElement(Ct + "IS_PHYSICAL", "true"),
                        new XElement(Ct + "Connected", (string)t.Attribute("connected") ?? "true")))));

            case "GetCards":
                var ctId = (string)call.Element(CardCmn + "CtId");
                var typ = (string)call.Element(CardCmn + "CardType");
                return new XElement(Evt + "GetCardsResponse", Status(), new XElement(Card + "Cards",
                    data.Elements("karte")
                        .Where(k => (ctId == null || (string)k.Attribute("terminal") == ctId) && (typ == null || (string)k.Attribute("typ") == typ))
                        .Select(k => new XElement(Card + "Card",
                            new XElement(Conn + "CardHandle", (string)k.Attribute("handle")),
                            new XElement(CardCmn + "CardType", (string)k.Attribute("typ")),
                            new XElement(CardCmn + "Iccsn", (string)k.Attribute("iccsn")),
                            new XElement(CardCmn + "CtId", (string)k.Attribute("terminal")),
                            new XElement(CardCmn + "SlotId", (string)k.Attribute("slot") ?? "1"),
                            new XElement(Card + "InsertTime", DateTime.Now.ToString("s")),
                            k.Attribute("kvnr") == null ? null : new XElement(Card + "Kvnr", (string)k.Attribute("kvnr"))))));

            case "GetPinStatus":
                var smcb = CardByHandle((string)call.Element(Conn + "CardHandle"), null);
                if (smcb == null) return Fault(4101, "Kartenhandle ungültig");
                // PinStatus comes only from the data file and LeftTries is always 3, whereas a
                // real Konnektor reads both from the card.
                return new XElement(Card + "GetPinStatusResponse", Status(),
                    new XElement(Card + "PinStatus", (string)smcb.Attribute("pin") ?? "VERIFIED"), new XElement(Card + "LeftTries", 3));

            case "ReadVSD":
                var egk = CardByHandle((string)call.Element(Vsd + "EhcHandle"), "EGK");
                if (egk == null) return Fault(4101, "Kartenhandle ungültig");
                if (CardByHandle((string)call.Element(Vsd + "HpcHandle"), "SMC-B") == null) return Fault(4101, "Kartenhandle der SMC-B ungültig");
                var online = (bool)call.Element(Vsd + "PerformOnlineCheck");
                var fehlercode = (string)egk.Attribute("fehlercode");
                return new XElement(Vsd + "ReadVSDResponse",
                    new XElement(Vsd + "PersoenlicheVersichertendaten", Gzip(egk.Element("pd")?.Elements().FirstOrDefault())),
                    new XElement(Vsd + "AllgemeineVersicherungsdaten", Gzip(egk.Element("vd")?.Elements().FirstOrDefault())),
                    egk.Element("gvd") == null ? null : new XElement(Vsd + "GeschuetzteVersichertendaten", Gzip(egk.Element("gvd").Elements().FirstOrDefault())),
                    new XElement(Vsd + "VSD_Status", new XElement(Vsd + "Status", "0"), new XElement(Vsd + "Timestamp", DateTime.Now.ToString("s")), new XElement(Vsd + "Version", "5.2.0")),
                    online && (bool)call.Element(Vsd + "ReadOnlineReceipt")
                        ? new XElement(Vsd + "Pruefungsnachweis", Gzip(new XElement(Pn + "PN", new XAttribute("CDM_VERSION", "1.0.0"),
                            new XElement(Pn + "TS", DateTime.Now.ToString("yyyyMMddHHmmss")),
                            new XElement(Pn + "E", (string)egk.Attribute("pruefung") ?? "1"),
                            string.IsNullOrEmpty(fehlercode) ? null : new XElement(Pn + "EC", fehlercode))))
                        : null);

            case "ReadKVK":
                var kvk = CardByHandle((string)call.Element(Kvk + "KVKHandle"), "KVK");
                if (kvk == null) return Fault(4101, "Kartenhandle ungültig");
                return new XElement(Kvk + "ReadKVKResponse", new XElement(Kvk + "KVK", Convert.ToBase64String(KvkTemplate(kvk))));

            default:
                return Fault(4000, "Operation nicht unterstützt: " + call.Name.LocalName);
        }
    }

    private static string Gzip(XElement document)
    {
        if (document == null) return string.Empty;
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
            gzip.Write(Encoding.UTF8.GetBytes(document.ToString()));
        return Convert.ToBase64String(buffer.ToArray());
    }

    /// <summary>
    /// The KVK's data template: tag 60 holding one field per tag, text in DIN 66003, then the
    /// checksum (tag 8E, XOR over all bytes before it).
    /// </summary>
    private static byte[] KvkTemplate(XElement karte)
    {
        var fields = new List<byte>();
        foreach (var feld in karte.Elements("feld"))
        {
            var text = feld.Value.Select(c => (byte)(c switch { '§' => '@', 'Ä' => '[', 'Ö' => '\\', 'Ü' => ']', 'ä' => '{', 'ö' => '|', 'ü' => '}', 'ß' => '~', _ => c })).ToArray();
            fields.Add(Convert.ToByte((string)feld.Attribute("tag"), 16));
            fields.Add((byte)text.Length);
            fields.AddRange(text);
        }
        var template = new List<byte> { 0x60, 0x81, (byte)(fields.Count + 3) };
        template.AddRange(fields);
        template.AddRange(new byte[] { 0x8E, 0x01, template.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) });
        return template.ToArray();
    }
}
