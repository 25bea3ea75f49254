using System;

namespace solbetix.Util;

/// <summary>
/// Editierabstand (Einfügen, Löschen, Ersetzen je 1) eines Wortes zu anderen Wörtern, ohne
/// Unterscheidung von Groß- und Kleinschreibung.
/// </summary>
public class Levenshtein
{
    private readonly string wort;

    public Levenshtein(string wort)
    {
        this.wort = (wort ?? string.Empty).ToUpperInvariant();
    }

    public int DistanceFrom(string anderes)
    {
        anderes = (anderes ?? string.Empty).ToUpperInvariant();
        var zeile = new int[anderes.Length + 1];
        for (int j = 0; j <= anderes.Length; j++)
            zeile[j] = j;

        for (int i = 1; i <= wort.Length; i++)
        {
            int diagonal = zeile[0];
            zeile[0] = i;
            for (int j = 1; j <= anderes.Length; j++)
            {
                int oben = zeile[j];
                zeile[j] = Math.Min(Math.Min(oben, zeile[j - 1]) + 1, diagonal + (wort[i - 1] == anderes[j - 1] ? 0 : 1));
                diagonal = oben;
            }
        }

        return zeile[anderes.Length];
    }
}
