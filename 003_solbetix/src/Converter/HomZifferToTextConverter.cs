using solbetix.Model;
using solbetix.Regelwerk;

namespace solbetix.Converter;

/// <summary>
/// Texts of the homeopathy contracts' service codes (99600 to 99606), as the rule sets list them.
/// A code the contracts do not know gives an empty text.
/// </summary>
public static class HomZifferToTextConverter
{
    private static VertragsLeistung Suche(string code)
    {
        return IvHomRegelwerk.Get(SelektivVertrag.DE.Kürzel).Leistungen.FirstOrDefault(l => l.Kürzel == code);
    }

    public static string GetZifferBeschreibung(string code)
    {
        return Suche(code)?.Text ?? string.Empty;
    }

    public static string GetZifferKurzText(string code)
    {
        return Suche(code)?.Kurztext ?? string.Empty;
    }
}
