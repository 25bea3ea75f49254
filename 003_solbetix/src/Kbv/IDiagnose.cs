namespace solbetix.Kbv
{
    /// <summary>
    /// A coded diagnosis as the coding rules see it: ICD code, certainty (G, V, Z, A) and side
    /// (R, L, B).
    /// </summary>
    public interface IDiagnose
    {
        string GetCode();
        string GetDiagnosesicherheit();
        string GetLokalisation();
    }
}
