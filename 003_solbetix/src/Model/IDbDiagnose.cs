namespace solbetix.Model;

/// <summary>
/// What a stored diagnosis and a stored chronic diagnosis have in common.
/// </summary>
public interface IDbDiagnose
{
    string Code { get; set; }
    string Bezeichnung { get; set; }
    int PatientId { get; }
}
