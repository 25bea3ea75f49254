using System.ServiceModel;
using solbetix.Cardreader;
using solbetix.Cardreader.Konnektor;
using solbetix.Model;
using solbetix.ViewModel;
using Xunit;
using ErrorType = solbetix.ViewModel.KonnektorErrorViewModel.ErrorType;

namespace solbetix.Tests.Card;

public class KonnektorTests
{
    /// <summary>
    /// The eGK documents below declare their prefixes with this namespace URI, so the reader has to
    /// go by namespace and not by prefix.
    /// </summary>
    private const string Vsd = "http://ws.gematik.de/fa/vsdm/vsd/v5.2";

    // PD and VD with prefixed namespaces, as cards carry them; the GVD names special group 04.
    private const string Egk = $"""
        <karte typ="EGK" handle="EGK-1" terminal="CT1" slot="1" iccsn="80276883110000012345" kvnr="A123456789" pruefung="3" fehlercode="12105">
          <pd><p:UC_PersoenlicheVersichertendatenXML xmlns:p="{Vsd}"><p:Versicherter><p:Versicherten_ID>A123456789</p:Versicherten_ID>
            <p:Person><p:Geburtsdatum>19750312</p:Geburtsdatum><p:Vorname>Erika</p:Vorname><p:Nachname>Mustermann</p:Nachname><p:Geschlecht>W</p:Geschlecht>
              <p:StrassenAdresse><p:Postleitzahl>10117</p:Postleitzahl><p:Ort>Berlin</p:Ort><p:Land><p:Wohnsitzlaendercode>D</p:Wohnsitzlaendercode></p:Land>
                <p:Strasse>Hauptstraße</p:Strasse><p:Hausnummer>12a</p:Hausnummer></p:StrassenAdresse></p:Person></p:Versicherter></p:UC_PersoenlicheVersichertendatenXML></pd>
          <vd><a:UC_AllgemeineVersicherungsdatenXML xmlns:a="{Vsd}"><a:Versicherter><a:Versicherungsschutz><a:Ende>20301231</a:Ende>
            <a:Kostentraeger><a:Kostentraegerkennung>109500969</a:Kostentraegerkennung><a:Name>Test BKK</a:Name>
              <a:AbrechnenderKostentraeger><a:Kostentraegerkennung>109999999</a:Kostentraegerkennung><a:Name>BKK Abrechnung</a:Name></a:AbrechnenderKostentraeger></a:Kostentraeger></a:Versicherungsschutz>
            <a:Zusatzinfos><a:ZusatzinfosGKV><a:Versichertenart>1</a:Versichertenart><a:Rechtskreis>1</a:Rechtskreis></a:ZusatzinfosGKV></a:Zusatzinfos></a:Versicherter></a:UC_AllgemeineVersicherungsdatenXML></vd>
          <gvd><g:UC_GeschuetzteVersichertendatenXML xmlns:g="{Vsd}"><g:Besondere_Personengruppe>04</g:Besondere_Personengruppe></g:UC_GeschuetzteVersichertendatenXML></gvd>
        </karte>
        """;

    /// <summary>
    /// A KVK in the second terminal carries its data as plain tagged fields and no XML documents;
    /// the tests read back the tags 85 and 89 as first name and street.
    /// </summary>
    private const string Kvk = """
        <karte typ="KVK" handle="KVK-1" terminal="CT2" slot="1">
          <feld tag="80">AOK Bayern</feld><feld tag="81">8800001</feld><feld tag="82">123456789012</feld><feld tag="83">1000</feld>
          <feld tag="85">Jürgen</feld><feld tag="87">Müller</feld><feld tag="88">01021960</feld><feld tag="89">Königsweg 5</feld>
          <feld tag="8B">80331</feld><feld tag="8C">München</feld><feld tag="8D">1229</feld><feld tag="90">K</feld>
        </karte>
        """;

