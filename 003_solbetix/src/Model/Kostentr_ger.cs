/*
 * Holds one insurer record of a patient as a row in table kostentraeger. It carries the card's
 * personal and insurance data, the billing insurer fields, the creation and last-reading dates,
 * and a SHA-256 fingerprint of the card content. ComputeHashValue sets that fingerprint and
 * SucheKarte finds a stored record by it. The two partial savers each write a single column back.
 * Assign and Clone copy records field by field through the properties. Spalten, the value order in
 * SaveToDatabase, the table in CreateTable and the reader indices in LoadFromReader must agree
 * position by position.
 */
using System.Security.Cryptography;
using System.Text;
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// One insurer record of a patient: the data of a card read (or entered by hand) plus the billing
/// insurer from the Kostenträgerstammdatei. A card whose data changed gives a new record.
/// </summary>
public class Kostenträger : DatabaseObject
{
    private const string TableName = "kostentraeger";
    /// <summary>
    /// Each position pairs with the value in the same place in SaveToDatabase and with
    /// LoadFromReader's indices 1 to 32.
    /// </summary>
    private const string Spalten = "patientid,kassennummer,kassenname,vknr,wop,abrechkasse,abrechkassedruck,abrechvknr,versnummer,versart,bespersgruppe,dmpkennzeichen,vertragstyp,titel,vorname,nachname,namenszusatz,vorsatzwort,geburtsdatum,geschlecht,strasse,hausnummer,plz,ort,land,versschutzende,erstelltam,letzteseinlesedatum,kartentyp,manuell,vollstaendig,hashvalue";
    private static readonly KostenträgerValidator validator = new();

    private int patientId, kartenTyp;
    private string kassenNummer, kassenName, vknr, wop, abrechKasse, abrechKasseDruck, abrechVknr, versNummer, versArt;
    private string besPersGruppe, dmpKennzeichen, vertragsTyp, titel, vorname, nachname, namenszusatz, vorsatzwort;
    private string geschlecht, strasse, hausnummer, plz, ort, land, hashValue;
    private IntDate geburtsdatum, versSchutzEnde, erstelltAm, letztesEinleseDatum;
    private bool manuell, vollständig;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public string KassenNummer { get => kassenNummer; set => Set(ref kassenNummer, value); }
    public string KassenName { get => kassenName; set => Set(ref kassenName, value); }
    public string Vknr { get => vknr; set => Set(ref vknr, value); }
    public string Wop { get => wop; set => Set(ref wop, value); }
    public string AbrechKasse { get => abrechKasse; set => Set(ref abrechKasse, value); }
    public string AbrechKasseDruck { get => abrechKasseDruck; set => Set(ref abrechKasseDruck, value); }
    public string AbrechVknr { get => abrechVknr; set => Set(ref abrechVknr, value); }
    public string VersNummer { get => versNummer; set => Set(ref versNummer, value); }
    public string VersArt { get => versArt; set => Set(ref versArt, value); }
    public string BesPersGruppe { get => besPersGruppe; set => Set(ref besPersGruppe, value); }
    public string DmpKennzeichen { get => dmpKennzeichen; set => Set(ref dmpKennzeichen, value); }
    public string VertragsTyp { get => vertragsTyp; set => Set(ref vertragsTyp, value); }
    public string Titel { get => titel; set => Set(ref titel, value); }
    public string Vorname { get => vorname; set => Set(ref vorname, value); }
    public string Nachname { get => nachname; set => Set(ref nachname, value); }
    public string Namenszusatz { get => namenszusatz; set => Set(ref namenszusatz, value); }
    public string Vorsatzwort { get => vorsatzwort; set => Set(ref vorsatzwort, value); }
    public IntDate Geburtsdatum { get => geburtsdatum; set => Set(ref geburtsdatum, value); }
    public string Geschlecht { get => geschlecht; set => Set(ref geschlecht, value); }
    public string Strasse { get => strasse; set => Set(ref strasse, value); }
    public string Hausnummer { get => hausnummer; set => Set(ref hausnummer, value); }
    public string Plz { get => plz; set => Set(ref plz, value); }
    public string Ort { get => ort; set => Set(ref ort, value); }
    public string Land { get => land; set => Set(ref land, value); }
    public IntDate VersSchutzEnde { get => versSchutzEnde; set => Set(ref versSchutzEnde, value); }

