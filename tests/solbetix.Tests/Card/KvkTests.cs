/*
 * Covers the two paths that produce card data without a Konnektor. KvkTests builds raw KVK data
 * templates, decodes them with ASN1Decoder into a tag to text map and converts that with
 * KvkRawConverter into a Kostenträger; a theory checks how field 90 is split into special group
 * and DMP code. CardReaderManagerTests drives CardReaderManager with a scripted ICardReader to
 * check that a background read passes on the card or the error, and that an ongoing read stays
 * tied to the driver it started with.
 */
using solbetix.Cardreader;
using solbetix.Cardreader.CtApi;
using solbetix.Model;
using Xunit;

namespace solbetix.Tests.Card;

public class KvkTests
{
    /// <summary>
    /// A KVK data template as the card holds it: tag 60 (long length form), fields in DIN 66003.
    /// </summary>
    internal static byte[] Template(params (byte Tag, string Text)[] fields)
    {
        // Each field is tag, one length byte and the text, with Ä, Ö, Ü, ä, ö, ü and ß written as
        // the bracket, bar and tilde characters shown; since each character maps to one byte, the
        // length byte equals the text length.
        var inner = fields.SelectMany(f => new[] { f.Tag, (byte)f.Text.Length }.Concat(f.Text.Select(c =>
            (byte)(c switch { 'Ä' => '[', 'Ö' => '\\', 'Ü' => ']', 'ä' => '{', 'ö' => '|', 'ü' => '}', 'ß' => '~', _ => c })))).ToArray();
        // 0x81 means one length byte follows; the two trailing zero bytes come after the template.
        // For a single field "AOK Bayern" the inner part is 2 + 10 = 12 bytes, giving 0x60, 0x81,
        // 12.
        return [0x60, 0x81, (byte)inner.Length, .. inner, 0x00, 0x00];
    }

    [Fact]
    public void KvkTemplateDecodedIntoFieldsAndKostentraeger()
    {
        // CTAPI.LiesKVK hands the stream over at its end
        var stream = new MemoryStream();
        stream.Write(Template((0x80, "AOK Bayern"), (0x81, "8800001"), (0x82, "123456789012"), (0x83, "1000"), (0x85, "Jürgen"),
            (0x87, "Weiß"), (0x88, "01021960"), (0x89, "Königsweg 5"), (0x8D, "0228"), (0x90, "K")));

        var fields = ASN1Decoder.Decode(stream);
        Assert.Equal("Jürgen", fields["85"]);
        Assert.Equal("Königsweg 5", fields["89"]);
        // Ten fields were written, and the count shows none was lost or merged.
        Assert.Equal(10, fields.Count);

        var karte = KvkRawConverter.Convert(fields, KartenTyp.KVK);
        Assert.Equal((int)KartenTyp.KVK, karte.KartenTyp);
        Assert.Equal(IntDate.Today, karte.ErstelltAm);
        Assert.Equal("AOK Bayern", karte.KassenName);
        // The seven digits of field 81 come back as the nine-digit number 108800001.
        Assert.Equal("108800001", karte.KassenNummer);
        Assert.Equal("1", karte.VersArt);
        Assert.Equal("Weiß", karte.Nachname);
        // Field 88 holds day, month and year, so 01021960 becomes 1 February 1960.
        Assert.Equal(new IntDate(1960, 2, 1), karte.Geburtsdatum);
        Assert.Equal(("Königsweg", "5"), (karte.Strasse, karte.Hausnummer));
        Assert.Equal("D", karte.Land);
        // Field 8D gives only month and year, 0228, and the end of cover becomes the last day of
        // that month, 29 February 2028.
        Assert.Equal(new IntDate(2028, 2, 29), karte.VersSchutzEnde);
        Assert.Equal("03", karte.DmpKennzeichen);
    }

    [Theory]
    [InlineData("4", "04", null)]
    [InlineData("04", "04", null)]
    [InlineData("09", "09", null)]
    [InlineData("9", null, null)]
    [InlineData("1", null, null)]
    [InlineData("X", null, "01")]
    [InlineData("P", null, "06")]
    public void SpecialGroupAndDmpKeptWithTwoDigits(string feld90, string besPersGruppe, string dmp)
    {
        // Field 83 and a birth date are given as well; field 90 alone decides the two values
        // checked, and the card type is EGK.
        var karte = KvkRawConverter.Convert(new Dictionary<string, string> { ["83"] = "1", ["88"] = "01.01.1980", ["90"] = feld90 }, KartenTyp.EGK);
        Assert.Equal(besPersGruppe, karte.BesPersGruppe);
        Assert.Equal(dmp, karte.DmpKennzeichen);
        // Any code produced must also exist in the catalog lists the user picks from.
        if (besPersGruppe != null) Assert.Contains(BesonderePersonengruppe.BesonderePersonengruppen, g => g.Kürzel == besPersGruppe);
        if (dmp != null) Assert.Contains(DmpKennzeichen.AlleDmpKennzeichen, d => d.Kürzel == dmp);
    }

