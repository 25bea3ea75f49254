using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using KonnektorCardReader;
using KonnektorCardReader.CardServiceReference;
using KonnektorCardReader.EventServiceReference;
using KonnektorCardReader.KvkServiceReference;
using KonnektorCardReader.VSDServiceReference;
using solbetix.Cardreader.CtApi;

namespace solbetix.Cardreader.Konnektor;

/// <summary>
/// Talks to the TI Konnektor with the settings of one workstation: finds its services in the
/// service directory (connector.sds at KonnektorUrl), lists the card terminals and reads the
/// insured's card in the configured terminal (CtId).
/// </summary>
public class KonnektorClient
{
    private ConnectorServices dienste;

    public KonnektorClient(string konfigFile)
    {
        Konfiguration = new KonnektorKonfiguration(konfigFile);
    }

    public KonnektorKonfiguration Konfiguration { get; }

    /// <summary>
    /// The server certificate check for this client's own connections (the connection test
    /// accepts every certificate); null keeps the default check.
    /// </summary>
    public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

    /// <summary>
    /// Where the debug log goes when the settings switch it on; the program sets it at start.
    /// </summary>
    public static string LogFile { get; set; }

    /// <summary>
    /// Loads the service directory; once it is loaded, only neuLaden loads it again.
    /// </summary>
    public void LoadEndPoints(bool neuLaden)
    {
        if (dienste != null && !neuLaden) return;
        Log("LoadEndPoints " + Konfiguration.KonnektorUrl);
        using var http = new HttpClient(CreateHandler(new HttpClientHandler()));
        using var stream = http.GetStreamAsync(Konfiguration.KonnektorUrl).GetAwaiter().GetResult();
        dienste = (ConnectorServices)new XmlSerializer(typeof(ConnectorServices)).Deserialize(stream);
    }

    public IEnumerable<KonnektorCardTerminal> GetCardTerminals()
    {
        var antwort = Call<EventServicePortType, GetCardTerminalsResponse1>("EventService", "7.2", c => c.GetCardTerminals(
            new GetCardTerminalsRequest { GetCardTerminals = new GetCardTerminals { Context = Kontext() } }));
        return (antwort.GetCardTerminalsResponse.CardTerminals ?? []).Select(t => new KonnektorCardTerminal
        {
            CtId = t.CtId,
            Name = t.Name,
            IPAddresse = t.IPAddress?.Item,
            Slots = t.Slots,
            Connected = t.Connected,
            ProductCode = t.ProductInformation?.ProductIdentification?.ProductCode,
            ProductVendorID = t.ProductInformation?.ProductIdentification?.ProductVendorID,
            ProductVersion = t.ProductInformation?.ProductIdentification?.ProductVersion?.Item is ProductVersionLocal local
                ? local.FWVersion
                : t.ProductInformation?.ProductIdentification?.ProductVersion?.Item as string,
            ProductType = t.ProductInformation?.ProductTypeInformation?.ProductType,
            ProductTypeVersion = t.ProductInformation?.ProductTypeInformation?.ProductTypeVersion,
            ProductName = t.ProductInformation?.ProductMiscellaneous?.ProductName,
            ProductVendorName = t.ProductInformation?.ProductMiscellaneous?.ProductVendorName
        }).ToList();
    }

    /// <summary>
    /// Reads the eGK (ReadVSD) or KVK (ReadKVK) in the configured terminal; null when none is
    /// inserted. onlinePruefung gets the card's insurance number (empty for a KVK) and tells whether
    /// the Konnektor checks the eGK online. For either card KvkFelder holds the card's fields as the
    /// CT-API reader gives them.
    /// </summary>
    public VersichertenKarte KarteEinlesen(Func<string, bool> onlinePruefung)
    {
        var karte = GetCards(Konfiguration.CtId, null).FirstOrDefault(c => c.CardType == CardTypeType.EGK || c.CardType == CardTypeType.KVK);
        if (karte == null) return null;

        var result = new VersichertenKarte { ICCSN = karte.Iccsn };
        if (karte.CardType == CardTypeType.KVK)
        {
            result.CardType = VersichertenKarte.KartenTyp.KVK;
            var kvk = Call<KVKServicePortType, ReadKVKResponse1>("KVKService", "4.0", c => c.ReadKVK(
                new ReadKVKRequest { ReadKVK = new ReadKVK { KVKHandle = karte.CardHandle, Context = Kontext() } }));
            result.KvkFelder = ASN1Decoder.Decode(new MemoryStream(kvk.ReadKVKResponse.KVK ?? []));
        }
        else
        {
            result.CardType = VersichertenKarte.KartenTyp.EGK;
            var online = onlinePruefung(karte.Kvnr ?? string.Empty);
            var smcb = SmcbHandle();
            var vsd = Call<VSDServicePortType, ReadVSDResponse1>("VSDService", "5.2", c => c.ReadVSD(new ReadVSDRequest
            {
                ReadVSD = new ReadVSD { EhcHandle = karte.CardHandle, HpcHandle = smcb, PerformOnlineCheck = online, ReadOnlineReceipt = online, Context = Kontext() }
            })).ReadVSDResponse;
            result.PVD = Entpacken(vsd.PersoenlicheVersichertendaten);
            result.AVD = Entpacken(vsd.AllgemeineVersicherungsdaten);
            result.GVD = Entpacken(vsd.GeschuetzteVersichertendaten);
            result.Pruefungsnachweis = new VersichertenKarte.Pruefnachweis(Entpacken(vsd.Pruefungsnachweis));

            // The same documents the CT-API reader takes from the card give the same fields.
            var felder = new CtApi.VersichertenKarte { EGK_PD = AlsStream(result.PVD), EGK_VD = AlsStream(result.AVD), EGK_GVD = AlsStream(result.GVD) };
            CTAPI.EGKKonvertieren(felder);
            result.KvkFelder = felder.Fields;
        }
        result.IkNrVersNrErmitteln();
        Log($"Karte gelesen: {result.CardType} {result.VersNr}");
        return result;
    }

