namespace solbetix.Model;

/// <summary>
/// A selective contract the practice bills, with the short code stored as VertragsTyp. Unbekannt
/// (empty code) stands for an insurer without a known contract and is not in AlleVerträge.
/// </summary>
public class SelektivVertrag
{
    public static SelektivVertrag DE = new() { Name = "Homöopathie DE", Kürzel = "DE" };
    public static SelektivVertrag DEQ = new() { Name = "Homöopathie DEQ", Kürzel = "DEQ" };
    public static SelektivVertrag E = new() { Name = "Homöopathie E", Kürzel = "E" };
    public static SelektivVertrag ED = new() { Name = "Homöopathie ED", Kürzel = "ED" };
    public static SelektivVertrag P = new() { Name = "Homöopathie P", Kürzel = "P" };
    public static SelektivVertrag IM = new() { Name = "Integrative Medizin", Kürzel = "IM" };
    public static SelektivVertrag Unbekannt = new() { Name = "Unbekannt", Kürzel = string.Empty };

    public static IEnumerable<SelektivVertrag> AlleVerträge = new[] { DE, DEQ, E, ED, P, IM };

    /// <summary>
    /// Codes of the conversations (anamneses and consultation) that Repertorisation and Analyse
    /// (99602, 99603) must follow.
    /// </summary>
    private static readonly string[] Gesprächsleistungen = { "99600", "99601", "99604", "99605", "99606", "99607" };

    public string Kürzel { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// An unknown code gives Unbekannt.
    /// </summary>
    public static SelektivVertrag Get(string kürzel)
    {
        return AlleVerträge.FirstOrDefault(v => v.Kürzel == kürzel) ?? Unbekannt;
    }

    public static bool IstGesprächsleistung(string code)
    {
        return Gesprächsleistungen.Contains(code);
    }

    public override string ToString()
    {
        return Name;
    }
}
