using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// Everything of one patient's treatment history, read once: cases, their services and diagnoses,
/// and enrolments.
/// </summary>
public class Behandlungsverlauf
{
    public Behandlungsverlauf(Database db, int patientId)
    {
        var parameter = new[] { new SqliteParameter("@patientid", patientId) };
        Scheine = db.GetAll<Schein>("patientid=@patientid", parameter);
        Leistungen = db.GetAll<Leistung>("patientid=@patientid", parameter);
        Diagnosen = db.GetAll<Diagnose>("patientid=@patientid", parameter);
        Einschreibungen = db.GetAll<Einschreibung>("patientid=@patientid", parameter);
    }

    public IEnumerable<Schein> Scheine { get; }
    public IEnumerable<Leistung> Leistungen { get; }
    public IEnumerable<Diagnose> Diagnosen { get; }
    public IEnumerable<Einschreibung> Einschreibungen { get; }
}
