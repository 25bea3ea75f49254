using System.Text;

namespace solbetix.Util;

/// <summary>
/// Kölner Phonetik: gleich klingende Namen erhalten denselben Zifferncode, z.B. "Meier", "Mayer"
/// und "Maier" den Code "67". Gespeichert als patient.nachnamephonetisch und von der
/// Patientensuche verglichen.
/// </summary>
public static class KölnerPhonetik
{
    public static string Get(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // Nur Buchstaben zählen; Umlaute sind Vokale, ß ist ein S.
        var buchstaben = new StringBuilder();
        foreach (var c in text.ToUpperInvariant())
        {
            if (c >= 'A' && c <= 'Z') buchstaben.Append(c);
            else if (c == 'Ä' || c == 'Ö' || c == 'Ü') buchstaben.Append('A');
            else if (c == 'ß') buchstaben.Append('S');
        }

        var s = buchstaben.ToString();
        var codes = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char vor = i > 0 ? s[i - 1] : ' ', nach = i + 1 < s.Length ? s[i + 1] : ' ';
            codes.Append(s[i] switch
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
                _ => "8" // S, Z
            });
        }

        // Aufeinanderfolgende gleiche Ziffern zusammenfassen, danach jede 0 außer am Anfang streichen.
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