    /// <summary>
    /// The practice's SMC-B (the preferred one if set), whose PIN must be verified unless the
    /// settings say not to check it.
    /// </summary>
    private string SmcbHandle()
    {
        var karten = GetCards(null, CardTypeType.SMCB);
        var smcb = karten.FirstOrDefault(c => c.Iccsn == Konfiguration.PrefSMCBICCSN) ?? karten.FirstOrDefault()
            ?? throw new Exception("Am Konnektor ist keine SMC-B verfügbar.");
        if (!Konfiguration.PinStatusNichtPruefen)
        {
            var pin = Call<CardServicePortType, GetPinStatusResponse1>("CardService", "8.1", c => c.GetPinStatus(new GetPinStatusRequest
            {
                GetPinStatus = new GetPinStatus { Context = Kontext(), CardHandle = smcb.CardHandle, PinTyp = "PIN.SMC" }
            })).GetPinStatusResponse;
            if (!pin.PinStatusSpecified || pin.PinStatus != PinStatusEnum.VERIFIED)
                throw new Exception($"Die SMC-B ist nicht freigeschaltet (PIN-Status {(pin.PinStatusSpecified ? pin.PinStatus : "unbekannt")}).");
        }
        return smcb.CardHandle;
    }

    private CardInfoType[] GetCards(string ctId, CardTypeType? typ)
    {
        return Call<EventServicePortType, GetCardsResponse1>("EventService", "7.2", c => c.GetCards(new GetCardsRequest
        {
            GetCards = new GetCards { Context = Kontext(), CtId = string.IsNullOrEmpty(ctId) ? null : ctId, CardType = typ ?? default, CardTypeSpecified = typ != null }
        })).GetCardsResponse.Cards ?? [];
    }

    private ContextType Kontext()
    {
        return new ContextType
        {
            MandantId = Konfiguration.MandantId,
            ClientSystemId = Konfiguration.ClientSystemId,
            WorkplaceId = Konfiguration.WorkplaceId,
            UserId = string.IsNullOrEmpty(Konfiguration.UserId) ? null : Konfiguration.UserId
        };
    }

    /// <summary>
    /// Calls one operation of the named service at the endpoint the service directory gives for
    /// that version: over TLS when the directory itself was loaded over https.
    /// </summary>
    private TAntwort Call<TDienst, TAntwort>(string dienst, string version, Func<TDienst, TAntwort> aufruf)
    {
        LoadEndPoints(false);
        var https = Konfiguration.KonnektorUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
        var eintrag = dienste.ServiceInformation?.FirstOrDefault(s => s.Name == dienst)?.Versions?
            .FirstOrDefault(v => v.Version != null && v.Version.StartsWith(version));
        var adresse = (https ? eintrag?.EndpointTLS : eintrag?.Endpoint)?.Location
            ?? throw new Exception($"Der Konnektor bietet den Dienst {dienst} in Version {version} nicht an.");
        Log($"{dienst} {typeof(TAntwort).Name} {adresse}");

        var binding = new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None) { MaxReceivedMessageSize = 16 * 1024 * 1024 };
        var factory = new ChannelFactory<TDienst>(binding, new EndpointAddress(adresse));
        factory.Endpoint.EndpointBehaviors.Add(new HttpHandlerBehavior(this));
        var kanal = factory.CreateChannel();
        try
        {
            return aufruf(kanal);
        }
        catch (Exception e)
        {
            Log(e.GetType().FullName + ": " + e.Message);
            throw;
        }
        finally
        {
            ((ICommunicationObject)kanal).Abort();
            factory.Abort();
        }
    }

    /// <summary>
    /// The authentication the settings hold and this client's server certificate check.
    /// </summary>
    private HttpMessageHandler CreateHandler(HttpClientHandler handler)
    {
        switch (Konfiguration.Authentication)
        {
            case KonnektorAuthMode.Basic:
                handler.Credentials = new NetworkCredential(Konfiguration.AuthUsername, Konfiguration.AuthPassword);
                break;
            case KonnektorAuthMode.Certificate:
                handler.ClientCertificates.Add(X509CertificateLoader.LoadPkcs12FromFile(Konfiguration.AuthCertificateFile, Konfiguration.AuthCertificatePassword));
                break;
        }
        var pruefung = ServerCertificateValidationCallback;
        if (pruefung != null)
            handler.ServerCertificateCustomValidationCallback = (request, zertifikat, kette, fehler) => pruefung(request, zertifikat, kette, fehler);
        return handler;
    }

    /// <summary>
    /// Gives WCF's HTTP handler the same authentication and certificate check.
    /// </summary>
    private sealed class HttpHandlerBehavior(KonnektorClient client) : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters) =>
            parameters.Add(new Func<HttpClientHandler, HttpMessageHandler>(client.CreateHandler));
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }

    /// <summary>
    /// The Konnektor returns the VSD documents and the check proof gzip-compressed.
    /// </summary>
    private static string Entpacken(byte[] daten)
    {
        if (daten == null || daten.Length == 0) return null;
        using var gzip = new GZipStream(new MemoryStream(daten), CompressionMode.Decompress);
        return XDocument.Load(gzip).ToString();
    }

    private static Stream AlsStream(string xml) => xml == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(xml));

    private void Log(string text)
    {
        if (!Konfiguration.EnableDebugLog || string.IsNullOrEmpty(LogFile)) return;
        File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
    }
}
