namespace solbetix.Model;

/// <summary>
/// Kind of insured person with the one-digit code the card carries (KVK field 83).
/// </summary>
public class Versichertenart
{
    public static Versichertenart Mitglied = new() { Name = "Mitglied", Kürzel = "1" };
    public static Versichertenart Familienversichert = new() { Name = "Familienversichert", Kürzel = "3" };
    public static Versichertenart Rentner = new() { Name = "Rentner", Kürzel = "5" };

    public static IEnumerable<Versichertenart> Versichertenarten = new[] { Mitglied, Familienversichert, Rentner };

    public string Kürzel { get; set; }
    public string Name { get; set; }

    public override string ToString()
    {
        return Name;
    }
}