    [Fact]
    public void DataWithoutTemplateOrCutShortIsRefused()
    {
        Assert.Throws<CtApiException>(() => ASN1Decoder.Decode(new MemoryStream([0x80, 0x02, 0x41, 0x42])));
        // The first eight bytes are the three header bytes, tag, length and "AOK", so the header
        // promises 12 inner bytes but only 5 follow.
        var cut = Template((0x80, "AOK Bayern"))[..8];
        Assert.Throws<CtApiException>(() => ASN1Decoder.Decode(new MemoryStream(cut)));
    }
}

public class CardReaderManagerTests
{
    /// <summary>
    /// Raises InsertCard before each read and then returns or throws whatever the given function
    /// does; HatHandler shows whether the manager still has handlers on the driver.
    /// </summary>
    private sealed class Leser(Func<VersichertenKarte> lesen) : ICardReader
    {
        public VersichertenKarte KarteEinlesen() { InsertCard?.Invoke(this, EventArgs.Empty); return lesen(); }
        public bool AbortCurrentOperation { get; set; }
        public event EventHandler InsertCard;
        public event EventHandler RemoveCard;
        public int Port { get; set; }
        public string Name => "Test";
        public string Id => "TEST";
        public bool HatHandler => InsertCard != null || RemoveCard != null;
    }

    [Fact]
    public void ReadInTheBackgroundHandsOnTheCardOrTheError()
    {
        var karte = new VersichertenKarte { KartenTyp = VersichertenKartenTyp.EGK };
        // created on a thread without the test runner's synchronization context (which would wait for
        // the manager's never-completed operation), so its events come on pool threads
        CardReaderManager manager = null;
        var erzeugen = new Thread(() => manager = new CardReaderManager { Port = 48 });
        erzeugen.Start();
        erzeugen.Join();
        var leser = new Leser(() => karte);
        manager.AvailableDrivers.Add(leser);
        manager.SelectedDriver = leser;
        var fertig = new ManualResetEventSlim();
        VersichertenKarte gelesen = null;
        manager.ReadCard += (_, e) => { gelesen = e.Karte; fertig.Set(); };

        manager.KarteEinlesen();
        Assert.True(fertig.Wait(5000));
        Assert.Same(karte, gelesen);
        // The manager's port was passed on to the driver it used for the read.
        Assert.Equal(48, leser.Port);
        // The status text is the one set when the driver raised InsertCard.
        Assert.Equal("Bitte Karte einlegen!", manager.StatusText);

        var fehler = new Leser(() => throw new CtApiException("Gerät nicht bereit"));
        manager.AvailableDrivers.Add(fehler);
        // The next read starts only after the first has fully finished, so changing the driver
        // does not overlap a running read.
        SpinWait.SpinUntil(() => !manager.IsBusy, 5000);
        manager.SelectedDriver = fehler;
        fertig.Reset();
        Exception gemeldet = null;
        manager.ReaderException += (_, e) => { gemeldet = e.Exception; fertig.Set(); };
        manager.KarteEinlesen();
        Assert.True(fertig.Wait(5000));
        Assert.Equal("Gerät nicht bereit", gemeldet.Message);
        Assert.Equal("Gerät nicht bereit", manager.ErrorText);
    }

    [Fact]
    public void ReadStaysWithItsDriverWhenTheSelectionChangesOrIsCleared()
    {
        CardReaderManager manager = null;
        var erzeugen = new Thread(() => manager = new CardReaderManager());
        erzeugen.Start();
        erzeugen.Join();
        var läuft = new ManualResetEventSlim();
        Leser erster = null;
        // waits for the abort like the CT-API request loop
        erster = new Leser(() => { läuft.Set(); SpinWait.SpinUntil(() => erster.AbortCurrentOperation, 5000); throw new OperationCanceledException(); });
        var zweiter = new Leser(() => null);
        manager.AvailableDrivers.AddRange([erster, zweiter]);
        manager.SelectedDriver = erster;
        manager.KarteEinlesen();
        Assert.True(läuft.Wait(5000));
        // The selection moves to the second driver while the first is still reading, so Abort has
        // to reach the driver that started the read and not the one now selected.
        manager.SelectedDriver = zweiter;
        manager.Abort();
        Assert.True(SpinWait.SpinUntil(() => !manager.IsBusy, 10000));
        Assert.True(erster.AbortCurrentOperation);
        // Once the read has ended, the manager has detached its handlers from the old driver.
        Assert.False(erster.HatHandler);

        läuft.Reset();
        var weiter = new ManualResetEventSlim();
        var dritter = new Leser(() => { läuft.Set(); weiter.Wait(5000); return new VersichertenKarte(); });
        manager.AvailableDrivers.Add(dritter);
        manager.SelectedDriver = dritter;
        manager.KarteEinlesen();
        Assert.True(läuft.Wait(5000));
        // Clearing the selection in the middle of a read must not stop the read from finishing and
        // detaching from its own driver.
        manager.SelectedDriver = null;
        weiter.Set();
        Assert.True(SpinWait.SpinUntil(() => !manager.IsBusy, 5000));
        Assert.False(dritter.HatHandler);
    }
}
