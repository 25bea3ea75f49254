namespace solbetix.Util;

/// <summary>
/// Editierabstand (Einfügen, Löschen, Ersetzen je 1) zwischen einem festen Wort und beliebig
/// vielen anderen. Groß- und Kleinschreibung zählen nicht als Unterschied, weil die
/// Patientensuche eingetippte Namen mit gespeicherten vergleicht.
/// </summary>
public class Levenshtein
{
    private readonly string wort;
    private readonly int[] zeile;

    public Levenshtein(string wort)
    {
        this.wort = (wort ?? string.Empty).ToUpperInvariant();
        zeile = new int[this.wort.Length + 1];
    }

    public int DistanceFrom(string anderes)
    {
        anderes = (anderes ?? string.Empty).ToUpperInvariant();
        // Eine Zeile der Abstandsmatrix genügt: zeile[j] ist der Abstand zwischen den ersten j
        // Zeichen des Worts und den bisher gelesenen Zeichen von anderes.
        for (int j = 0; j <= wort.Length; j++) zeile[j] = j;
        foreach (var c in anderes)
        {
            int diagonal = zeile[0]++;
            for (int j = 1; j <= wort.Length; j++)
            {
                int oben = zeile[j];
                zeile[j] = Math.Min(Math.Min(zeile[j] + 1, zeile[j - 1] + 1), diagonal + (wort[j - 1] == c ? 0 : 1));
                diagonal = oben;
            }
        }
        return zeile[wort.Length];
    }
}
