namespace solbetix.Model;

/// <summary>
/// Disease management programme of the insured with its two-digit billing code, like
/// BesonderePersonengruppe; Keines (00) is listed first.
/// </summary>
public class DmpKennzeichen
{
    public static DmpKennzeichen Keines = new() { Name = "Keines", Kürzel = "00" };
    public static IEnumerable<DmpKennzeichen> AlleDmpKennzeichen = new[]
    {
        Keines,
        new DmpKennzeichen { Name = "Diabetes mellitus Typ 2", Kürzel = "01" },
        new DmpKennzeichen { Name = "Brustkrebs", Kürzel = "02" },
        new DmpKennzeichen { Name = "Koronare Herzkrankheit", Kürzel = "03" },
        new DmpKennzeichen { Name = "Diabetes mellitus Typ 1", Kürzel = "04" },
        new DmpKennzeichen { Name = "Asthma bronchiale", Kürzel = "05" },
        new DmpKennzeichen { Name = "COPD", Kürzel = "06" }
    };

    public string Kürzel { get; set; }
    public string Name { get; set; }

    public override string ToString()
    {
        return Name;
    }
}
