/*
 * Stores a patient as a row in table patient. The row holds personal data, status flags, the id of
 * the active insurer record, copies of some of that record's fields and a set of milestone dates.
 * Personal data come from a Kostenträger through ÜbernehmeDatenAusKostenträger. SaveAktiveKasse
 * writes the active insurer's name, number and contract type back separately. Static searches find
 * patients by insurance number across all their insurer records or by surname prefix, and
 * NächsteFreiePatNr hands out the next patient number.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A patient. Kostenträger, VersNummer and VertragsTyp repeat those of the active insurer
/// (AktKasseId), so lists can show them without loading it.
/// </summary>
public class Patient : DatabaseObject
{
    private const string TableName = "patient";
    /// <summary>
    /// The order pairs with SaveToDatabase's values and with LoadFromReader's indices 1 to 30.
    /// </summary>
    private const string Spalten = "patnr,nachname,vorname,titel,namenszusatz,vorsatzwort,nachnamephonetisch,geburtsdatum,geschlecht,strasse,hausnr,plz,ort,land,aktiv,gesperrt,behandlerid,aktkasseid,kostentraeger,versnummer,vertragstyp,abrtyp,einschreibung,erstanamnese,ersteleistung,exteadatum,letztekartegelesen,letzterbesuch,eaanderweitig,eauebertragen";
    private static readonly PatientValidator validator = new();

    private int patNr;
    private string nachname, vorname, titel, namenszusatz, vorsatzwort, nachnamephonetisch, geschlecht;
    private string strasse, hausnr, plz, ort, land, kostenträger, versNummer, vertragsTyp, abrTyp;
    private IntDate geburtsdatum, einschreibung, erstanamnese, ersteLeistung, extEaDatum, letzteKarteGelesen, letzterBesuch;
    private bool aktiv, gesperrt, eaAnderweitig, eaÜbertragen;
    private int behandlerId, aktKasseId;

    public int PatNr { get => patNr; set => Set(ref patNr, value); }
    public string Nachname { get => nachname; set => Set(ref nachname, value); }
    public string Vorname { get => vorname; set => Set(ref vorname, value); }
    public string Titel { get => titel; set => Set(ref titel, value); }
    public string Namenszusatz { get => namenszusatz; set => Set(ref namenszusatz, value); }
    public string Vorsatzwort { get => vorsatzwort; set => Set(ref vorsatzwort, value); }
    /// <summary>
    /// Not derived from Nachname here; it is stored as given.
    /// </summary>
    public string Nachnamephonetisch { get => nachnamephonetisch; set => Set(ref nachnamephonetisch, value); }
    public IntDate Geburtsdatum { get => geburtsdatum; set => Set(ref geburtsdatum, value); }
    public string Geschlecht { get => geschlecht; set => Set(ref geschlecht, value); }
    public string Strasse { get => strasse; set => Set(ref strasse, value); }
    public string Hausnr { get => hausnr; set => Set(ref hausnr, value); }
    public string Plz { get => plz; set => Set(ref plz, value); }
    public string Ort { get => ort; set => Set(ref ort, value); }
    public string Land { get => land; set => Set(ref land, value); }
    public bool Aktiv { get => aktiv; set => Set(ref aktiv, value); }
    public bool Gesperrt { get => gesperrt; set => Set(ref gesperrt, value); }
    public int BehandlerId { get => behandlerId; set => Set(ref behandlerId, value); }
    /// <summary>
    /// Names the Kostenträger row whose name, VersNummer and VertragsTyp are mirrored below.
    /// Changing this id alone does not refresh those copies.
    /// </summary>
    public int AktKasseId { get => aktKasseId; set => Set(ref aktKasseId, value); }

    /// <summary>
    /// Name of the active insurer.
    /// </summary>
    public string Kostenträger { get => kostenträger; set => Set(ref kostenträger, value); }

    public string VersNummer { get => versNummer; set => Set(ref versNummer, value); }
    public string VertragsTyp { get => vertragsTyp; set => Set(ref vertragsTyp, value); }
    public string AbrTyp { get => abrTyp; set => Set(ref abrTyp, value); }
    public IntDate Einschreibung { get => einschreibung; set => Set(ref einschreibung, value); }
    public IntDate Erstanamnese { get => erstanamnese; set => Set(ref erstanamnese, value); }
    public IntDate ErsteLeistung { get => ersteLeistung; set => Set(ref ersteLeistung, value); }
    public IntDate ExtEaDatum { get => extEaDatum; set => Set(ref extEaDatum, value); }
    public IntDate LetzteKarteGelesen { get => letzteKarteGelesen; set => Set(ref letzteKarteGelesen, value); }
    public IntDate LetzterBesuch { get => letzterBesuch; set => Set(ref letzterBesuch, value); }
    public bool EaAnderweitig { get => eaAnderweitig; set => Set(ref eaAnderweitig, value); }
    public bool EaÜbertragen { get => eaÜbertragen; set => Set(ref eaÜbertragen, value); }

    /// <summary>
    /// "Nachname, Vorname".
    /// </summary>
    public string NameVorname => $"{Nachname}, {Vorname}";

    /// <summary>
    /// For example "von Muster, Dr. Anna".
    /// </summary>
    public string NameVornameMitTitel => Verbinde(Namenszusatz, Vorsatzwort, Nachname) + ", " + Verbinde(Titel, Vorname);

    /// <summary>
    /// For example "Dr. Anna von Muster".
    /// </summary>
    public string VornameNameMitTitel => Verbinde(Titel, Vorname, Namenszusatz, Vorsatzwort, Nachname);

    /// <summary>
    /// Null and empty parts are dropped before joining with spaces, so Verbinde(null, "Anna") is
    /// "Anna", without a leading blank. NameVornameMitTitel still starts with ", " when the whole
    /// surname side is empty.
    /// </summary>
    internal static string Verbinde(params string[] teile) => string.Join(" ", teile.Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// A new patient with the personal data of the card.
    /// </summary>
    public static Patient FromKostenträger(Kostenträger kt)
    {
        // Only personal data are taken over. PatNr, AktKasseId and the insurer copies stay unset
        // until the caller fills them.
        var patient = new Patient();
        patient.ÜbernehmeDatenAusKostenträger(kt);
        return patient;
    }

    /// <summary>
    /// Copies name, birth date, sex and address from the card.
    /// </summary>
    public void ÜbernehmeDatenAusKostenträger(Kostenträger kt)
    {
        // Every field is overwritten, even with null or empty values from the card.
        Nachname = kt.Nachname;
        Vorname = kt.Vorname;
        Titel = kt.Titel;
        Namenszusatz = kt.Namenszusatz;
        Vorsatzwort = kt.Vorsatzwort;
        Geburtsdatum = kt.Geburtsdatum;
        Geschlecht = kt.Geschlecht;
        Strasse = kt.Strasse;
        Hausnr = kt.Hausnummer;
        Plz = kt.Plz;
        Ort = kt.Ort;
        Land = kt.Land;
    }

    /// <summary>
    /// One above the highest number in use, 1 for an empty table.
    /// </summary>
    public static int NächsteFreiePatNr(Database db)
    {
        // coalesce makes an empty table start at 1; otherwise a highest number of 57 gives 58.
        // Nothing is reserved, so two calls before a save return the same number.
        return (int)db.ExecuteScalar("select coalesce(max(patnr), 0) + 1 from patient");
    }

    /// <summary>
    /// The patient owning an insurer record with this insurance number, or null.
    /// </summary>
    public static Patient SucheVersNummer(Database db, string versNr)
    {
        // Searches the insurer table, not the patient's own VersNummer column, so a number from
        // any earlier insurer record also finds the patient. With several owners, the first row
        // returned is taken. A null number is searched as empty text.
        return db.GetAll<Patient>("id in (select patientid from kostentraeger where versnummer=@versnummer)",
            new[] { new SqliteParameter("@versnummer", versNr ?? string.Empty) }).FirstOrDefault();
    }

    /// <summary>
    /// Patients whose surname starts with the given text.
    /// </summary>
    public static IEnumerable<Patient> SucheNachName(Database db, string name)
    {
        // Only "%" is appended, so a "%" or "_" in the input also acts as a wildcard. A null name
        // becomes "%" and lists every patient with a non-null surname, sorted by surname, then
        // first name.
        return db.GetAll<Patient>("nachname like @nachname order by nachname, vorname",
            new[] { new SqliteParameter("@nachname", name + "%") });
    }

    /// <summary>
    /// Saves only the fields taken from the active insurer.
    /// </summary>
    public void SaveAktiveKasse(Database db)
    {
        // Writes only these four columns. The row's other columns keep their stored values even if
        // they changed in memory.
        db.SaveColumns(this, "aktkasseid,kostentraeger,versnummer,vertragstyp", AktKasseId, Kostenträger, VersNummer, VertragsTyp);
    }

    /// <summary>
    /// Saves only last visit, first service and initial anamnesis.
    /// </summary>
    public void SaveDatumsFelder(Database db)
    {
        // The same partial write as SaveAktiveKasse, for the three date columns.
        db.SaveColumns(this, "letzterbesuch,ersteleistung,erstanamnese", LetzterBesuch, ErsteLeistung, Erstanamnese);
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table patient (id integer not null primary key,patnr integer,nachname text,vorname text,titel text,namenszusatz text,vorsatzwort text,nachnamephonetisch text,geburtsdatum integer,geschlecht text,strasse text,hausnr text,plz text,ort text,land text,aktiv integer,gesperrt integer,behandlerid integer,aktkasseid integer,kostentraeger text,versnummer text,vertragstyp text,abrtyp text,einschreibung integer,erstanamnese integer,ersteleistung integer,exteadatum integer,letztekartegelesen integer,letzterbesuch integer,eaanderweitig integer,eauebertragen integer)";
        cmd.ExecuteNonQuery();
        // The versnummer index covers the copy kept in this table; SucheVersNummer searches the
        // insurer table instead.
        cmd.CommandText = "create index IdxPatientPatNr on patient(patnr);create index IdxPatientNachname on patient(nachname);create index IdxPatientVersNummer on patient(versnummer)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    /// <summary>
    /// Columns as in CreateTable; later columns (a joined query's extras) are ignored.
    /// </summary>
    internal override void LoadFromReader(SqliteDataReader reader)
    {
        // Index 0 is id, so patnr is read at 1.
        patNr = GetInt(reader, 1);
        nachname = GetText(reader, 2);
        vorname = GetText(reader, 3);
        titel = GetText(reader, 4);
        namenszusatz = GetText(reader, 5);
        vorsatzwort = GetText(reader, 6);
        nachnamephonetisch = GetText(reader, 7);
        geburtsdatum = GetDate(reader, 8);
        geschlecht = GetText(reader, 9);
        strasse = GetText(reader, 10);
        hausnr = GetText(reader, 11);
        plz = GetText(reader, 12);
        ort = GetText(reader, 13);
        land = GetText(reader, 14);
        aktiv = GetBool(reader, 15);
        gesperrt = GetBool(reader, 16);
        behandlerId = GetInt(reader, 17);
        aktKasseId = GetInt(reader, 18);
        kostenträger = GetText(reader, 19);
        versNummer = GetText(reader, 20);
        vertragsTyp = GetText(reader, 21);
        abrTyp = GetText(reader, 22);
        einschreibung = GetDate(reader, 23);
        erstanamnese = GetDate(reader, 24);
        ersteLeistung = GetDate(reader, 25);
        extEaDatum = GetDate(reader, 26);
        letzteKarteGelesen = GetDate(reader, 27);
        letzterBesuch = GetDate(reader, 28);
        eaAnderweitig = GetBool(reader, 29);
        eaÜbertragen = GetBool(reader, 30);
    }

    public override ValidationResult GetValidationResult()
    {
        // One PatientValidator is shared by all instances.
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // The value order must match Spalten. A new field needs its place here, in Spalten, in
        // CreateTable and in LoadFromReader.
        SaveColumns(cmd, Spalten, patNr, nachname, vorname, titel, namenszusatz, vorsatzwort, nachnamephonetisch,
            geburtsdatum, geschlecht, strasse, hausnr, plz, ort, land, aktiv, gesperrt, behandlerId, aktKasseId,
            kostenträger, versNummer, vertragsTyp, abrTyp, einschreibung, erstanamnese, ersteLeistung, extEaDatum,
            letzteKarteGelesen, letzterBesuch, eaAnderweitig, eaÜbertragen);
    }
}
