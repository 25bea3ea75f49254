using System.Linq;
using System.Text;

namespace solbetix.Util;

/// <summary>
/// Kölner Phonetik: ähnlich klingende Namen erhalten denselben Zifferncode (Meier, Mayr, Maier → "67").
/// </summary>
public static class KölnerPhonetik
{
    public static string Get(string text)
    {
        if (text == null) return null;

        var buchstaben = text.ToUpperInvariant().Replace('Ä', 'A').Replace('Ö', 'O').Replace('Ü', 'U').Replace('ß', 'S')
            .Where(c => c >= 'A' && c <= 'Z').ToArray();

        var codes = new StringBuilder();
        for (int i = 0; i < buchstaben.Length; i++)
        {
            char vor = i > 0 ? buchstaben[i - 1] : ' ';
            char nach = i + 1 < buchstaben.Length ? buchstaben[i + 1] : ' ';
            codes.Append(buchstaben[i] switch
            {
                'A' or 'E' or 'I' or 'J' or 'O' or 'U' or 'Y' => "0",
                'H' => "",
                'B' => "1",
                'P' => nach == 'H' ? "3" : "1",
                'D' or 'T' => "CSZ".Contains(nach) ? "8" : "2",
                'F' or 'V' or 'W' => "3",
                'G' or 'K' or 'Q' => "4",
                'C' when i == 0 => "AHKLOQRUX".Contains(nach) ? "4" : "8",
                'C' => !"SZ".Contains(vor) && "AHKOQUX".Contains(nach) ? "4" : "8",
                'X' => "CKQ".Contains(vor) ? "8" : "48",
                'L' => "5",
                'M' or 'N' => "6",
                'R' => "7",
                _ => "8", // S, Z
            });
        }

        // Gleiche Nachbarziffern zusammenfassen, dann alle Nullen außer am Anfang streichen.
        var ergebnis = new StringBuilder();
        for (int i = 0; i < codes.Length; i++)
        {
            if (i > 0 && codes[i] == codes[i - 1]) continue;
            if (codes[i] == '0' && ergebnis.Length > 0) continue;
            ergebnis.Append(codes[i]);
        }

        return ergebnis.ToString();
    }
}