    /// <summary>
    /// Date of the card data (for a card read: the reading).
    /// </summary>
    public IntDate ErstelltAm { get => erstelltAm; set => Set(ref erstelltAm, value); }

    /// <summary>
    /// Written on its own by SaveEinleseDatum. It is outside the hash, so an unchanged card can
    /// update it while the hash stays the same.
    /// </summary>
    public IntDate LetztesEinleseDatum { get => letztesEinleseDatum; set => Set(ref letztesEinleseDatum, value); }

    /// <summary>
    /// A KartenTyp value.
    /// </summary>
    public int KartenTyp { get => kartenTyp; set => Set(ref kartenTyp, value); }

    public bool Manuell { get => manuell; set => Set(ref manuell, value); }
    public bool Vollständig { get => vollständig; set => Set(ref vollständig, value); }
    public string HashValue { get => hashValue; set => Set(ref hashValue, value); }

    /// <summary>
    /// Hashes what the card itself carries (insurer number, insured person, address, coverage),
    /// so the same card read again gives the same value; reading date, card type and the
    /// patient it belongs to are left out.
    /// </summary>
    public void ComputeHashValue()
    {
        // The unit separator keeps fields apart, so "12" followed by "3" hashes differently from
        // "1" followed by "23". Null parts become empty text, and dates enter as their yyyyMMdd
        // number. Changing the field list or its order changes every hash, and stored HashValues
        // would then no longer match a card read again.
        var daten = string.Join("\u001f", KassenNummer, VersNummer, VersArt, BesPersGruppe, DmpKennzeichen, Wop,
            Titel, Vorname, Nachname, Namenszusatz, Vorsatzwort, Geburtsdatum.Value, Geschlecht, Strasse, Hausnummer,
            Plz, Ort, Land, VersSchutzEnde.Value);
        // Convert.ToHexString gives 64 upper-case hex digits. KassenName, Vknr, VertragsTyp and
        // the Abrech fields are not in the input either, so changing them keeps the hash.
        HashValue = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(daten)));
    }

    /// <summary>
    /// A stored record of the card with this hash, or null.
    /// </summary>
    public static Kostenträger SucheKarte(Database db, string hash)
    {
        // A null hash is searched as empty text. If several rows share the hash, the first row the
        // query returns is taken. The hashvalue index from CreateTable serves this lookup.
        return db.GetAll<Kostenträger>("hashvalue=@hashvalue", new[] { new SqliteParameter("@hashvalue", hash ?? string.Empty) })
            .FirstOrDefault();
    }

    public void SaveHashValue(Database db)
    {
        // Writes whatever HashValue holds now. After card data change, ComputeHashValue must run
        // before this call, or the stored hash stays out of date.
        db.SaveColumns(this, "hashvalue", HashValue);
    }

    public void SaveEinleseDatum(Database db)
    {
        // Only this one column is written. The row's other columns keep their stored values even
        // if they changed in memory.
        db.SaveColumns(this, "letzteseinlesedatum", LetztesEinleseDatum);
    }

    /// <summary>
    /// Takes over all data of the other record; Id and PatientId stay.
    /// </summary>
    public void Assign(Kostenträger other)
    {
        // Goes through the setters, so each value passes Set as an edit would. HashValue is
        // copied, not recomputed, so it fits the copied data only if it fitted the source.
        KassenNummer = other.KassenNummer;
        KassenName = other.KassenName;
        Vknr = other.Vknr;
        Wop = other.Wop;
        AbrechKasse = other.AbrechKasse;
        AbrechKasseDruck = other.AbrechKasseDruck;
        AbrechVknr = other.AbrechVknr;
        VersNummer = other.VersNummer;
        VersArt = other.VersArt;
        BesPersGruppe = other.BesPersGruppe;
        DmpKennzeichen = other.DmpKennzeichen;
        VertragsTyp = other.VertragsTyp;
        Titel = other.Titel;
        Vorname = other.Vorname;
        Nachname = other.Nachname;
        Namenszusatz = other.Namenszusatz;
        Vorsatzwort = other.Vorsatzwort;
        Geburtsdatum = other.Geburtsdatum;
        Geschlecht = other.Geschlecht;
        Strasse = other.Strasse;
        Hausnummer = other.Hausnummer;
        Plz = other.Plz;
        Ort = other.Ort;
        Land = other.Land;
        VersSchutzEnde = other.VersSchutzEnde;
        ErstelltAm = other.ErstelltAm;
        LetztesEinleseDatum = other.LetztesEinleseDatum;
        KartenTyp = other.KartenTyp;
        Manuell = other.Manuell;
        Vollständig = other.Vollständig;
        HashValue = other.HashValue;
    }

    /// <summary>
    /// Copies Id too, so saving the clone updates the same row.
    /// </summary>
    public Kostenträger Clone()
    {
        // Id and PatientId are set first because Assign leaves both alone.
        var clone = new Kostenträger { Id = Id, PatientId = PatientId };
        clone.Assign(this);
        return clone;
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table kostentraeger (id integer not null primary key,patientid integer,kassennummer text,kassenname text,vknr text,wop text,abrechkasse text,abrechkassedruck text,abrechvknr text,versnummer text,versart text,bespersgruppe text,dmpkennzeichen text,vertragstyp text,titel text,vorname text,nachname text,namenszusatz text,vorsatzwort text,geburtsdatum integer,geschlecht text,strasse text,hausnummer text,plz text,ort text,land text,versschutzende integer,erstelltam integer,letzteseinlesedatum integer,kartentyp integer,manuell integer,vollstaendig integer,hashvalue text)";
        cmd.ExecuteNonQuery();
        // The versnummer index serves Patient.SucheVersNummer, whose subquery searches this table
        // by insurance number. Both create statements run in one ExecuteNonQuery call.
        cmd.CommandText = "create index IdxKostentraegerPatient on kostentraeger(patientid);create index IdxKostentraegerHash on kostentraeger(hashvalue);create index IdxKostentraegerVersNummer on kostentraeger(versnummer)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        // Index 0 is id, so the field columns start at 1 in the order of CreateTable and Spalten.
        patientId = GetInt(reader, 1);
        kassenNummer = GetText(reader, 2);
        kassenName = GetText(reader, 3);
        vknr = GetText(reader, 4);
        wop = GetText(reader, 5);
        abrechKasse = GetText(reader, 6);
        abrechKasseDruck = GetText(reader, 7);
        abrechVknr = GetText(reader, 8);
        versNummer = GetText(reader, 9);
        versArt = GetText(reader, 10);
        besPersGruppe = GetText(reader, 11);
        dmpKennzeichen = GetText(reader, 12);
        vertragsTyp = GetText(reader, 13);
        titel = GetText(reader, 14);
        vorname = GetText(reader, 15);
        nachname = GetText(reader, 16);
        namenszusatz = GetText(reader, 17);
        vorsatzwort = GetText(reader, 18);
        geburtsdatum = GetDate(reader, 19);
        geschlecht = GetText(reader, 20);
        strasse = GetText(reader, 21);
        hausnummer = GetText(reader, 22);
        plz = GetText(reader, 23);
        ort = GetText(reader, 24);
        land = GetText(reader, 25);
        versSchutzEnde = GetDate(reader, 26);
        erstelltAm = GetDate(reader, 27);
        letztesEinleseDatum = GetDate(reader, 28);
        // Kept as a plain int, which the KartenTyp enum interprets. Nothing here limits it to the
        // enum's values.
        kartenTyp = GetInt(reader, 29);
        manuell = GetBool(reader, 30);
        vollständig = GetBool(reader, 31);
        hashValue = GetText(reader, 32);
    }

    /// <summary>
    /// Rules come from the one KostenträgerValidator instance shared by all records.
    /// </summary>
    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // Values follow Spalten exactly. A new column needs an entry in Spalten, here, in
        // LoadFromReader and in CreateTable.
        SaveColumns(cmd, Spalten, patientId, kassenNummer, kassenName, vknr, wop, abrechKasse, abrechKasseDruck,
            abrechVknr, versNummer, versArt, besPersGruppe, dmpKennzeichen, vertragsTyp, titel, vorname, nachname,
            namenszusatz, vorsatzwort, geburtsdatum, geschlecht, strasse, hausnummer, plz, ort, land, versSchutzEnde,
            erstelltAm, letztesEinleseDatum, kartenTyp, manuell, vollständig, hashValue);
    }
}
