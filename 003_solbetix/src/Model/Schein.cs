/*
 * Stores a billing case as a row of table schein and offers the queries used on it: cases inside a
 * period, the quarters already billed for an insurer, and a single-column update of Vertretung.
 * Spalten lists the saved columns in the same order as CreateTable (after id) and as the reader
 * indices 1 to 15. SaveToDatabase passes the values in that order too, so all four must change
 * together.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// A billing case (Abrechnungsschein) of one patient, insurer and doctor for a quarter. Status 0
/// is open and 2 billed; AbrechnungId is 0 until a billing run takes the case.
/// </summary>
public class Schein : DatabaseObject
{
    private const string TableName = "schein";
    private const string Spalten = "patientid,kostentraegerid,arztid,praxisid,abrechnungid,lanr,bsnr,gueltigvon,gueltigbis,erstelltam,einlesedatum,vertragstyp,scheintyp,status,vertretung";

    private int patientId, kostenträgerId, arztId, praxisId, abrechnungId, status;
    private string lanr, bsnr, vertragsTyp, scheinTyp;
    private IntDate gültigVon, gültigBis, erstelltAm, einlesedatum;
    private bool vertretung;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int KostenträgerId { get => kostenträgerId; set => Set(ref kostenträgerId, value); }
    public int ArztId { get => arztId; set => Set(ref arztId, value); }
    public int PraxisId { get => praxisId; set => Set(ref praxisId, value); }
    public int AbrechnungId { get => abrechnungId; set => Set(ref abrechnungId, value); }
    public string Lanr { get => lanr; set => Set(ref lanr, value); }
    public string Bsnr { get => bsnr; set => Set(ref bsnr, value); }
    public IntDate GültigVon { get => gültigVon; set => Set(ref gültigVon, value); }
    public IntDate GültigBis { get => gültigBis; set => Set(ref gültigBis, value); }
    public IntDate ErstelltAm { get => erstelltAm; set => Set(ref erstelltAm, value); }
    public IntDate Einlesedatum { get => einlesedatum; set => Set(ref einlesedatum, value); }
    public string VertragsTyp { get => vertragsTyp; set => Set(ref vertragsTyp, value); }
    public string ScheinTyp { get => scheinTyp; set => Set(ref scheinTyp, value); }
    public int Status { get => status; set => Set(ref status, value); }
    public bool Vertretung { get => vertretung; set => Set(ref vertretung, value); }

    /// <summary>
    /// The quarter label comes from the start date alone, so GültigBis has no effect on it.
    /// </summary>
    public string QuartalText => GültigVon.QuartalJahrText;

    /// <summary>
    /// Both ends count: a date equal to GültigVon or to GültigBis is inside.
    /// </summary>
    public bool IstGültigFür(IntDate datum) => GültigVon <= datum && datum <= GültigBis;

    /// <summary>
    /// Saves only Vertretung.
    /// </summary>
    public void SaveVetretung(Database db)
    {
        db.SaveColumns(this, "vertretung", Vertretung);
    }

    /// <summary>
    /// Cases lying within von..bis; an insurer or patient id of 0 matches any.
    /// </summary>
    public static IEnumerable<Schein> GetScheineInZeitraum(Database db, IntDate von, IntDate bis, int kostenträgerId, int patientId)
    {
        // A case matches only if its whole validity lies in von..bis, so one starting before von
        // or ending after bis is left out even if it overlaps. When @kt or @pat is 0 the "or" is
        // true for every row, so that filter drops out. For example, kostenträgerId 0 and
        // patientId 5 give all of patient 5's cases in the period.
        return db.GetAll<Schein>("gueltigvon>=@von and gueltigbis<=@bis and (@kt=0 or kostentraegerid=@kt) and (@pat=0 or patientid=@pat)",
            new[]
            {
                new SqliteParameter("@von", von.Value), new SqliteParameter("@bis", bis.Value),
                new SqliteParameter("@kt", kostenträgerId), new SqliteParameter("@pat", patientId)
            });
    }

    /// <summary>
    /// Quarter starts of the billed cases of an insurer.
    /// </summary>
    public static IEnumerable<IntDate> GetScheinDatumFürKostenträger(Database db, int ktId)
    {
        // abrechnungid>0 keeps only cases taken by a billing run. One date is returned per case,
        // so several cases in the same quarter give that quarter start several times.
        return db.GetAll<Schein>("kostentraegerid=@kt and abrechnungid>0", new[] { new SqliteParameter("@kt", ktId) })
            .Select(s => s.GültigVon.QuartalStart);
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table schein (id integer not null primary key,patientid integer,kostentraegerid integer,arztid integer,praxisid integer,abrechnungid integer,lanr text,bsnr text,gueltigvon integer,gueltigbis integer,erstelltam integer,einlesedatum integer,vertragstyp text,scheintyp text,status integer,vertretung integer)";
        cmd.ExecuteNonQuery();
        // Three index statements run in one command. The patient and billing indexes serve lookups
        // by those ids, and the doctor index also holds gueltigvon, so a filter on arztid with a
        // range on gueltigvon can use it.
        cmd.CommandText = "create index IdxScheinPatient on schein(patientid);create index IdxScheinAbrechnung on schein(abrechnungid);create index IdxScheinArzt on schein(arztid, gueltigvon)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        // Indices 1 to 15 follow the order of Spalten, and index 0 is id.
        patientId = GetInt(reader, 1);
        kostenträgerId = GetInt(reader, 2);
        arztId = GetInt(reader, 3);
        praxisId = GetInt(reader, 4);
        abrechnungId = GetInt(reader, 5);
        lanr = GetText(reader, 6);
        bsnr = GetText(reader, 7);
        gültigVon = GetDate(reader, 8);
        gültigBis = GetDate(reader, 9);
        erstelltAm = GetDate(reader, 10);
        einlesedatum = GetDate(reader, 11);
        vertragsTyp = GetText(reader, 12);
        scheinTyp = GetText(reader, 13);
        status = GetInt(reader, 14);
        vertretung = GetBool(reader, 15);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, Spalten, patientId, kostenträgerId, arztId, praxisId, abrechnungId, lanr, bsnr, gültigVon,
            gültigBis, erstelltAm, einlesedatum, vertragsTyp, scheinTyp, status, vertretung);
    }
}