    /// <summary>
    /// Both cards need their terminals, with CT2 marked as not connected; smcbPin sets the PIN
    /// state reported for the SMC-B, and attributes inserts extra settings, such as credentials,
    /// into the root element.
    /// </summary>
    private static string Data(string attributes = "", string smcbPin = "VERIFIED") => $"""
        <konnektor mandant="M1" clientsystem="CS1" workplace="WP1" {attributes}>
          <terminal id="CT1" name="Empfang" ip="192.168.0.20" slots="2" />
          <terminal id="CT2" name="Sprechzimmer" ip="192.168.0.21" slots="1" connected="false" />
          <karte typ="SMC-B" handle="SMCB-1" terminal="CT1" slot="2" iccsn="80276001011699901340" pin="{smcbPin}" />
          {Egk}{Kvk}
        </konnektor>
        """;

    private static KonnektorClient Client(KonnektorStandIn konnektor, string ctId = "CT1", string mandant = "M1")
    {
        var client = new KonnektorClient(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
        client.Konfiguration.KonnektorUrl = konnektor.Url;
        client.Konfiguration.MandantId = mandant;
        client.Konfiguration.ClientSystemId = "CS1";
        client.Konfiguration.WorkplaceId = "WP1";
        client.Konfiguration.CtId = ctId;
        return client;
    }

    [Fact]
    public void EndpointsLoadedTerminalsListedAndEgkRead()
    {
        using var konnektor = new KonnektorStandIn(Data());
        var client = Client(konnektor);
        client.LoadEndPoints(true);

        var terminals = client.GetCardTerminals().ToList();
        Assert.Equal(new[] { "CT1", "CT2" }, terminals.Select(t => t.CtId));
        Assert.Equal("192.168.0.20", terminals[0].IPAddresse);
        Assert.Equal("Kartenterminal", terminals[0].ProductName);
        Assert.False(terminals[1].Connected);

        string gefragt = null;
        // KarteEinlesen passes the card's KVNR to the callback, and the callback's answer decides
        // whether an online check is done; here it records the number and asks for the check.
        var karte = client.KarteEinlesen(kvnr => { gefragt = kvnr; return true; });

        Assert.Equal("A123456789", gefragt);
        Assert.Equal(VersichertenKarte.KartenTyp.EGK, karte.CardType);
        Assert.Equal("80276883110000012345", karte.ICCSN);
        // Konnektor.VersichertenKarte reads the prefixed documents; the billing insurer comes first
        Assert.Equal("A123456789", karte.VersNr);
        // The card lists the insurer 109500969 with a separate billing insurer 109999999, and IkNr
        // takes the billing one.
        Assert.Equal("109999999", karte.IkNr);
        Assert.Equal("Erika", karte.KvkFelder["85"]);
        // Street and house number from the separate XML elements are joined with a space into
        // field 89.
        Assert.Equal("Hauptstraße 12a", karte.KvkFelder["89"]);
        Assert.Equal("04", karte.KvkFelder["90"]);
        // the online check failed: its error code is shown as text
        Assert.Equal(3, karte.Pruefungsnachweis.Status);
        Assert.Equal("Die eGK ist defekt.", karte.Pruefungsnachweis.Fehlermeldung);

        // as KonnektorCardReaderViewModel hands it on
        var kostenträger = KvkRawConverter.Convert(karte.KvkFelder, KartenTyp.EGK);
        Assert.Equal(("A123456789", "109999999", "BKK Abrechnung"), (kostenträger.VersNummer, kostenträger.KassenNummer, kostenträger.KassenName));
        Assert.Equal(("Erika", "Mustermann", "W"), (kostenträger.Vorname, kostenträger.Nachname, kostenträger.Geschlecht));
        Assert.Equal(new IntDate(1975, 3, 12), kostenträger.Geburtsdatum);
        Assert.Equal(("Hauptstraße", "12a", "10117", "Berlin"), (kostenträger.Strasse, kostenträger.Hausnummer, kostenträger.Plz, kostenträger.Ort));
        Assert.Equal(new IntDate(2030, 12, 31), kostenträger.VersSchutzEnde);
        Assert.Equal("04", kostenträger.BesPersGruppe);
    }

    [Fact]
    public void KvkReadThroughReadKvkIntoFields()
    {
        using var konnektor = new KonnektorStandIn(Data());
        // The callback throws, so the read passing shows it is never asked for a KVK.
        var karte = Client(konnektor, "CT2").KarteEinlesen(_ => throw new InvalidOperationException("no online check for a KVK"));

        Assert.Equal(VersichertenKarte.KartenTyp.KVK, karte.CardType);
        Assert.Equal("123456789012", karte.VersNr);
        Assert.Equal("8800001", karte.IkNr);
        Assert.Equal("Jürgen", karte.KvkFelder["85"]);
        Assert.Equal("Königsweg 5", karte.KvkFelder["89"]);
    }

    [Fact]
    public void OfflineReadHasNoCheckProofAndEmptyTerminalGivesNoCard()
    {
        using var konnektor = new KonnektorStandIn(Data());
        // With the callback answering false no online check is done, and the proof keeps status 0.
        var karte = Client(konnektor).KarteEinlesen(_ => false);
        Assert.Equal(0, karte.Pruefungsnachweis.Status);
        Assert.Null(Client(konnektor, "CT9").KarteEinlesen(_ => true));
    }

    [Fact]
    public void KonnektorRefusalsReachTheCaller()
    {
        using var konnektor = new KonnektorStandIn(Data(smcbPin: "VERIFIABLE"));

        var fault = Assert.Throws<FaultException<KonnektorCardReader.EventServiceReference.Error>>(() => Client(konnektor, mandant: "M2").GetCardTerminals());
        Assert.Contains("Aufrufkontext", fault.Message);
        Assert.Equal(ErrorType.Konnektor, Fehlerart(fault));

        // With the SMC-B PIN not reported as verified, the read fails with a plain exception
        // naming that PIN state.
        var pin = Assert.Throws<Exception>(() => Client(konnektor).KarteEinlesen(_ => true));
        Assert.Contains("VERIFIABLE", pin.Message);

        var ohnePinPrüfung = Client(konnektor);
        // Setting this switch skips the SMC-B PIN check, so the same card can be read.
        ohnePinPrüfung.Konfiguration.PinStatusNichtPruefen = true;
        Assert.Equal("A123456789", ohnePinPrüfung.KarteEinlesen(_ => true).VersNr);
    }

    [Fact]
    public void BasicAuthenticationFromTheSettings()
    {
        using var konnektor = new KonnektorStandIn(Data("user=\"praxis\" password=\"geheim\""));
        var client = Client(konnektor);
        client.Konfiguration.Authentication = KonnektorAuthMode.Basic;
        client.Konfiguration.AuthUsername = "praxis";
        client.Konfiguration.AuthPassword = "geheim";
        // Both terminals being listed shows the credentials were accepted.
        Assert.Equal(2, client.GetCardTerminals().Count());

        var falsch = Client(konnektor);
        falsch.Konfiguration.Authentication = KonnektorAuthMode.Basic;
        falsch.Konfiguration.AuthUsername = "praxis";
        falsch.Konfiguration.AuthPassword = "falsch";
        Assert.Equal(ErrorType.Authentication, Fehlerart(Assert.ThrowsAny<Exception>(() => falsch.LoadEndPoints(true))));

        var keinKonnektor = Client(konnektor);
        // Nothing listens on port 1, so the request fails at connection level and is classified as
        // a connection error.
        keinKonnektor.Konfiguration.KonnektorUrl = "http://127.0.0.1:1/connector.sds";
        Assert.Equal(ErrorType.Connection, Fehlerart(Assert.ThrowsAny<Exception>(() => keinKonnektor.GetCardTerminals())));
    }

    // as KonnektorKonfigViewModel and KonnektorCardReaderViewModel pick the hint they show
    private static ErrorType Fehlerart(Exception e) => KonnektorErrorViewModel.GuessErrorTypeFromException(e.GetType().FullName, e.Message);
}
